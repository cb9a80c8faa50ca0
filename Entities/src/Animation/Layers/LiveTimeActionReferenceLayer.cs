/*
 * Points a time-action layer at a live action through a serialized reference and exposes that
 * action as both the layer's action and its typed action. Whenever the reference changes, is
 * deserialized or the layer is disposed, the layer moves its animatable add and remove handlers
 * between actions and calls OnActionSet.
 */
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence.IWorld;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Events;
using System;

namespace Entities.Animation.Layers
{
    [MessagePackObject()]
    public class LiveTimeActionReferenceLayer : BaseTimeActionLayer
    {
        /// <summary>
        /// Both action and typedAction read through the reference, so they change as soon as it
        /// does; neither is serialized.
        /// </summary>
        [IgnoreMember]
        public override BaseAction action => reference.action;
        /// <summary>
        /// Only the reference is serialized, under the key reference; the action is resolved from
        /// the world in Deserialize and ResolveDependencies.
        /// </summary>
        [Key("reference")]
        [ExposedProperty("Action")]
        public LiveActionReference<BaseLiveAction> reference { get; private set; } = new LiveActionReference<BaseLiveAction>();
        public LiveTimeActionReferenceLayer() : base()
        {
            // Subscribing in the constructor lets changes made through SetReference rewire the
            // handlers; Deserialize later removes and re-adds this subscription so it is not
            // attached twice.
            reference.onValueChange += Reference_onValueChange;
        }
        [IgnoreMember]
        public override TimeAction typedAction => reference.action;
        public void SetReference(BaseLiveAction timeAction)
        {
            reference.SetAction(timeAction);
        }

        /// <summary>
        /// Handlers come off the previous action before OnActionSet and go onto the next one after
        /// it; a null on either side is skipped, so the first assignment only subscribes.
        /// </summary>
        private void Reference_onValueChange(object sender, EventArgsMultiple<BaseLiveAction> eventArgs)
        {
            if (eventArgs.previousValue != null)
            {
                eventArgs.previousValue.animatables.onItemAdded -= Action_OnAnimatableAdded;
                eventArgs.previousValue.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
            }

            OnActionSet();

            if (eventArgs.nextValue != null)
            {
                eventArgs.nextValue.animatables.onItemAdded += Action_OnAnimatableAdded;
                eventArgs.nextValue.animatables.onItemRemoved += Action_OnAnimatableRemoved;
            }
        }

        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            // The cast throws if the world is not a WorldBase.
            reference.Deserialize((WorldBase)world);
            OnActionSet();

            //this prevents multiple assignments
            reference.onValueChange -= Reference_onValueChange;
            reference.onValueChange += Reference_onValueChange;

            // The same remove-then-add pattern avoids adding a second handler to the resolved
            // action's animatables if Reference_onValueChange already attached one.
            if (reference.action != null)
            {
                reference.action.animatables.onItemAdded -= Action_OnAnimatableAdded;
                reference.action.animatables.onItemAdded += Action_OnAnimatableAdded;
                reference.action.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
                reference.action.animatables.onItemRemoved += Action_OnAnimatableRemoved;
            }
        }
        /// <summary>
        /// Detaching here stops the reference and the current action's collections from holding
        /// delegates that point at this layer.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            reference.onValueChange -= Reference_onValueChange;
            if (reference.action != null)
            {
                reference.action.animatables.onItemAdded -= Action_OnAnimatableAdded;
                reference.action.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
            }
        }
        /// <summary>
        /// Resolves the reference against the world again; unlike Deserialize, it makes no direct
        /// call to OnActionSet and does not rewire the animatable handlers itself.
        /// </summary>
        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            reference.Deserialize((WorldBase)world);
        }
    }
}
