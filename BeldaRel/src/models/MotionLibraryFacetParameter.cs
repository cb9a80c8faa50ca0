namespace BeldaRel.models
{
    /// <summary>A value of a search facet that the filter UI offers, such as one category.</summary>
    public interface IMotionLibrarySearchParameter
    {
        /// <summary>The value as the search filters by it.</summary>
        string GetFilterParameterName();
    }

    /// <summary>
    /// One value of a facet with the count of assets that have it, and the name to show for it.
    /// </summary>
    public class MotionLibraryFacetParameter : IMotionLibrarySearchParameter
    {
        public string facetName { get; }
        public string parameterName { get; }
        public string displayName { get; }
        public long hits { get; }

        public MotionLibraryFacetParameter(string facetName, string parameterName, string displayName, long hits)
        {
            this.facetName = facetName;
            this.parameterName = parameterName;
            this.displayName = displayName;
            this.hits = hits;
        }

        public string GetFilterParameterName()
        {
            return parameterName;
        }
    }
}
