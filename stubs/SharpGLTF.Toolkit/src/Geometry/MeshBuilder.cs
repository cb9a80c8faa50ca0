// Stand-in for SharpGLTF.Toolkit's SharpGLTF.Geometry.MeshBuilder (the Toolkit package is not
// served): collects triangles per material, with shared (deduplicated) vertices, and morph target
// deltas keyed by base vertex position; ModelRoot.CreateMesh writes it into a SharpGLTF.Core model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Geometry
{
    /// <summary>What the glTF writer reads from a mesh builder.</summary>
    public interface IMeshBuilder<TMaterial>
    {
        string Name { get; }

        IReadOnlyList<IPrimitiveReader<TMaterial>> Primitives { get; }

        /// <summary>Number of morph targets: one more than the highest index used.</summary>
        int MorphTargetsCount { get; }

        /// <summary>The delta of the given morph target for a base vertex at that position (zero if unset).</summary>
        Vector3 GetMorphDelta(int morphTarget, Vector3 basePosition);
    }

    /// <summary>What the glTF writer reads from one primitive (one material's triangles).</summary>
    public interface IPrimitiveReader<TMaterial>
    {
        TMaterial Material { get; }
        int VertexCount { get; }
        IReadOnlyList<(int A, int B, int C)> Triangles { get; }
        int ColorsCount { get; }
        int BindingsCount { get; }
        Vector3 GetPosition(int vertex);
        Vector4 GetColor(int vertex, int set);
        (int Joint, float Weight) GetBinding(int vertex, int binding);
    }

    public interface IMorphTargetBuilder
    {
        /// <summary>Sets the delta for every vertex of the mesh whose position equals key.</summary>
        void SetVertexDelta(Vector3 key, Vector3 delta);
    }

    public class MeshBuilder<TvG, TvM, TvS> : IMeshBuilder<MaterialBuilder>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly Dictionary<MaterialBuilder, PrimitiveBuilder<TvG, TvM, TvS>> _primitives = new();
        private readonly Dictionary<int, MorphTargetBuilder> _morphTargets = new();

        public MeshBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }

        public VertexPreprocessor<TvG, TvM, TvS> VertexPreprocessor { get; } = new();

        public IReadOnlyList<IPrimitiveReader<MaterialBuilder>> Primitives => _primitives.Values.ToList();

        public int MorphTargetsCount => _morphTargets.Count == 0 ? 0 : _morphTargets.Keys.Max() + 1;

        /// <summary>The primitive that holds the triangles of this material, created on first use.</summary>
        public PrimitiveBuilder<TvG, TvM, TvS> UsePrimitive(MaterialBuilder material, int primitiveVertexCount = 3)
        {
            if (material == null)
                throw new ArgumentNullException(nameof(material));
            if (primitiveVertexCount != 3)
                throw new NotSupportedException("Only triangle primitives (3 vertices) are built");

            if (!_primitives.TryGetValue(material, out var primitive))
            {
                primitive = new PrimitiveBuilder<TvG, TvM, TvS>(this, material);
                _primitives.Add(material, primitive);
            }

            return primitive;
        }

        public IMorphTargetBuilder UseMorphTarget(int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            if (!_morphTargets.TryGetValue(index, out var target))
            {
                target = new MorphTargetBuilder();
                _morphTargets.Add(index, target);
            }

            return target;
        }

        public Vector3 GetMorphDelta(int morphTarget, Vector3 basePosition)
        {
            return _morphTargets.TryGetValue(morphTarget, out var target) && target.Deltas.TryGetValue(basePosition, out var delta)
                ? delta
                : Vector3.Zero;
        }

        private sealed class MorphTargetBuilder : IMorphTargetBuilder
        {
            public readonly Dictionary<Vector3, Vector3> Deltas = new();

            public void SetVertexDelta(Vector3 key, Vector3 delta) => Deltas[key] = delta;
        }
    }

    /// <summary>A mesh whose vertices carry no skinning.</summary>
    public class MeshBuilder<TvG, TvM> : MeshBuilder<TvG, TvM, VertexEmpty>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
    {
        public MeshBuilder(string name = null) : base(name) { }
    }

    public class PrimitiveBuilder<TvG, TvM, TvS> : IPrimitiveReader<MaterialBuilder>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly MeshBuilder<TvG, TvM, TvS> _mesh;
        private readonly List<VertexBuilder<TvG, TvM, TvS>> _vertices = new();
        private readonly Dictionary<VertexBuilder<TvG, TvM, TvS>, int> _vertexIndex = new();
        private readonly List<(int A, int B, int C)> _triangles = new();

        internal PrimitiveBuilder(MeshBuilder<TvG, TvM, TvS> mesh, MaterialBuilder material)
        {
            _mesh = mesh;
            Material = material;
        }

        public MaterialBuilder Material { get; }

        public int VertexCount => _vertices.Count;

        public IReadOnlyList<(int A, int B, int C)> Triangles => _triangles;

        public int ColorsCount => default(TvM).MaxColors;

        public int BindingsCount => default(TvS).MaxBindings;

        /// <summary>
        /// Adds the triangle and returns its vertex indices; a triangle that a preprocessor drops or
        /// whose corners coincide is not added and gives (-1, -1, -1).
        /// </summary>
        public (int A, int B, int C) AddTriangle(VertexBuilder<TvG, TvM, TvS> a, VertexBuilder<TvG, TvM, TvS> b, VertexBuilder<TvG, TvM, TvS> c)
        {
            var pa = _mesh.VertexPreprocessor.PreprocessVertex(a);
            var pb = _mesh.VertexPreprocessor.PreprocessVertex(b);
            var pc = _mesh.VertexPreprocessor.PreprocessVertex(c);
            if (pa == null || pb == null || pc == null)
                return (-1, -1, -1);

            var ia = UseVertex(pa.Value);
            var ib = UseVertex(pb.Value);
            var ic = UseVertex(pc.Value);
            if (ia == ib || ib == ic || ia == ic)
                return (-1, -1, -1);

            _triangles.Add((ia, ib, ic));
            return (ia, ib, ic);
        }

        private int UseVertex(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            if (!_vertexIndex.TryGetValue(vertex, out var index))
            {
                index = _vertices.Count;
                _vertices.Add(vertex);
                _vertexIndex.Add(vertex, index);
            }

            return index;
        }

        public Vector3 GetPosition(int vertex) => _vertices[vertex].Geometry.GetPosition();

        public Vector4 GetColor(int vertex, int set) => _vertices[vertex].Material.GetColor(set);

        public (int Joint, float Weight) GetBinding(int vertex, int binding) => _vertices[vertex].Skinning.GetBinding(binding);
    }
}
