namespace BeldaRel.models
{
    /// <summary>Which library a search goes to.</summary>
    public enum LibraryType
    {
        /// <summary>The whole motion library store.</summary>
        MotionLibrary,

        /// <summary>Only the assets the team owns.</summary>
        TeamLibrary,
    }
}
