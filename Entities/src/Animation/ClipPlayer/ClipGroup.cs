/*
 * Groups several animation clips so they act as one clip player. The serialized clipReferenceList
 * and the runtime clipCache hold the same clips in the same order, and each clip gets a
 * ClipGroupReference back to this group. Playback, entry and play-range writes fan out to every
 * cached clip. Time queries take the minimum or maximum over the clips and return zero when there
 * are none. After MessagePack builds the object through the private constructor,
 * Deserialize(world) must run to fill the cache; until then the group reports no clips.
 */
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using Entities.Synchronization;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using EntityTypes;
using Serilog;

namespace Entities.Animation.ClipPlayer
{
    [MessagePackObject(false)]
    public class ClipGroup : SceneElement, IClipPlayer, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// This name is the Syncable key of SetPlayRange, so changing it changes the key under
        /// which play-range edits are synchronized.
        /// </summary>
        public const string PLAY_RANGE = "rangeChange";

        /// <summary>
        /// Raised by Rename after the new name has been stored, with the new name as the argument.
        /// </summary>
        public event EventHandler<string> onClipPlayerRenamed;

        [IgnoreMember]
        public ClipType clipType { get; }

        /// <summary>
        /// The start comes from the clips' play ranges, not from their layer keys; see
        /// GetLayersMinTime for that.
        /// </summary>
        public TimeLong GetStartTime()
        {
            return GetPlayRangeStartTime();
        }

        public TimeLong GetEndTime()
        {
            return GetPlayRangeEndTime();
        }
        
        /// <summary>
        /// Only these references are persisted; the clip objects themselves are rebuilt into
        /// clipCache by Deserialize.
        /// </summary>
        [Key("clips")] public List<ClipReference> clipReferenceList { get; set; } = new();

        /// <summary>
        /// The entry at each index is the resolved clip of the reference at the same index; both
        /// the constructor and Deserialize keep the two lists this way.
        /// </summary>
        [IgnoreMember] private List<AnimationClip> clipCache = new();

        [SerializationConstructor]
        private ClipGroup()
        {
            clipType = ClipType.CLIP_GROUP;
        }

        public ClipGroup(string name, ICollection<AnimationClip> clips)
        {
            clipType = ClipType.CLIP_GROUP;
            this.name = name;
            foreach (var clip in clips)
            {
                clipReferenceList.Add(new ClipReference(clip));
                clipCache.Add(clip);
                clip.clipGroupReference = new ClipGroupReference(this);
            }
        }

        /// <summary>
        /// The loop counts clipReferenceList but indexes clipCache, so it relies on both lists
        /// having the same length.
        /// </summary>
        public void PlaybackAnimationPass(TimeLong time)
        {
            for (var i = 0; i < clipReferenceList.Count; i++)
            {
                clipCache[i].PlaybackAnimationPass(time);
            }
        }

        /// <summary>
        /// The live cache list is returned, not a copy, so changes to it change the group.
        /// </summary>
        public List<AnimationClip> GetClips()
        {
            return clipCache;
        }


        /// <summary>
        /// Returns the first clip whose main target is valid; if no clip qualifies, it falls back
        /// to the first clip, and it returns null only when the group is empty.
        /// </summary>
        public AnimationClip GetFirstValidClip()
        {
            if (!HasClips()) return null;
            foreach (var clip in clipCache)
            {
                if (clip.mainTarget.IsValid)
                {
                    return clip;
                }
            }

            return clipCache[0];
        }

        public bool HasClips()
        {
            return GetClips().Count > 0;
        }

