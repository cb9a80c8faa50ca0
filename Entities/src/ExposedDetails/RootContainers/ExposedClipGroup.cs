namespace Entities.ExposedDetails.RootContainers
{
    /// <summary>
    /// Exposed clipGroup, which provides an api to view and modify all parameters of a clipGroup.
    /// </summary>
    public class ExposedClipGroup : BaseExposedRootDetail
    {
        /// <summary>
        /// Reference to the linked clipGroup.
        /// </summary>
        public Animation.ClipPlayer.ClipGroup clipGroup { get; private set; }

        /// <summary>
        /// The linked clipGroup.
        /// </summary>
        public override object instance => clipGroup;

        /// <summary>
        /// Create a new exposed clipGroup
        /// </summary>
        /// <param name="world">world owning the clipGroup.</param>
        /// <param name="clipGroup">the clipGroup to create an exposed api for.</param>
        public ExposedClipGroup(Persistence.World world, Animation.ClipPlayer.ClipGroup clipGroup)
        {
            // World is kept so references inside the clip group can be resolved by ID against the
            // same world.
            this.world = world;
            this.clipGroup = clipGroup;
        }

        /// <summary>
        /// The prefix starts every property path under this root, so it must stay distinct from the
        /// other root kinds and unique per clip group guid.
        /// </summary>
        internal override string GetUniquePropertyTargetPathPrefix()
        {
            return Connection.SerializedPropertyChange.BuildPath("ClipGroupProperty", clipGroup.guid.ToString());
        }
    }
}
