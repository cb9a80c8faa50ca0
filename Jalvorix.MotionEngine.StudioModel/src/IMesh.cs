/*
 * Exposes mesh geometry as arrays of vertices, normals, triangle indices and four UV sets.
 * Skinning data comes as bind-pose matrices, bone Guids, an optional root bone, and bone weights
 * held as paired weight and index arrays.
 */
using System.Numerics;

namespace Jalvorix.MotionEngine.StudioModel;

public interface IMesh
{
    public class BoneWeightsStruct
    {
        public required float[] Weights;
        public required int[] Indices;
    }
    
    string Name { get; }
    bool IsSkinned { get; }

    Vector3[] Normals { get; }
    Vector2[] Uv { get; }
    int[] Triangles { get; }
    Vector3[] Vertices { get; }

    Vector2[] Uv2 { get; }
    Vector2[] Uv3 { get; }
    Vector2[] Uv4 { get; }

    bool TryGetRootBone(out Guid guid);
    Guid[] GetBones();

    Matrix4x4[] BindPoses { get; }
    BoneWeightsStruct[] BoneWeights { get; }
}
