using Entities.Animation.Actions;

namespace Entities.ExposedDetails.RootContainers
{
    /// <summary>
    /// Exposed action, which provides an api to view and modify all parameters of an action.
    /// </summary>
    public class ExposedAction : BaseExposedRootDetail
    {
        /// <summary>
        /// Reference to the linked action.
        /// </summary>
        public BaseAction action { get; private set; }

        /// <summary>
        /// The linked action object.
        /// </summary>
        public override object instance => action;

        /// <summary>
        /// The world is stored so action and other references inside the action can be looked up by
        /// ID.
        /// </summary>
        public ExposedAction(Persistence.World world, BaseAction action)
        {
            this.world = world;
            this.action = action;
        }

        /// <summary>
        /// The "ActionProperty" tag keeps action paths apart from other roots that could share a
        /// guid format.
        /// </summary>
        internal override string GetUniquePropertyTargetPathPrefix()
        {
            return Connection.SerializedPropertyChange.BuildPath("ActionProperty", action.guid.ToString());
        }
    }
}
