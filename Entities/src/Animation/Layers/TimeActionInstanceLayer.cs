/*
 * A layer that owns one TimeAction, created from a name or a given instance. SetTimeAction stores
 * the action, subscribes to its animatables' add and remove events, and then calls OnActionSet.
 * After MessagePack fills the "action" key, Deserialize restores the action and subscribes again.
 * Dispose removes the subscriptions.
 */
using System;
using Entities.Animation.Actions;
using Entities.Animation.Layers.PostProcess;
using Entities.Persistence.IWorld;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Layers
{
	/// <summary>
	/// Where clip instances are stored in action layers.
	/// </summary>
	public class TimeActionInstanceLayer : BaseTimeActionLayer
	{
		/// <summary>
		/// Both action views return timeAction and are ignored by serialization, so only the
		/// "action" key is stored.
		/// </summary>
		[IgnoreMember]
		public override BaseAction action => timeAction;

		[Key("action"), ExposedProperty("Action")]
		public TimeAction timeAction { get; protected set; }

		[SerializationConstructor]
		protected TimeActionInstanceLayer() { }

		/// <summary>
		/// A bare name creates a new TimeAction carrying that name.
		/// </summary>
		public TimeActionInstanceLayer(string actionName) : this(new TimeAction() { name = actionName }) { }
		public TimeActionInstanceLayer(TimeAction timeAction) => SetTimeAction(timeAction);

		public void SetTimeAction(TimeAction timeAction)
		{

			this.timeAction = timeAction;
			// Handlers are attached before OnActionSet runs, so they are already in place during
			// it.
			timeAction.animatables.onItemAdded += Action_OnAnimatableAdded;
			timeAction.animatables.onItemRemoved += Action_OnAnimatableRemoved;
			OnActionSet();
		}

		[IgnoreMember]
		public override TimeAction typedAction => timeAction;

		#region Serialization

		public override void Deserialize(IWorldOfEntities world)
		{
			base.Deserialize(world);
			timeAction.Deserialize(world);
			if (this.timeAction != null)
			{
				// Removing each handler before adding it leaves exactly one subscription, even
				// when SetTimeAction already added one.
				this.timeAction.animatables.onItemAdded -= Action_OnAnimatableAdded;
				this.timeAction.animatables.onItemAdded += Action_OnAnimatableAdded;
				this.timeAction.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
				this.timeAction.animatables.onItemRemoved += Action_OnAnimatableRemoved;
			}
			OnActionSet();
		}

		#endregion

		public override void Dispose()
		{
			base.Dispose();
			if (this.timeAction != null)
			{
				this.timeAction.animatables.onItemAdded -= Action_OnAnimatableAdded;
				this.timeAction.animatables.onItemRemoved -= Action_OnAnimatableRemoved;
			}
		}
	}
}
