/*
 * Holds a typed reference to a live action that serializes only its Guid (actionId) and resolves
 * the action object from a world in Deserialize. SetAction swaps the referenced action, moves the
 * onGuidChange subscription from the old action to the new one, updates actionId and raises
 * onValueChange with the old and new values. While attached, Action_OnGuidUpdated keeps actionId
 * in step with the action's guid. SetBaseAction and GetBaseAction expose the same reference
 * through the non-generic BaseAction type.
 */
using System;
using Entities.Abstractions;
using Entities.Abstractions.Events;
using Entities.Abstractions.Helper;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public class LiveActionReference<T> : IActionReference where T : BaseLiveAction
    {
        [field: IgnoreMember] public event EventHandler<EventArgsMultiple<T>> onValueChange;
        /// <summary>
        /// The only serialized member; the action itself carries IgnoreMember and must be restored
        /// through Deserialize.
        /// </summary>
        [Key("actionId")] public Guid actionId { get; private set; }
        [IgnoreMember] public T action { get; protected set; }

        [IgnoreMember] private readonly ILogger _logger;

        public Type GetActionType()
        {
            return typeof(T);
        }

        public LiveActionReference()
        {
            _logger = Logger.GetLogger<LiveActionReference<T>>();
        }

        public LiveActionReference(T value) : this()
        {
            action = value;
            // A null action leaves the id as Guid.Empty.
            actionId = action == null ? Guid.Empty : action.guid;
            if (action != null) action.onGuidChange += Action_OnGuidUpdated;
        }

        /// <summary>
        /// Detaches from the action's onGuidChange when this reference is finalized.
        /// </summary>
        ~LiveActionReference()
        {
            if (action != null) action.onGuidChange -= Action_OnGuidUpdated;
        }

        public void SetAction(T action)
        {
            // Remembered so onValueChange can report both the removed and the new action.
            T valueRemoval = this.action;

            if (this.action != null) this.action.onGuidChange -= Action_OnGuidUpdated;
            this.action = action;
            if (this.action != null) this.action.onGuidChange += Action_OnGuidUpdated;

            actionId = action == null ? Guid.Empty : action.guid;
            onValueChange?.Invoke(this, new EventArgsMultiple<T>(valueRemoval, this.action));

        }
        
        /// <summary>
        /// Follows guid changes of the referenced action so the serialized id stays current.
        /// </summary>
        private void Action_OnGuidUpdated(object sender, Guid guid)
        {
            actionId = guid;
        }

        public virtual void Deserialize(WorldBase world)
        {
            // Guid.Empty means no reference; any other id is looked up among the world's live
            // actions.
            if (actionId != Guid.Empty)
            {
                BaseAction liveAction = world.GetLiveActionByID(actionId);
                if (liveAction == null)
                {
                    _logger.Warning(
                        $"ActionReference failed to find Action with id : {actionId}, baseAction={liveAction}");
                    // SetAction(null) resets actionId to Empty, so the id is saved and restored;
                    // an unresolved reference keeps its id for a later Deserialize.
                    var id = actionId;
                    SetAction(null);
                    actionId = id;
                    return;
                }

                // The cast throws InvalidCastException if the found action is not a T.
                SetAction((T) liveAction);
            }
            else
            {
                // Clears the action directly, without unsubscribing from its guid event and
                // without raising onValueChange.
                action = null;
            }
        }

        public Type GetBaseActionType()
        {
            return typeof(T);
        }

        public BaseAction GetBaseAction()
        {
            return action;
        }

        public void SetBaseAction(BaseAction action)
        {
            // Null is accepted and clears the reference; any non-T action raises
            // ArgumentException.
            if (action == null || action is T)
            {
                SetAction(action as T);
                return;
            }

            throw new ArgumentException($"Given action is not of correct type. T={typeof(T)}, actionType={action?.GetType()}");
        }
        

        public void SetActionID(Guid id)
        {
            actionId = id;
        }

        public Guid GetActionID()
        {
            return actionId;
        }
            
        public override string ToString()
        {
            return "ActionRef:" + (action?.name ?? "Not-set");
        }
    }
}
