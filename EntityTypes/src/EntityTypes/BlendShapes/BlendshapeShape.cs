using System.Numerics;
using MessagePack;

namespace EntityTypes.BlendShapes
{
    /// <summary>
    /// One target shape of a blend shape channel. Only the points that differ from the base mesh
    /// are stored: diff point i moves mesh vertex GetDiffIndexToVertexIndex(i) to (or, when not
    /// absolute, by) vertices[i], and likewise for normals. frameWeight is the channel weight
    /// (0..100) at which this shape is fully applied.
    /// </summary>
    [MessagePackObject]
    public class BlendshapeShape
    {
        [Key("name")]
        public string name;

        [Key("frameWeight")]
        public float frameWeight;

        [Key("isAbsolute")]
        public bool isAbsolute;

        [Key("vertexIndices")]
        public int[] vertexIndices;

        [Key("normalIndices")]
        public int[] normalIndices;

        [Key("vertices")]
        public Vector3[] vertices;

        [Key("normals")]
        public Vector3[] normals;

        [Key("tangents")]
        public Vector3[] tangents;

        [SerializationConstructor]
        public BlendshapeShape()
        {
        }

        public BlendshapeShape(string name, float frameWeight, int[] vertexIndices, int[] normalIndices, Vector3[] vertices, Vector3[] normals, Vector3[] tangents = null)
        {
            this.name = name;
            this.frameWeight = frameWeight;
            this.vertexIndices = vertexIndices;
            this.normalIndices = normalIndices;
            this.vertices = vertices;
            this.normals = normals;
            this.tangents = tangents;
        }

        [IgnoreMember]
        public int numberOfDiffPoints => vertices?.Length ?? 0;

        [IgnoreMember]
        public int numberOfDiffNormals => normals?.Length ?? 0;

        public int GetDiffIndexToVertexIndex(int diffIndex) => vertexIndices[diffIndex];

        public int GetDiffIndexToNormalIndex(int diffIndex) => normalIndices[diffIndex];

        /// <summary>
        /// Whether vertices and normals hold positions rather than offsets from the base mesh.
        /// </summary>
        public void SetAbsolute(bool absolute)
        {
            isAbsolute = absolute;
        }
    }
}
