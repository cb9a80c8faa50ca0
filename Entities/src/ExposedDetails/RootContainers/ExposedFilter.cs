using Entities.Animation.AnimXCurves.Filtering;

namespace Entities.ExposedDetails.RootContainers
{
    /// <summary>
    /// Exposed filter, which provides an api to view and modify all properties of a filter.
    /// </summary>
    public class ExposedFilter : BaseExposedRootDetail
    {
        /// <summary>
        /// Reference to the linked filter.
        /// </summary>
        public IFCurveFilter filter { get; private set; }

        /// <summary>
        /// The linked filter object.
        /// </summary>
        public override object instance => filter;

        /// <summary>
        /// A filter is not owned by a world, so world stays null and any reference lookup through
        /// rootDetail.world would fail here.
        /// </summary>
        public ExposedFilter(IFCurveFilter filter)
        {
            world = null;
            this.filter = filter;
        }

        /// <summary>
        /// The prefix is built from the type name alone, so two filters of the same type produce
        /// the same path prefix.
        /// </summary>
        internal override string GetUniquePropertyTargetPathPrefix()
        {
            return Connection.SerializedPropertyChange.BuildPath(filter.GetType().Name);
        }
    }
}
