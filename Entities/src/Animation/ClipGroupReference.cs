/*
 * Keeps a clip group and its guid together so the id can be stored and the group found again in a
 * World. The guid stays current by listening to the group's onGuidChange. SetClipGroup moves that
 * subscription and reports the old and new groups through onValueChange, and Deserialize turns a
 * stored id back into a group.
 */
using System;
using Entities.Abstractions.Events;
using Entities.Animation.ClipPlayer;
using Entities.Persistence;
using MessagePack;

namespace Entities.Animation
{
    /// <summary>
    /// This reference is used for Undo/Redo purposes. Command Record gets/restores this reference ID
    /// </summary>
    [MessagePackObject]
    public class ClipGroupReference
    {
        [IgnoreMember]
        private readonly Serilog.ILogger _logger;
        public event EventHandler<EventArgsMultiple<ClipGroup>> onValueChange;
        
        [Key("clipGroupId")]
        public Guid clipId { get; private set; }
        
        [IgnoreMember]
        public ClipGroup clipGroup { get; protected set; }

        public ClipGroupReference()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<ClipGroupReference>();
        }
        
        /// <summary>
        /// Subscribes to the group's guid changes; a null group leaves clipId empty.
        /// </summary>
        public ClipGroupReference(ClipGroup value) : this()
        {
            clipGroup = value;
            if (clipGroup != null) clipGroup.onGuidChange += ClipGroup_OnGuidUpdated;
            clipId = clipGroup?.guid ?? Guid.Empty;
        }
        
        /// <summary>
        /// Notifies with the old and new groups even when both are the same object.
        /// </summary>
        public void SetClipGroup(ClipGroup clipGroup)
        {
            ClipGroup oldValue = this.clipGroup;
            
            // remove and add to avoid duplicate callbacks
            if (oldValue != null)
            {
                oldValue.onGuidChange -= ClipGroup_OnGuidUpdated;
            }
            
            this.clipGroup = clipGroup;            
            
            if (clipGroup != null)
            {
                clipGroup.onGuidChange += ClipGroup_OnGuidUpdated;
            }
            
            clipId = clipGroup?.guid ?? Guid.Empty;

            onValueChange?.Invoke(this, new EventArgsMultiple<ClipGroup>(oldValue, clipGroup));
        }

        /// <summary>
        /// Changes only the id; the held group and its subscription stay as they are.
        /// </summary>
        internal void SetClipGroupID(Guid id)
        {
            clipId = id;
        }

        private void ClipGroup_OnGuidUpdated(object sender, Guid newGuid)
        {
            // Update the reference saving the new associated take
            clipId = newGuid;
        }

        /// <summary>
        /// Assigns the group directly, without subscribing to guid changes or raising
        /// onValueChange. An empty id or an unknown id leaves clipGroup null. An unknown id is also
        /// logged, and clipId is kept.
        /// </summary>
        public void Deserialize(World world)
        {
            clipGroup = null;
            if (clipId != Guid.Empty)
            {
                clipGroup = world.GetClipGroupByID(clipId);
                if (clipGroup == null)
                {
                    _logger.Warning($"ClipGroupReference failed to find clipGroup with id : {clipId}");
                }
            }
        }

        public override string ToString() => "ClipGroupReference:" + (clipGroup?.name ?? "Not-set");
    }
}
