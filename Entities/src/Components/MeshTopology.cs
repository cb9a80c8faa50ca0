namespace Entities.Components
{
    /// <summary>
    /// Referes to <see cref="UnityEngine.MeshTopology"/> enum, Any change to this enum needs same change in <see cref="UnityEngine.MeshTopology"/>
    /// </summary>
    public enum MeshTopology
    {
        /// <summary>
        /// These numbers mirror Unity's MeshTopology and must change together with it.
        /// </summary>
        Triangles = 0,
        Quads = 1,
        Lines = 2,
        LineStrip = 3,
        Points = 4
    }
}
