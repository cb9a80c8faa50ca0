/*
 * Exposes a Studio mesh component through IMesh, passing geometry arrays straight through and
 * converting skinning data when it is read. Bind poses come back as a new array with translation
 * removed. Bone weights are rebuilt into a common struct from whichever of the two weight formats
 * the component fills, and bones are reported by the Guid of their entity. Each conversion runs
 * again on every property read.
 */
using System.Numerics;
using Jalvorix.MotionEngine.StudioModel;
using EntityTypes.Bones;
using Entities.Components;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

internal class LegacyMesh : IMesh
{
    private readonly MeshBaseComponent _meshComponent;

    public string Name => _meshComponent.Name;
    public bool IsSkinned => _meshComponent.IsSkinnedMesh;
    public Vector3[] Normals => _meshComponent.normals;

    public Vector2[] Uv => _meshComponent.uv;
    public Vector2[] Uv2 => _meshComponent.uv2;
    public Vector2[] Uv3 => _meshComponent.uv3;
    public Vector2[] Uv4 => _meshComponent.uv4;

    public int[] Triangles => _meshComponent.triangles;
    public Vector3[] Vertices => _meshComponent.vertices;

    /// <summary>
    /// Virtual so a subclass can supply different bind poses. A null source array gives null, and
    /// an empty one gives an empty array.
    /// </summary>
    public virtual Matrix4x4[]? BindPoses
    {
        get
        {
            if (_meshComponent.bindPoses is null)
                return null;

            Matrix4x4[] bindPoses = new Matrix4x4[_meshComponent.bindPoses.Length];

            for (int i = 0; i < _meshComponent.bindPoses.Length; i++)
            {
                // Models from studio contain translation in bind poses
                // So we clear it before we return them
                Matrix4x4 bindPose = _meshComponent.bindPoses[i];
                // System.Numerics keeps translation in M41 to M43 of the last row, so zeroing them
                // and setting M44 to 1 leaves only rotation and scale. For example, a pose with
                // M41 = 0.5 and M42 = 1.2 comes back with both at 0. Matrix4x4 is a struct, so the
                // component's own array is not changed.
                bindPose.M41 = 0;
                bindPose.M42 = 0;
                bindPose.M43 = 0;
                bindPose.M44 = 1;
                bindPoses[i] = bindPose;
            }

            return bindPoses;
        }
    }
    
    public IMesh.BoneWeightsStruct[]? BoneWeights
    {
        get
        {
            // The four-slot format wins when it is non-empty. An empty array is treated like null
            // and falls through to the compact format, and when both are null or empty the result
            // is null.
            if (_meshComponent.boneWeights is {Length: > 0} normalBoneWeights)
            {
                IMesh.BoneWeightsStruct[] boneWeights = new IMesh.BoneWeightsStruct[normalBoneWeights.Length];
                for (int i = 0; i < normalBoneWeights.Length; i++)
                {
                    BoneWeight boneWeight = normalBoneWeights[i];
                    // Each vertex gets new four-element arrays, so every entry has exactly four
                    // slots even when some of its weights are zero.
                    IMesh.BoneWeightsStruct boneWeightsStruct = new()
                    {
                        Indices = new int[4],
                        Weights = new float[4],
                    };

                    boneWeightsStruct.Weights[0] = boneWeight.weight0;
                    boneWeightsStruct.Weights[1] = boneWeight.weight1;
                    boneWeightsStruct.Weights[2] = boneWeight.weight2;
                    boneWeightsStruct.Weights[3] = boneWeight.weight3;

                    boneWeightsStruct.Indices[0] = boneWeight.boneIndex0;
                    boneWeightsStruct.Indices[1] = boneWeight.boneIndex1;
                    boneWeightsStruct.Indices[2] = boneWeight.boneIndex2;
                    boneWeightsStruct.Indices[3] = boneWeight.boneIndex3;

                    boneWeights[i] = boneWeightsStruct;
                }

                return boneWeights;
            }
            if (_meshComponent.boneWeights1 is {Length: > 0} compactBoneWeights)
            {
                IMesh.BoneWeightsStruct[] boneWeights = new IMesh.BoneWeightsStruct[compactBoneWeights.Length];
                for (int i = 0; i < compactBoneWeights.Length; i++)
                {
                    BoneWeight1 boneWeight1 = compactBoneWeights[i];
                    // Here the slot count follows the source, so entries can hold fewer than four
                    // weights and consumers must go by the array lengths.
                    boneWeights[i] = new IMesh.BoneWeightsStruct
                    {
                        Indices = boneWeight1.indices,
                        Weights = boneWeight1.weights,
                    };
                    // BoneWeight1[] only stores weights for weights > 0
                    // We keep it that way for performance-concerns, as converting it to the other format will triple the memory usage for NoIK skeletons.
                }

                return boneWeights;
            }
            return null;
        }
    }

    public LegacyMesh(MeshBaseComponent meshComponent)
    {
        ArgumentNullException.ThrowIfNull(meshComponent, nameof(meshComponent));
        _meshComponent = meshComponent;
    }

    /// <summary>
    /// When this returns false, the out value is Guid.Empty and does not name a bone.
    /// </summary>
    public bool TryGetRootBone(out Guid guid)
    {
        if (_meshComponent.rootBone is null)
        {
            guid = Guid.Empty;
            return false;
        }
        guid = _meshComponent.rootBone.entity.guid;
        return true;
    }

    /// <summary>
    /// Keeps the order of the component's bones array, with one Guid per bone.
    /// </summary>
    public Guid[] GetBones()
    {
        Guid[] res = new Guid[_meshComponent.bones.Length];
        for (int i = 0; i < _meshComponent.bones.Length; i++)
        {
            res[i] = _meshComponent.bones[i].entity.guid;
        }

        return res;
    }
}
