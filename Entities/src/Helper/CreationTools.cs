using System.Collections.Generic;
using System.Numerics;
using Entities.Components;
using Entities.Components.Physics;
using Entities.Physics;
using EntityMathematics.Extensions;
using EntityTypes.Bones;

namespace Entities.Helper
{
    /// <summary>
    /// Builds physics data from a skinned mesh: the per-bone bounds of the skin and per-bone mesh
    /// colliders. Both work in each bone's bind space (a mesh vertex taken through the bone's bind
    /// pose), the space of the bone entity the collider sits on.
    /// </summary>
    public static class CreationTools
    {
        /// <summary>
        /// One bounds per entry of mesh.bones, around the vertices that bone has any weight on. A
        /// bone no vertex uses keeps a zero-size bounds.
        /// </summary>
        public static Bounds[] GetBoundsFromSkin(MeshBaseComponent mesh)
        {
            var bones = mesh.bones ?? new TransformComponent[0];
            var result = new Bounds[bones.Length];
            var vertices = mesh.vertices;
            var boneWeights = mesh.boneWeights;
            var bindPoses = mesh.bindPoses;
            if (vertices == null || boneWeights == null || bindPoses == null)
            {
                return result;
            }

            var used = new bool[bones.Length];
            int count = System.Math.Min(vertices.Length, boneWeights.Length);
            for (int v = 0; v < count; v++)
            {
                BoneWeight weight = boneWeights[v];
                Include(weight.boneIndex0, weight.weight0, vertices[v]);
                Include(weight.boneIndex1, weight.weight1, vertices[v]);
                Include(weight.boneIndex2, weight.weight2, vertices[v]);
                Include(weight.boneIndex3, weight.weight3, vertices[v]);
            }
            return result;

            void Include(int boneIndex, float weight, Vector3 vertex)
            {
                if (weight <= 0f || boneIndex < 0 || boneIndex >= result.Length || boneIndex >= bindPoses.Length)
                {
                    return;
                }

                Vector3 local = bindPoses[boneIndex].MultiplyPoint3x4(vertex);
                if (!used[boneIndex])
                {
                    result[boneIndex] = new Bounds(local);
                    used[boneIndex] = true;
                }
                else
                {
                    result[boneIndex].Encapsulate(local);
                }
            }
        }

        /// <summary>
        /// Gives every bone of the skinned mesh a mesh collider (the bone entity's own, or a new
        /// one) made of the triangles whose three vertices that bone weighs most; bones that get no
        /// triangle get no collider.
        /// </summary>
        public static void CreateCollidersOnMesh(MeshComponent mesh)
        {
            if (mesh == null || !mesh.IsSkinnedMesh || mesh.bones == null || mesh.vertices == null
                || mesh.triangles == null || mesh.boneWeights == null || mesh.bindPoses == null)
            {
                return;
            }

            var vertices = mesh.vertices;
            var boneWeights = mesh.boneWeights;
            var dominantBone = new int[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                dominantBone[v] = v < boneWeights.Length ? DominantBone(boneWeights[v]) : -1;
            }

            var trianglesPerBone = new Dictionary<int, List<int>>();
            var triangles = mesh.triangles;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int bone = dominantBone[triangles[t]];
                if (bone < 0 || bone != dominantBone[triangles[t + 1]] || bone != dominantBone[triangles[t + 2]])
                {
                    continue;
                }
                if (!trianglesPerBone.TryGetValue(bone, out var list))
                {
                    trianglesPerBone[bone] = list = new List<int>();
                }
                list.Add(triangles[t]);
                list.Add(triangles[t + 1]);
                list.Add(triangles[t + 2]);
            }

            foreach (var pair in trianglesPerBone)
            {
                int bone = pair.Key;
                if (bone >= mesh.bones.Length || bone >= mesh.bindPoses.Length || mesh.bones[bone]?.entity == null)
                {
                    continue;
                }

                var remap = new Dictionary<int, int>();
                var boneVertices = new List<Vector3>();
                var boneTriangles = new int[pair.Value.Count];
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    int source = pair.Value[i];
                    if (!remap.TryGetValue(source, out int target))
                    {
                        target = boneVertices.Count;
                        remap[source] = target;
                        boneVertices.Add(mesh.bindPoses[bone].MultiplyPoint3x4(vertices[source]));
                    }
                    boneTriangles[i] = target;
                }

                var boneEntity = mesh.bones[bone].entity;
                var collider = boneEntity.GetComponent<MeshColliderComponent>() ?? boneEntity.AddComponent<MeshColliderComponent>();
                var part = new MeshComponent { vertices = boneVertices.ToArray(), triangles = boneTriangles };
                collider.FromMeshComponent(part, false);
            }
        }

        private static int DominantBone(BoneWeight weight)
        {
            int bone = weight.boneIndex0;
            float best = weight.weight0;
            if (weight.weight1 > best) { best = weight.weight1; bone = weight.boneIndex1; }
            if (weight.weight2 > best) { best = weight.weight2; bone = weight.boneIndex2; }
            if (weight.weight3 > best) { best = weight.weight3; bone = weight.boneIndex3; }
            return best > 0f ? bone : -1;
        }
    }
}
