/*
 * A time-action layer subclass that only forwards its base constructors, plus a protected
 * parameterless one MessagePack uses for deserialization.
 */
using MessagePack;
using Entities.Animation.Actions;

namespace Entities.Animation.Layers {

	public class BakedTimeActionInstanceLayer : TimeActionInstanceLayer {
		[SerializationConstructor]
		protected BakedTimeActionInstanceLayer() { }
		public BakedTimeActionInstanceLayer(string actionName) : base(actionName) { }
		public BakedTimeActionInstanceLayer(TimeAction timeAction) : base(timeAction) { }

	}


}