        public bool IsEntityWithGuidInClip(Guid entityGuid)
        {
            foreach (var clip in GetClips())
            {
                if (clip.IsEntityWithGuidInClip(entityGuid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets whether or not this clip group contains the given entity guid and outputs the clip
        /// </summary>
        /// <param name="entityGuid">the entity guid to look for</param>
        /// <param name="outputClip">the clip containing the entity guid</param>
        /// <returns>true if it does contain the entity guid, false if it does not</returns>
        public bool IsEntityWithGuidInClip(Guid entityGuid, out AnimationClip outputClip)
        {
            foreach (var clip in GetClips())
            {
                if (clip.IsEntityWithGuidInClip(entityGuid))
                {
                    outputClip = clip;
                    return true;
                }
            }

            outputClip = null;
            return false;
        }

        public AnimationClip GetClipAt(int index)
        {
            return clipCache[index];
        }

        /// <summary>
        /// Returns smallest value from all the clips and their layers
        /// </summary>
        public TimeLong GetLayersMinTime()
        {
            // The nullable lets the first clip seed the minimum, so no sentinel time is needed.
            TimeLong? min = null;

            for (int i = 0; i < clipCache.Count; i++)
            {
                var cur = clipCache[i].GetLayersMinTime();
                if (min == null || min > cur)
                    min = cur;
            }

            return min ?? TimeLong.zero;
        }

        /// <summary>
        /// Returns greatest value from all the clips and their layers
        /// </summary>
        public TimeLong GetLayersMaxTime()
        {
            TimeLong? max = null;

            for (int i = 0; i < clipCache.Count; i++)
            {
                var cur = clipCache[i].GetLayersMaxTime();
                if (max == null || max < cur)
                    max = cur;
            }

            return max ?? TimeLong.zero;
        }

        /// <summary>
        /// Spans the earliest play-range start to the latest end across the clips; ranges of 1–3 s
        /// and 2–5 s give 4.0. With no clips, teMin - teMax is null and the result is 0.
        /// </summary>
        public float GetDuration()
        {
            TimeLong? teMin = null, teMax = null;

            for (int i = 0; i < clipCache.Count; i++)
            {
                var startTime = clipCache[i].GetPlayRangeStartTime();
                var endTime = clipCache[i].GetPlayRangeEndTime();

                if (teMin == null || teMin > startTime)
                    teMin = startTime;
                if (teMax == null || teMax < endTime)
                    teMax = endTime;
            }

            return Math.Abs((teMin - teMax)?.GetSeconds() ?? 0);
        }

        /// <summary>
        /// Returns Absolute value of getMinTime - getMaxTime. Or the total animation length.
        /// </summary>
        public float GetLayersDuration()
        {
            return Math.Abs(GetLayersMinTime().GetSeconds() - GetLayersMaxTime().GetSeconds());
        }

        public void OnClipEnter()
        {
            // Each clip is entered in cache order.
            foreach (var clipCacheClip in clipCache)
            {
                clipCacheClip.OnClipEnter();
            }
        }

        /// <summary>
        /// Returns the smallest value from all the clips start play range
        /// </summary>
        public TimeLong GetPlayRangeStartTime()
        {
            TimeLong? teMin = null;

            for (int i = 0; i < clipCache.Count; i++)
            {
                var startTime = clipCache[i].GetPlayRange().start;

                if (teMin == null || teMin > startTime)
                    teMin = startTime;
            }

            return teMin != null ? (TimeLong)teMin : TimeLong.zero;
        }

        /// <summary>
        /// Returns the greatest value from all the clips end play range.
        /// </summary>
        public TimeLong GetPlayRangeEndTime()
        {
            TimeLong? teMax = null;

            for (int i = 0; i < clipCache.Count; i++)
            {
                var endTime = clipCache[i].GetPlayRange().end;

                if (teMax == null || teMax < endTime)
                    teMax = endTime;
            }

            return teMax != null ? (TimeLong)teMax : TimeLong.zero;
        }

        public TimeRangeLong GetPlayRange()
        {
            return new TimeRangeLong(GetPlayRangeStartTime(), GetPlayRangeEndTime());
        }

        /// <summary>
        /// Sets the play range for each clip.
        /// </summary>
        [Syncable(PLAY_RANGE)]
        public void SetPlayRange(TimeRangeLong range)
        {
            // Every clip gets the same range, so each clip's own range is overwritten;
            // GetPlayRange then reads that range back from any clip.
            for (int i = 0; i < clipCache.Count; i++)
            {
                clipCache[i].playRange = range;
            }
        }

        public void Deserialize(World world)
        {
            // The cache is cleared first, so running Deserialize again rebuilds the cache instead
            // of adding duplicates.
            clipCache.Clear();
            foreach (var clipReference in clipReferenceList)
            {
                clipReference.Deserialize(world);
                // The back reference is set after the clip reference is resolved, because
                // clipReference.clip is read only at that point.
                clipReference.clip.clipGroupReference = new ClipGroupReference(this);
                clipCache.Add(clipReference.clip);
            }
        }

        public void Rename(string newName)
        {
            name = newName;
            onClipPlayerRenamed?.Invoke(this, newName);
        }

        /// <summary>
        /// The guid text is used as the path segment, so the path stays the same when the group is
        /// renamed.
        /// </summary>
        [IgnoreMember] public string PathSegment => guid.ToString();

        [IgnoreMember]
        public string TotalPath =>
            SerializedPropertyChange.BuildPath(new[] { "ClipGroup", PathSegment });
    }
}
