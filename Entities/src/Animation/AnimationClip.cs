/*
 * Lets a single clip act as its own IClipPlayer. The clip list starts with only this instance, the
 * first valid clip is this, and HasClips is always true. The class also tells whether an entity is
 * the clip's main target and exposes the play range and layer time extents. It resolves the clip
 * group reference after loading and raises onClipPlayerRenamed on rename.
 */
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Synchronization;
using EntityTypes;
using MessagePack;
using System;
using System.Collections.Generic;
using Entities.Components;


namespace Entities.Animation
{
    [MessagePackObject]
    public abstract class AnimationClip : BaseClip, IClipPlayer
    {

        public event EventHandler<string> onClipPlayerRenamed;

        [IgnoreMember]
        public ClipGroupReference clipGroupReference { get; set;}



        [IgnoreMember]
        public ClipType clipType { get; }

        /// <summary>
        /// Field initializers run before this body, so currentClips already exists when the clip
        /// adds itself.
        /// </summary>
        protected AnimationClip() {
            clipType = ClipType.ANIMATION_CLIP;        
            currentClips.Add(this);
        }

        [IgnoreMember]
        private List<AnimationClip> currentClips = new List<AnimationClip>();

        public List<AnimationClip> GetClips()
        {
            return currentClips;
        }

        public AnimationClip GetFirstValidClip()
        {
            return this;
        }

        public bool HasClips()
        {
            return true;
        }

        public bool IsEntityWithGuidInClip(Guid entityGuid)
        {
            // An invalid main target reference returns false before any entity lookup.
            if (!this.mainTarget.IsValid) return false;
            return (TryGetMainTargetEntity(out Entity entity) && entity.guid == entityGuid);
        }

        public bool IsEntityWithGuidInClip(Guid entityGuid, out AnimationClip clip)
        {
            if (IsEntityWithGuidInClip(entityGuid))
            {
                clip = this;
                return true;
            }

            clip = null;
            return false;
        }

        public TimeLong GetPlayRangeStartTime()
        {
            return GetPlayRange().start;
        }
        public TimeLong GetPlayRangeEndTime()
        {
            return GetPlayRange().end;
        }
        public TimeRangeLong GetPlayRange()
        {
            return playRange;
        }

        public void SetPlayRange(TimeRangeLong range)
        {
            // Updates the existing playRange through Set rather than replacing it.
            playRange.Set(range);
        }

        public TimeLong GetLayersMinTime()
        {
            // The parameterless forms pass true to the overloads in the base class.
            return GetLayersMinTime(true);
        }

        public TimeLong GetLayersMaxTime()
        {
            return GetLayersMaxTime(true);
        }

        public float GetLayersDuration()
        {
            return GetLayersDuration(true);
        }

        public void Deserialize(World world)
        {
            base.Deserialize(world);
        }

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            // The cast requires world to be a World, and the null-conditional skips clips that
            // have no group reference.
            this.clipGroupReference?.Deserialize((World)world);
        }

        public void Rename(string newName)
        {
            // The name is set before the event fires, so handlers see the new name.
            name = newName;
            onClipPlayerRenamed?.Invoke(this, newName);
        }
    }
}
