using Entities.Components;

namespace Entities.ExposedDetails.RootContainers
{
    /// <summary>
    /// Exposed Entity Component, which provides an api to view and modify all parameters of a Entity Component.
    /// </summary>
    public class ExposedComponent : BaseExposedRootDetail
    {
        /// <summary>
        /// Reference to the linked Entity Component.
        /// </summary>
        public EntityComponent component { get; private set; }

        /// <summary>
        /// The linked Entity Component object.
        /// </summary>
        public override object instance => component;

        /// <summary>
        /// The world is stored for resolving references held by the component's exposed fields.
        /// </summary>
        public ExposedComponent(Persistence.World world, EntityComponent component)
        {
            this.world = world;
            this.component = component;
        }

        /// <summary>
        /// Paths are keyed by the component guid, so two components of the same type still get
        /// distinct prefixes.
        /// </summary>
        internal override string GetUniquePropertyTargetPathPrefix()
        {
            return Connection.SerializedPropertyChange.BuildPath("EntityComponentProperty", component.guid.ToString());
        }
    }
}
