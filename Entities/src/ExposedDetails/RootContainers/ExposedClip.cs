using Entities.Animation;

namespace Entities.ExposedDetails.RootContainers
{
    /// <summary>
    /// Exposed clip, which provides an api to view and modify all parameters of a clip.
    /// </summary>
    public class ExposedClip : BaseExposedRootDetail
    {
        /// <summary>
        /// Reference to the linked clip.
        /// </summary>
        public BaseClip take { get; private set; }

        /// <summary>
        /// The linked clip object.
        /// </summary>
        public override object instance => take;

        /// <summary>
        /// Create a new exposed clip
        /// </summary>
        /// <param name="world">world owning the clip.</param>
        /// <param name="take">the clip to create an exposed api for.</param>
        public ExposedClip(Persistence.World world, BaseClip take)
        {
            // The world is stored so references inside the clip can be resolved.
            this.world = world;
            this.take = take;
        }

        /// <summary>
        /// The prefix uses "TakeProperty" rather than a clip name, so receivers of these paths must
        /// match that tag.
        /// </summary>
        internal override string GetUniquePropertyTargetPathPrefix()
        {
            return Connection.SerializedPropertyChange.BuildPath("TakeProperty", take.guid.ToString());
        }
    }
}
