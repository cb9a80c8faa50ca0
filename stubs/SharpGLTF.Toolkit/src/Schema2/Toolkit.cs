// Stand-in for SharpGLTF.Toolkit's Schema2 extension methods (the Toolkit package is not served):
// ModelRoot.CreateMesh / CreateMeshes write mesh builders into a SharpGLTF.Core model (buffers,
// accessors, primitives, materials, morph targets), and MeshPrimitive.GetVertices reads an
// attribute back as a memory accessor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry;
using SharpGLTF.Materials;
using SharpGLTF.Memory;

namespace SharpGLTF.Schema2
{
    public static partial class Toolkit
    {
        public static Mesh CreateMesh(this ModelRoot root, IMeshBuilder<MaterialBuilder> mesh)
        {
            return root.CreateMeshes(mesh)[0];
        }

        /// <summary>One glTF mesh per builder; builders that share a MaterialBuilder share its glTF material.</summary>
        public static IReadOnlyList<Mesh> CreateMeshes(this ModelRoot root, params IMeshBuilder<MaterialBuilder>[] meshBuilders)
        {
            ArgumentNullException.ThrowIfNull(root);
            ArgumentNullException.ThrowIfNull(meshBuilders);

            var materials = new Dictionary<MaterialBuilder, Material>();
            return meshBuilders.Select(builder => WriteMesh(root, builder, materials)).ToList();
        }

        /// <summary>The vertex attribute (e.g. "POSITION", "JOINTS_0") as a memory accessor.</summary>
        public static MemoryAccessor GetVertices(this MeshPrimitive primitive, string attributeKey)
        {
            ArgumentNullException.ThrowIfNull(primitive);

            var accessor = primitive.GetVertexAccessor(attributeKey)
                ?? throw new ArgumentException($"The primitive has no {attributeKey} attribute", nameof(attributeKey));
            if (accessor.IsSparse)
                throw new NotSupportedException($"Sparse accessor {attributeKey} is not read by this stand-in");

            var format = accessor.Format;
            var view = accessor.SourceBufferView;
            if (view == null)
            {
                // An accessor without a buffer view holds zeros.
                var zeros = new byte[accessor.Count * format.ByteSizePadded];
                return new MemoryAccessor(new ArraySegment<byte>(zeros), new MemoryAccessInfo(attributeKey, 0, accessor.Count, format.ByteSizePadded, format));
            }

            var stride = view.ByteStride > 0 ? view.ByteStride : format.ByteSizePadded;
            return new MemoryAccessor(view.Content, new MemoryAccessInfo(attributeKey, accessor.ByteOffset, accessor.Count, stride, format));
        }

