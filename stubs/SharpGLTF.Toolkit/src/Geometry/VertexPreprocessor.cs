// Stand-in for SharpGLTF.Toolkit's SharpGLTF.Geometry.VertexPreprocessor (the Toolkit package is
// not served): the checks a mesh builder runs on every vertex before it is added.
using System;
using System.Collections.Generic;
using System.Numerics;
using SharpGLTF.Geometry.VertexTypes;

namespace SharpGLTF.Geometry
{
    public sealed class VertexPreprocessor<TvG, TvM, TvS>
        where TvG : struct, IVertexGeometry
        where TvM : struct, IVertexMaterial
        where TvS : struct, IVertexSkinning
    {
        private readonly List<Func<VertexBuilder<TvG, TvM, TvS>, VertexBuilder<TvG, TvM, TvS>?>> _steps = new();

        public void Clear() => _steps.Clear();

        /// <summary>
        /// Rejects, with an ArgumentException, vertices with a non-finite position, a color outside
        /// 0..1, or a negative joint, or a negative or non-finite weight.
        /// </summary>
        public void SetValidationPreprocessors()
        {
            _steps.Clear();
            _steps.Add(ValidateVertex);
        }

        /// <summary>Runs the steps in order; null means the vertex (and its triangle) is dropped.</summary>
        internal VertexBuilder<TvG, TvM, TvS>? PreprocessVertex(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            foreach (var step in _steps)
            {
                var result = step(vertex);
                if (result == null)
                    return null;
                vertex = result.Value;
            }

            return vertex;
        }

        private static VertexBuilder<TvG, TvM, TvS>? ValidateVertex(VertexBuilder<TvG, TvM, TvS> vertex)
        {
            var p = vertex.Geometry.GetPosition();
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
                throw new ArgumentException($"Vertex position {p} is not finite", nameof(vertex));

            for (var i = 0; i < vertex.Material.MaxColors; i++)
            {
                var c = vertex.Material.GetColor(i);
                if (!(c.X is >= 0 and <= 1 && c.Y is >= 0 and <= 1 && c.Z is >= 0 and <= 1 && c.W is >= 0 and <= 1))
                    throw new ArgumentException($"Vertex color {c} is outside 0..1", nameof(vertex));
            }

            for (var i = 0; i < vertex.Skinning.MaxBindings; i++)
            {
                var (joint, weight) = vertex.Skinning.GetBinding(i);
                if (joint < 0)
                    throw new ArgumentException($"Vertex joint index {joint} is negative", nameof(vertex));
                if (!float.IsFinite(weight) || weight < 0)
                    throw new ArgumentException($"Vertex joint weight {weight} is negative or not finite", nameof(vertex));
            }

            return vertex;
        }
    }
}
