/*
 * Keeps an animation clip and its guid together so the id can be stored and the clip found again
 * in a World. The guid follows the clip's onGuidChange. SetTake moves that subscription and raises
 * onValueChange with the old and new clips, and the finalizer removes the subscription.
 * Deserialize looks the id up first among the world's clips, then among clips held inside clip
 * groups.
 */
using System;
using Entities.Abstractions.Events;
using Entities.Persistence;
using MessagePack;
using Serilog;

namespace Entities.Animation
{
    /// <summary>
    /// This reference is used for Undo/Redo purposes. Command Record gets/restores this reference ID
    /// </summary>
    [MessagePackObject]
    public class ClipReference
    {
        [IgnoreMember]
        private readonly Serilog.ILogger _logger;
        public event EventHandler<EventArgsMultiple<AnimationClip>> onValueChange;
        
        [Key("TakeId")]
        public Guid clipId { get; private set; }
        
        [IgnoreMember]
        public AnimationClip clip { get; protected set; }


        public ClipReference()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<ClipReference>();
        }
        
        public ClipReference(AnimationClip value) : this()
        {
            clip = value;
            if (clip != null) clip.onGuidChange += Take_OnGuidUpdated;
            clipId = clip?.guid ?? Guid.Empty;
        }

        /// <summary>
        /// When this reference is finalized, unsubscribes from the clip it still holds, if any.
        /// </summary>
        ~ClipReference()
        {
            if (clip != null)
            {
                clip.onGuidChange -= Take_OnGuidUpdated;
            }
        }

        /// <summary>
        /// Detaches from the old clip before attaching to the new one, so this reference never
        /// leaves two handlers on a clip.
        /// </summary>
        public void SetTake(AnimationClip take)
        {
            AnimationClip oldValue = clip;
            if (clip != null)
            {
                clip.onGuidChange -= Take_OnGuidUpdated;
            }

            clip = take;
            if (clip != null)
            {
                clip.onGuidChange += Take_OnGuidUpdated;
            }
            clipId = take?.guid ?? Guid.Empty;

            onValueChange?.Invoke(this, new EventArgsMultiple<AnimationClip>(oldValue, clip));
        }

        /// <summary>
        /// Changes only the id; the held clip and its subscription stay as they are.
        /// </summary>
        internal void SetTakeID(Guid id)
        {
            clipId = id;
        }

        private void Take_OnGuidUpdated(object sender, Guid newGuid)
        {
            // Update the reference saving the new associated take
            clipId = newGuid;
        }

        /// <summary>
        /// On success SetTake is used, so the subscription and onValueChange follow. With no match,
        /// SetTake(null) clears the clip and raises onValueChange but also empties clipId. The id
        /// is therefore saved first and put back, leaving the unresolved id in place. An empty id
        /// just clears the clip.
        /// </summary>
        public void Deserialize(World world)
        {
            if (clipId != Guid.Empty)
            {
                AnimationClip clip = world.GetAnimationClipByID(clipId);
                if (clip == null)
                {
                    clip = world.GetClipGroupInnerClipByID(clipId);
                }

                if (clip == null)
                {
                    _logger.Warning($"TakeReference failed to find take with id : {clipId}");
                    var happeningResolveID = clipId;
                    SetTake(null);
                    clipId = happeningResolveID;
                    return;
                }

                SetTake(clip);
            }
            else
            {
                clip = null;
            }
        }

        public override string ToString() => "TakeRef:" + (clip?.name ?? "Not-set");
    }
}
