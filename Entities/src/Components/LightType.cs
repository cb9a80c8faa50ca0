namespace Entities.Components
{
    /// <summary>
    /// This is the same enum as in .FBX files.
    /// </summary>
    public enum LightType
    {
        /// <summary>
        /// These numbers match the FBX light types and must not be renumbered.
        /// </summary>
        SPOT = 0, DIRECTION = 1, POINT = 2, AREA = 3
    }
}
