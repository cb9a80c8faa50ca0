// Stand-in for SharpGLTF.Toolkit's SharpGLTF.Geometry.VertexBuilder (the Toolkit package is not
// served): one vertex made of its geometry, material and skinning fragments.
using System;
using System.Collections.Generic;
using SharpGLTF.Geometry.VertexTypes;

namespace SharpGLTF.Geometry
{
    public struct VertexBuilder<TvG, TvM, TvS> : IEquatable<VertexBuilder<TvG, TvM, TvS>>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        public TvG Geometry;
        public TvM Material;
        public TvS Skinning;

        public VertexBuilder(TvG g, TvM m, TvS s)
        {
            Geometry = g;
            Material = m;
            Skinning = s;
        }

        public VertexBuilder(TvG g, TvM m, params (int JointIndex, float Weight)[] bindings)
        {
            Geometry = g;
            Material = m;
            Skinning = default;
            Skinning.SetBindings(bindings);
        }

        public VertexBuilder(TvG g, TvM m)
        {
            Geometry = g;
            Material = m;
            Skinning = default;
        }

        public VertexBuilder(TvG g)
        {
            Geometry = g;
            Material = default;
            Skinning = default;
        }

        public bool Equals(VertexBuilder<TvG, TvM, TvS> other) =>
            EqualityComparer<TvG>.Default.Equals(Geometry, other.Geometry)
            && EqualityComparer<TvM>.Default.Equals(Material, other.Material)
            && EqualityComparer<TvS>.Default.Equals(Skinning, other.Skinning);

        public override bool Equals(object obj) => obj is VertexBuilder<TvG, TvM, TvS> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Geometry, Material, Skinning);
    }
}
