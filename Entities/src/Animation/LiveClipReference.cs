/*
 * Holds a serializable link to a LiveActorClip in which only the clip's guid is stored, and the
 * clip object itself is found again by Deserialize through the world's lookup. While a clip is
 * attached, this object listens to the clip's guid changes so the stored id follows them. SetTake
 * swaps clips, moves that subscription and raises onValueChange with the old and new clip.
 */
using System;
using Entities.Abstractions.Events;
using MessagePack;
using Serilog;

namespace Entities.Animation {
    /// <summary>
    ///   <para>Meta that points to a LiveClip specifically.</para>
    /// </summary>
    [MessagePackObject(false)]
    public class LiveClipReference {
        /// <summary>
        /// Not serialized; it is created in the parameterless constructor, which the clip
        /// constructor chains to.
        /// </summary>
        [IgnoreMember]
        private readonly ILogger _logger;
        public event EventHandler<EventArgsMultiple<LiveActorClip>> onValueChange;

        /// <summary>
        /// The only persisted part of the link; take is rebuilt from it by Deserialize.
        /// </summary>
        [Key("TakeId")]
        public Guid takeId { get; private set; }

        [IgnoreMember]
        public LiveActorClip take { get; protected set; }

        public LiveClipReference() {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LiveClipReference>();
        }
        /// <summary>
        /// Assigns the take, subscribes to its guid changes and stores its id, as SetTake does.
        /// </summary>
        public LiveClipReference(LiveActorClip value) : this() {
            take = value;
            // Subscribing keeps takeId equal to the clip's guid if the clip's guid changes later.
            if (take != null) take.onGuidChange += Take_OnGuidUpdated;
            takeId = take == null ? Guid.Empty : take.guid;
        }
        ~LiveClipReference() {
            if (take != null)
                take.onGuidChange -= Take_OnGuidUpdated;
        }

        /// <summary>
        /// Unsubscribes from the old clip before reassigning, otherwise the old clip would keep
        /// rewriting takeId. The event fires on every call, also when the same clip or null is set
        /// again.
        /// </summary>
        public void SetTake(LiveActorClip take) {
            LiveActorClip oldTake = this.take;
            if (this.take != null)
                this.take.onGuidChange -= Take_OnGuidUpdated;
            this.take = take;
            if (this.take != null)
                this.take.onGuidChange += Take_OnGuidUpdated;
            takeId = take == null ? Guid.Empty : take.guid;
            onValueChange?.Invoke(this, new EventArgsMultiple<LiveActorClip>(oldTake, this.take));
        }
        /// <summary>
        /// Changes only the id; take and the event are untouched, so take and takeId can disagree
        /// until Deserialize runs.
        /// </summary>
        internal void SetTakeID(Guid id) {
            takeId = id;
        }
        private void Take_OnGuidUpdated(object sender, Guid newGuid) {
            takeId = newGuid;
        }

        public virtual void Deserialize(Entities.Persistence.IWorld.WorldBase world) {
            if (takeId != default(Guid)) {
                LiveActorClip clip = world.GetLiveClipByID(takeId);
                // SetTake(null) drops the subscription and fires the event but clears the id, so
                // the id is restored afterwards to keep the link for a later lookup.
                if (clip == null) {
                    _logger.Warning("LiveClipReference failed to find take with id : {takeId}", takeId);
                    Guid oldTakeId = takeId;
                    SetTake(null);
                    takeId = oldTakeId;
                } else {
                    SetTake(clip);
                }
            } else {
                // An empty id clears take directly, without unsubscribing or raising
                // onValueChange.
                take = null;
            }
        }
        public override string ToString() {
            return $"LiveClipRef:{take?.name ?? "Not-set"}";
        }
    }
}