        private static Mesh WriteMesh(ModelRoot root, IMeshBuilder<MaterialBuilder> builder, Dictionary<MaterialBuilder, Material> materials)
        {
            ArgumentNullException.ThrowIfNull(builder);

            var mesh = root.CreateMesh(builder.Name);
            var morphTargets = builder.MorphTargetsCount;

            // Only triangle primitives are written, and one with no triangles is dropped.
            // SharpGLTF's Toolkit also writes point and line primitives.
            foreach (var source in builder.Primitives.Where(p => p.Triangles.Count > 0))
            {
                var primitive = mesh.CreatePrimitive();
                primitive.DrawPrimitiveType = PrimitiveType.TRIANGLES;
                primitive.Material = UseMaterial(root, source.Material, materials);

                var count = source.VertexCount;
                var positions = new Vector3[count];
                for (var v = 0; v < count; v++)
                    positions[v] = source.GetPosition(v);
                primitive.SetVertexAccessor("POSITION", CreateVertexAccessor(root, "POSITION", positions, AttributeFormat.Float3, withBounds: true));

                for (var set = 0; set < source.ColorsCount; set++)
                {
                    var colors = new Vector4[count];
                    for (var v = 0; v < count; v++)
                        colors[v] = source.GetColor(v, set);
                    primitive.SetVertexAccessor($"COLOR_{set}", CreateVertexAccessor(root, $"COLOR_{set}", colors, AttributeFormat.Float4));
                }

                if (source.BindingsCount > 0)
                {
                    WriteSkinning(root, primitive, source, count);
                }

                var indices = source.Triangles.SelectMany(t => new[] { (uint)t.A, (uint)t.B, (uint)t.C }).ToArray();
                var indexView = root.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
                var indexAccessor = root.CreateAccessor("INDICES");
                indexAccessor.SetIndexData(indexView, 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
                primitive.SetIndexAccessor(indexAccessor);

                // Only POSITION deltas are written for each morph target. SharpGLTF's Toolkit also
                // writes NORMAL and TANGENT deltas when the builder has them.
                for (var target = 0; target < morphTargets; target++)
                {
                    var deltas = new Vector3[count];
                    for (var v = 0; v < count; v++)
                        deltas[v] = builder.GetMorphDelta(target, positions[v]);
                    var deltaAccessor = CreateVertexAccessor(root, $"MORPH_{target}_POSITION", deltas, AttributeFormat.Float3, withBounds: true);
                    primitive.SetMorphTargetAccessors(target, new Dictionary<string, Accessor> { { "POSITION", deltaAccessor } });
                }
            }

            if (morphTargets > 0)
                mesh.SetMorphWeights(new float[morphTargets]);

            return mesh;
        }

        /// <summary>
        /// JOINTS_0 as unsigned shorts and WEIGHTS_0 as floats; a vertex's non-zero weights are
        /// scaled to sum to 1, as glTF asks.
        /// </summary>
        private static void WriteSkinning(ModelRoot root, MeshPrimitive primitive, IPrimitiveReader<MaterialBuilder> source, int count)
        {
            // Four bindings (JOINTS_0/WEIGHTS_0) is the most this stub writes. SharpGLTF's Toolkit
            // also writes JOINTS_1/WEIGHTS_1 for eight-binding vertices.
            if (source.BindingsCount > 4)
                throw new NotSupportedException("Only up to four joint bindings per vertex are written");

            var joints = new ushort[count * 4];
            var weights = new Vector4[count];
            for (var v = 0; v < count; v++)
            {
                var w = new float[4];
                for (var b = 0; b < source.BindingsCount; b++)
                {
                    var (joint, weight) = source.GetBinding(v, b);
                    joints[v * 4 + b] = checked((ushort)joint);
                    w[b] = weight;
                }

                var sum = w.Sum();
                if (sum > 0)
                {
                    for (var b = 0; b < 4; b++)
                        w[b] /= sum;
                }

                weights[v] = new Vector4(w[0], w[1], w[2], w[3]);
            }

            var jointsView = root.UseBufferView(MemoryMarshal.AsBytes(joints.AsSpan()).ToArray(), 0, null, 8, BufferMode.ARRAY_BUFFER);
            var jointsAccessor = root.CreateAccessor("JOINTS_0");
            jointsAccessor.SetVertexData(jointsView, 0, count, new AttributeFormat(DimensionType.VEC4, EncodingType.UNSIGNED_SHORT));
            primitive.SetVertexAccessor("JOINTS_0", jointsAccessor);
            primitive.SetVertexAccessor("WEIGHTS_0", CreateVertexAccessor(root, "WEIGHTS_0", weights, AttributeFormat.Float4));
        }

        private static Accessor CreateVertexAccessor<T>(ModelRoot root, string name, T[] values, AttributeFormat format, bool withBounds = false)
            where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
            var view = root.UseBufferView(bytes, 0, null, format.ByteSizePadded, BufferMode.ARRAY_BUFFER);
            var accessor = root.CreateAccessor(name);
            accessor.SetVertexData(view, 0, values.Length, format);
            if (withBounds)
                accessor.UpdateBounds();
            return accessor;
        }

        private static Material UseMaterial(ModelRoot root, MaterialBuilder builder, Dictionary<MaterialBuilder, Material> materials)
        {
            if (!materials.TryGetValue(builder, out var material))
            {
                material = root.CreateMaterial(builder.Name);
                // Only the name and DoubleSided are taken from the builder, over default PBR
                // values. SharpGLTF's Toolkit also copies the builder's alpha mode, channels and
                // textures.
                material.InitializePBRMetallicRoughness();
                material.DoubleSided = builder.DoubleSided;
                materials.Add(builder, material);
            }

            return material;
        }
    }
}
