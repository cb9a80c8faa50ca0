using Entities.Components;
using Jalvorix.MotionEngine.StudioModel;
using System.Numerics;

namespace Jalvorix.MotionEngine.StudioFileReader.Model
{
    /// <summary>
    /// Mesh for one part of a Newton head that reuses the body mesh's bind poses for the bones the
    /// two meshes share. The base class is built from the head mesh. Only BindPoses is overridden:
    /// every returned pose also has its translation removed.
    /// </summary>
    internal class NewtonHeadMesh : LegacyMesh
    {
        private readonly MeshBaseComponent _headMeshComponent;
        private readonly MeshBaseComponent _bodyMeshComponent;

        public NewtonHeadMesh(MeshBaseComponent headMeshComponent, MeshBaseComponent bodyMeshComponent) : base(headMeshComponent)
        {
            _headMeshComponent = headMeshComponent;
            _bodyMeshComponent = bodyMeshComponent;
        }

        /// <summary>
        /// One pose is returned for each head bind pose. Where the same bone appears in the body
        /// mesh, the head pose is replaced by the body's pose for that bone. Bones that are not
        /// found in the body keep the head's own pose.
        /// </summary>
        public override Matrix4x4[] BindPoses
        {
            get
            {
                // A head mesh without bind poses yields null instead of an empty array.
                if (_headMeshComponent.bindPoses == null)
                {
                    return null;
                }

                var result = new Matrix4x4[_headMeshComponent.bindPoses.Length];
                for (int i = 0; i < _headMeshComponent.bindPoses.Length; i++)
                {
                    
                    Matrix4x4 bindPose = _headMeshComponent.bindPoses[i];
                    // bones is indexed in parallel with bindPoses, so entry i names the bone of
                    // pose i.
                    var bindPoseBone = _headMeshComponent.bones[i];
                    
                    // This is a linear search in which the first body bone equal to the head bone
                    // wins.
                    for (int j = 0; j < _bodyMeshComponent.bones.Length; j++)
                    {
                        if (_bodyMeshComponent.bones[j] == bindPoseBone)
                        {
                            bindPose = _bodyMeshComponent.bindPoses[j];
                            break;
                        }
                    }

                    //HACK: Newton does not have any translation on head group
                    bindPose.M41 = 0f;
                    bindPose.M42 = 0f;
                    bindPose.M43 = 0f;
                    // System.Numerics keeps translation in M41 to M43. For example, a pose
                    // translated by (0, 1.6, 0) comes out with (0, 0, 0), while its rotation and
                    // scale are unchanged.
                    bindPose.M44 = 1f;

                    result[i] = bindPose;
                }

                return result;
            }
        }
    }
}
