/*
 * Keeps a mesh's own geometry, UV sets, colours, alpha, skinning data and blend shapes in
 * MessagePack-keyed private fields and exposes them through overriding properties. Most setters
 * store the value and then raise the matching change event with it, so subscribers receive the
 * stored array itself. materialIndices, smoothingGroups, BindPoseSnapshot and blendshapes change
 * without any event. The bone setters also update the mapping references inherited from
 * MeshBaseComponent, and IsSkinnedMesh is worked out from which arrays are non-empty.
 * Deserialization runs the base step only when the component is attached to an entity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using MessagePack;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
    [MessagePackObject]
    public class MeshComponent : MeshBaseComponent
    {
        /// <summary>
        /// The serialized form is carried by these keyed fields. Each public property below is
        /// marked IgnoreMember, so the same data is not written a second time under the property.
        /// </summary>
        [Key("normals")]
        private Vector3[] _normals;
        [Key("uv")]
        private Vector2[] _uv;
        [Key("uv2")]
        private Vector2[] _uv2;
        [Key("uv3")]
        private Vector2[] _uv3;
        [Key("uv4")]
        private Vector2[] _uv4;
        [Key("triangles")]
        private int[] _triangles;
        /// <summary>
        /// Stored under the key triangleMappingInformation, which differs from the field name.
        /// Renaming the field keeps existing data readable, but changing the key string does not.
        /// </summary>
        [Key("triangleMappingInformation")]
        private int[] _triangleIndexToControlPoint;
        [Key("materialIndices")]
        private int[] _materialIndices;
        [Key("smoothingGroups")]
        private int[] _smoothingGroups;
        [Key("vertices")]
        private Vector3[] _vertices;
        [Key("colors")]
        private Color[] _colors;
        [Key("bindPoses")]
        private Matrix4x4[] _bindPoses;
        /// <summary>
        /// Starts null. It is read and replaced only through BindPoseSnapshot and has no change
        /// event.
        /// </summary>
        [Key("BindPoseSnapshot")]
        private NodeMatrixPose _bindPoseSnapshot = null;
        [Key("boneWeights")]
        private BoneWeight[] _boneWeights;
        [Key("boneWeights1")]
        private BoneWeight1[] _boneWeights1;
        [Key("blendshapes")]
        private Blendshape[] _blendShapes;
        public override event EventHandler<Vector3[]> onNormalsChanged; 
        public override event EventHandler<Vector2[]> onUvChanged;
        public override event EventHandler<Vector2[]> onUv2Changed; 
        public override event EventHandler<Vector2[]> onUv3Changed;  
        public override event EventHandler<Vector2[]> onUv4Changed;  
        public override event EventHandler<int[]> onTrianglesChanged;
        public override event EventHandler<Vector3[]> onVerticesChanged;
        public override event EventHandler<Color[]> onMeshColorsChanged;
        public override event EventHandler<Alpha> onMeshAlphaChanged;
        public override event EventHandler<Matrix4x4[]> onBindPosesChanged;
        public override event EventHandler<BoneWeight[]> onBoneWeightsChanged;
        public override event EventHandler<BoneWeight1[]> onBoneWeights1Changed;
        public override event EventHandler<TransformComponent[]> onBonesChanged;
        public override event EventHandler<TransformComponent> onRootBoneChanged;

        /// <summary>
        /// Defaults to alpha 1 until something assigns a different value.
        /// </summary>
        [Key("alpha")]
        private Alpha _alpha = new Alpha(1f);

        /// <summary>
        /// Assignment replaces the array reference without copying and then notifies. Editing
        /// elements of the returned array in place raises no event.
        /// </summary>
        [IgnoreMember]
        public override Vector2[] uv
        {
            get => _uv;
            set
            {
                _uv = value;
                onUvChanged?.Invoke(this, value);
            }
        }
        
        [IgnoreMember]
        public override Vector2[] uv2
        {
            get => _uv2;
            set
            {
                _uv2 = value;
                onUv2Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector2[] uv3
        {
            get => _uv3;
            set
            {
                _uv3 = value;
                onUv3Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector2[] uv4
        {
            get => _uv4;
            set
            {
                _uv4 = value;
                onUv4Changed?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Vector3[] normals
        {
            get => _normals;
            set
            {
                _normals = value;
                onNormalsChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override int[] triangles
        {
            get => _triangles;
            set
            {
                _triangles = value;
                onTrianglesChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Builds a new dictionary on every read. Each key is a vertex index that appears in
        /// triangles, and its list holds every position in the triangles array where that index
        /// occurs, in ascending order. Example: triangles {0,1,2,2,1,3} gives 0→[0], 1→[1,4],
        /// 2→[2,3], 3→[5]. Each call costs time linear in the length of triangles, and triangles
        /// must already be set.
        /// </summary>
        [IgnoreMember]
        public override Dictionary<int, List<int>> mapControlPointToVertices
        {
            get
            {
                Dictionary<int, List<int>> controlPoints = new Dictionary<int, List<int>>();
                int l = triangles.Length;
                for (int i = 0; i < l; i++)
                {
                    int vertex = triangles[i];
                    if (!controlPoints.ContainsKey(vertex))
                    {
                        controlPoints.Add(vertex, new List<int>
                        {
                            i
                        });
                    }
                    else
                    {
                        controlPoints[vertex].Add(i);
                        
                    }
                }

                return controlPoints;
            }
        }

        /// <summary>
        /// Plain storage with no change event, unlike the geometry arrays.
        /// </summary>
        [IgnoreMember]
        public override int[] materialIndices
        {
            get => _materialIndices;
            set => _materialIndices = value;
        }

        [IgnoreMember]
        public override int[] smoothingGroups
        {
            get => _smoothingGroups;
            set => _smoothingGroups = value;
        }

        [IgnoreMember]
        public override Vector3[] vertices
        {
            get => _vertices;
            set
            {
                _vertices = value;
                onVerticesChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Color[] colors
        {
            get => _colors;
            set
            {
                _colors = value;
                onMeshColorsChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override Alpha alpha
        {
            get => _alpha;
            set
            {
                _alpha = value;
                onMeshAlphaChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public override NodeMatrixPose BindPoseSnapshot
        {
            get => _bindPoseSnapshot;
            set => _bindPoseSnapshot = value;
        }

        [IgnoreMember]
        public override Matrix4x4[] bindPoses
        {
            get => _bindPoses;
            set
            {
                _bindPoses = value;
                onBindPosesChanged?.Invoke(this, value);
            }
        }
        
        [IgnoreMember]
        public override BoneWeight[] boneWeights
        {
            get => _boneWeights;
            set
            {
                _boneWeights = value;
                onBoneWeightsChanged?.Invoke(this, value);
            }
        }
        
        [IgnoreMember]
        public override BoneWeight1[] boneWeights1
        {
            get => _boneWeights1;
            set
            {
                _boneWeights1 = value;
                onBoneWeights1Changed?.Invoke(this, value);
            }
        }


        /// <summary>
        /// Besides storing the array, passes it to the inherited bone mapping reference before
        /// notifying, so listeners run after the mapping has been updated.
        /// </summary>
        [IgnoreMember]
        public override TransformComponent[] bones
        {
            get => _bones;
            set
            {
                _bones = value;
                _bonesMappingReference.AddComponent(value);
                onBonesChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Clears the mapping reference first so it tracks only the new root. A null root leaves
        /// the mapping empty, but the event still fires with null.
        /// </summary>
        [IgnoreMember]
        public override TransformComponent rootBone
        {
            get => _rootBone;
            set
            {
                _rootBone = value;
                _rootBoneMappingReference.Clear();
                if (value != null)
                {
                    _rootBoneMappingReference.AddComponent(value);
                }
                
                onRootBoneChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Exposed to animation by blend shape name. The setter stores the array and raises no
        /// event.
        /// </summary>
        [IgnoreMember]
        [DynamicListAnimationTarget("blendshape", "name")]
        [ExposedPropertyList("Blendshapes")]
        public override Blendshape[] blendshapes
        {
            get => _blendShapes;
            set
            {
                _blendShapes = value;
            }
        }

        /// <summary>
        /// True when any blend shape exists, or when bind poses, bones and at least one of the two
        /// bone weight formats are all non-empty. Example: no blend shapes, 30 bind poses, empty
        /// boneWeights, 500 boneWeights1 and 30 bones gives true. The same data with zero bones
        /// gives false.
        /// </summary>
        [IgnoreMember]
        public override bool IsSkinnedMesh =>
                blendshapes is { Length: > 0 } ||
                (bindPoses is { Length: > 0 } &&
                (boneWeights is { Length: > 0 } ||
                boneWeights1 is { Length: > 0 }) &&
                bones is { Length: > 0 });
        [IgnoreMember]
        public override TransformComponent entityTransform => entity?.transform;
        [IgnoreMember]
        public override string FriendlyName => "Mesh";
        /// <summary>
        /// Without an owning entity, the base deserialization step is skipped entirely.
        /// </summary>
        public override void OnDeserialize()
        {
            if (entity == null) return;
            base.OnDeserialize();

        }
    }
}
