
/*
 * Describes one submesh as a range of indices plus its topology, stored as mutable public fields.
 */
namespace Entities.Components
{
    public struct SubmeshDescriptor
    {
        public int baseVertex;
        public int firstVertex;
        public int indexCount;
        public int indexStart;
        public MeshTopology topology;
        public int vertexCount;

        /// <summary>
        /// Assigns every field, since older C# requires it in struct constructors; the three vertex
        /// fields start at zero until set separately.
        /// </summary>
        public SubmeshDescriptor(int indexStart, int indexCount, MeshTopology topology)
        {
            this.indexCount = indexCount;
            this.indexStart = indexStart;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
        }
    }
}
