/*
 * Abstract base for mesh components: derived classes supply the mesh arrays, blend shapes and
 * change events, while this base keeps the bone links. Bones and the root bone persist as mapping
 * references. OnDeserialize resolves them against the entity's world, and CopyReferencesFrom
 * duplicates them from another component, caching the resolved transforms in _bones and _rootBone.
 * ResetToBindPose uses bones, bindPoses and the mesh transform to return every bone to its bind
 * pose in local space. CalculateDeformedVerticesOnCPU blends the first blend shape's channels onto
 * the vertices in parallel, and VerticesWithMaterials gathers the vertices of triangles that use
 * given materials.
 */
using Entities.Enumerators;
using MessagePack;
using System.Numerics;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Components.Reference;
using EntityTypes.Bones;
using Entities.Abstractions.Helper;
using EntityTypes.BlendShapes;
using System;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using EntityTypes.Color;

namespace Entities.Components
{
    [MessagePackObject(false)]
    public abstract class MeshBaseComponent : ViewObjectBaseComponent, IMeshComponent, IDeserializerHandler
    {
        /// <summary>
        /// Serialized bone links; the resolved items are cast to TransformComponent and cached in
        /// _bones in the same order.
        /// </summary>
        [Key("_bonesMappingReference")]
        protected MappingReference _bonesMappingReference
        {
            get;
            set;
		} = new MappingReference();

        /// <summary>
        /// Serialized root bone link, expected to hold zero or one item; more than one makes the
        /// Single call in OnDeserialize or CopyReferencesFrom throw.
        /// </summary>
        [Key("_rootBoneMappingReference")]
        protected MappingReference _rootBoneMappingReference
        {
            get;
            set;
        } = new MappingReference();

        /// <summary>
        /// Cached buffers for CalculateDeformedVerticesOnCPU. The deformed vertex buffer is
        /// reallocated only when the vertex count changes; offsets are rebuilt on each call.
        /// </summary>
        [IgnoreMember]
        private Vector3[] _deformedVertices;

        /// <summary>
        /// Indexed first by involved-vertex position, then by channel; each entry holds that
        /// channel's last-shape offset for the vertex, or zero.
        /// </summary>
        [IgnoreMember]
        private Vector3[][] _shapeVertexOffsets;

        /// <summary>
        /// Resolved cache of _bonesMappingReference, not serialized; it is refreshed only by
        /// OnDeserialize and CopyReferencesFrom.
        /// </summary>
        [IgnoreMember]
        protected TransformComponent[] _bones { get; set; }

        [IgnoreMember]
        protected TransformComponent _rootBone { get; set; }
        
        /// <summary>
        /// Abstract change notifications carrying the new array or value; derived classes decide
        /// when they are raised.
        /// </summary>
        public abstract event EventHandler<Vector3[]> onNormalsChanged;
        
        public abstract event EventHandler<System.Numerics.Vector2[]> onUvChanged;
        
        public abstract event EventHandler<System.Numerics.Vector2[]> onUv2Changed;

        public abstract event EventHandler<System.Numerics.Vector2[]> onUv3Changed;

        public abstract event EventHandler<System.Numerics.Vector2[]> onUv4Changed;

        public abstract event EventHandler<int[]> onTrianglesChanged;

        public abstract event EventHandler<Vector3[]> onVerticesChanged;

        public abstract event EventHandler<Color[]> onMeshColorsChanged;

        public abstract event EventHandler<Alpha> onMeshAlphaChanged;
            
        public abstract event EventHandler<Matrix4x4[]> onBindPosesChanged;
        
        public abstract event EventHandler<BoneWeight[]> onBoneWeightsChanged;

        public abstract event EventHandler<BoneWeight1[]> onBoneWeights1Changed;

        public abstract event EventHandler<TransformComponent[]> onBonesChanged;
        
        public abstract event EventHandler<TransformComponent> onRootBoneChanged;

        /// <summary>
        /// Creates fresh mapping references and copies the source's entries into them, so this
        /// component no longer holds the source's MappingReference objects; the cached transforms
        /// are then rebuilt from the copies. If the root reference is empty, _rootBone keeps
        /// whatever it held before.
        /// </summary>
        internal void CopyReferencesFrom(MeshBaseComponent meshBaseComponent)
        {
            _bonesMappingReference = new MappingReference();
            _bonesMappingReference.CopyFrom(meshBaseComponent._bonesMappingReference);
            _bones = _bonesMappingReference.Select(x => (TransformComponent) x).ToArray();
            _rootBoneMappingReference = new MappingReference();
            _rootBoneMappingReference.CopyFrom(meshBaseComponent._rootBoneMappingReference);
            if (_rootBoneMappingReference.Select(x => (TransformComponent)x).Any())
            {
                _rootBone = _rootBoneMappingReference.Select(x => (TransformComponent)x).Single();
            }
        }

        public virtual void OnDeserialize()
        {
            // Both references are resolved against the entity's world before they are read, so
            // entity must be set when this runs.
            _bonesMappingReference.OnDeserialize(entity.world);
            _rootBoneMappingReference.OnDeserialize(entity.world);

            _bones = _bonesMappingReference.Select(x => (TransformComponent) x).ToArray();
            if (_rootBoneMappingReference.Select(x => (TransformComponent)x).Any())
            {
                _rootBone = _rootBoneMappingReference.Select(x => (TransformComponent)x).Single();
            }

            // The bind-pose snapshot is optional and is skipped when null.
            BindPoseSnapshot?.Deserialize(entity.world);
        }
        

        [System.Obsolete("This concept should be replaced. See https://issues.example/browse/RS2-5394 for more details.")]
        public void RecoverTransformsFromOriginal(MeshBaseComponent meshBaseComponent, IWorld.IWorldOfEntities otherWorld)
        {
            // Without another world there is nothing to recover from, so the references stay as
            // they are.
            if (otherWorld == null)
            {
                return;
            }
            _bonesMappingReference.RecoverTransformsFromOriginal(entity, otherWorld, meshBaseComponent._bonesMappingReference);
            _rootBoneMappingReference.RecoverTransformsFromOriginal(entity, otherWorld, meshBaseComponent._rootBoneMappingReference);
        }

        [IgnoreMember]
        public abstract bool IsSkinnedMesh { get; }

        [IgnoreMember]
        public abstract TransformComponent entityTransform { get; }

        [IgnoreMember]
        public abstract int[] triangles { get; set; }

        [IgnoreMember]
        public abstract int[] materialIndices { get; set; }

        [IgnoreMember]
        public abstract int[] smoothingGroups { get; set; }

        [IgnoreMember]
        public abstract Vector2[] uv { get; set; }

        [IgnoreMember]
        public abstract Vector2[] uv2 { get; set; }

        [IgnoreMember]
        public abstract Vector2[] uv3 { get; set; }

        [IgnoreMember]
        public abstract Vector2[] uv4 { get; set; }

        [IgnoreMember]
        public abstract Vector3[] normals { get; set; }

        [IgnoreMember]
        public abstract Vector3[] vertices { get; set; }

        [IgnoreMember]
        public abstract Color[] colors { get; set; }

        [IgnoreMember]
        public abstract Alpha alpha { get; set; }

        [IgnoreMember]
        public abstract Matrix4x4[] bindPoses { get; set; }

        [IgnoreMember]
        public abstract NodeMatrixPose BindPoseSnapshot { get; set; }

        [IgnoreMember]
        public abstract BoneWeight[] boneWeights { get; set; }

        [IgnoreMember]
        public abstract BoneWeight1[] boneWeights1 { get; set; }

        [IgnoreMember]
        public abstract TransformComponent[] bones { get; set; }

        [IgnoreMember]
        public abstract TransformComponent rootBone { get; set; }

        [IgnoreMember]
        public abstract Blendshape[] blendshapes { get; set; }

        [IgnoreMember]
        public abstract Dictionary<int, List<int>> mapControlPointToVertices { get; }

        /// <summary>
        /// A null blendshapes array throws in the foreach; an empty array does nothing.
        /// </summary>
        public void ResetBlendshapeWeights()
        {
            foreach (Blendshape blendshape in blendshapes)
            {
                blendshape.ResetChannelsWeights();
            }
        }
        
        /// <summary>
        /// Recomputes each bone's local position and rotation from bindPoses, which must line up
        /// index for index with bones. The mesh transform is inverted once and folded into every
        /// bind pose. The inverse of that product is treated as the bone's pose, and the product
        /// itself is kept as the inverse a child needs to become local to it. Bones whose parent is
        /// outside the list use that parent's worldToLocalMatrix instead. Scale from the
        /// decomposition is discarded.
        /// </summary>
        public void ResetToBindPose()
        {
            var logger = Logger.GetLogger();
            var parentLookUp = new Dictionary<TransformComponent, TransformComponent>();

            // Records the outside parent of every bone whose parent is not itself in bones; Add
            // throws if the same such bone appears twice.
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones.Contains(bones[i].parent))
                {
                    parentLookUp.Add(bones[i], bones[i].parent);
                }
            }

            // rootBone.parent is read even when entity is set, so both must be non-null; the
            // entity's transform then replaces this matrix.
            var meshTransform = rootBone.parent.localToWorldMatrix;

            if (entity != null)
            {
                meshTransform = entity.transform.localToWorldMatrix;
            }

            if (!Matrix4x4.Invert(meshTransform, out var worldToMeshMatrix))
            {
                // Returns before any bone is changed, leaving the skeleton as it was.
                logger.Error("Cannot invert mesh transform matrix, aborting skinning mesh export.");
                return;
            }

            Matrix4x4.Decompose(Matrix4x4.Transpose(worldToMeshMatrix), out Vector3 worldToMeshMatrix_scale, out Quaternion worldToMeshMatrix_rotation, out Vector3 worldToMeshMatrix_position);
            Matrix4x4.Decompose(Matrix4x4.Transpose(meshTransform), out Vector3 meshTransform_scale, out Quaternion meshTransform_rotation, out Vector3 meshTransform_position);

            var worldSpaceBoneMatrixMap = new Dictionary<TransformComponent, Matrix4x4>();
            var localSpaceBoneMatrixMap = new Dictionary<TransformComponent, Matrix4x4>();

            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];

                Matrix4x4 boneMatrix = bindPoses[i] * worldToMeshMatrix;

                if (!Matrix4x4.Invert(boneMatrix, out var inverseBoneMatrix)) //Get local transform
                {
                    throw new Exception("Cannot invert local bone matrix");
                }

                worldSpaceBoneMatrixMap[bone] = inverseBoneMatrix;
                localSpaceBoneMatrixMap[bone] = boneMatrix;
            }

            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];

                // Converts the bone's pose into its parent's space: a parent in the list
                // contributes its stored non-inverted matrix, otherwise the parent's
                // worldToLocalMatrix from parentLookUp is used.
                Matrix4x4 matrix = worldSpaceBoneMatrixMap[bone];

                if (bones.Contains(bone.parent))
                {
                    matrix = localSpaceBoneMatrixMap[bones.First(x => x == bone.parent)] * matrix;
                }
                else
                {
                    matrix = parentLookUp[bone].worldToLocalMatrix * matrix;
                }

                // Transposed before decomposing; a matrix that cannot be decomposed throws, and
                // bones handled earlier in the loop have already been moved.
                if (!Matrix4x4.Decompose(Matrix4x4.Transpose(matrix), out Vector3 scale, out Quaternion rotation, out Vector3 position))
                {
                    throw new Exception("Cannot decompose local bone matrix");
                }

                bone.SetLocalPosition(position);
                bone.SetLocalRotation(rotation);
            }
        }
        
        /// <summary>
        /// involvedIndices limits deformation to those vertex indices and must be sorted ascending,
        /// since membership is tested with Array.BinarySearch; null or empty means every vertex.
        /// Only the first blend shape is used, so blendshapes must hold at least one. The returned
        /// array is the cached buffer, which the next call overwrites.
        /// </summary>
        public Vector3[] CalculateDeformedVerticesOnCPU(int[] involvedIndices)
        {
            bool useInvolveIndices = involvedIndices != null && involvedIndices.Length > 0;

            Blendshape blendshape = blendshapes[0];

            int vertexCount = vertices.Length;
            int involvedVertexCount = useInvolveIndices ? involvedIndices.Length : vertexCount;

            int channelCount = blendshape.numberOfChannels;

            // Offsets are rebuilt on every call, since the involved indices or blend shape data
            // may change while all counts stay the same.
            PrepareVertexShapeOffsetCache(vertexCount, involvedVertexCount, involvedIndices, channelCount, blendshape);

            Array.Copy(vertices, _deformedVertices, vertices.Length);

            // Example: a channel value of 50 gives a weight of 0.5, so an offset of (0, 2, 0)
            // moves its vertex by (0, 1, 0).
            float[] weights = new float[channelCount];
            for (int channelIndex = 0; channelIndex < channelCount; ++channelIndex)
            {
                weights[channelIndex] = blendshape.GetChannelDeformValue(channelIndex) * 0.01f; //Because channel values are percentages [0..100]
            }

            // Each iteration reads shared arrays and writes only _deformedVertices[i], so the
            // parallel loop needs no locking. A negative BinarySearch result marks a vertex
            // outside the involved set, and that vertex keeps its base position.
            Parallel.For(0, vertexCount, (i) => 
            {
                int involvedIndex = useInvolveIndices ? Array.BinarySearch(involvedIndices, i) : i;

                if (involvedIndex >= 0)
                {
                    Vector3[] vertexOffsets = _shapeVertexOffsets[involvedIndex];
                    Vector3 offsetSum = Vector3.Zero;
                    
                    for(int channelIndex = 0 ; channelIndex < channelCount; ++channelIndex)
                    {
                        offsetSum += weights[channelIndex]*vertexOffsets[channelIndex];
                    }

                    _deformedVertices[i] += offsetSum;
                }
            });

            return _deformedVertices;
        }

        /// <summary>
        /// True only when both caches exist and match the given vertex, involved-vertex and channel
        /// counts; the channel check looks at the first offset row only.
        /// </summary>
        private bool IsVertexShapeOffsetCacheReady(int vertexCount, int involvedVertexCount, int channelCount)
        {
            return _deformedVertices != null && _shapeVertexOffsets != null && _deformedVertices.Length == vertexCount && _shapeVertexOffsets.Length == involvedVertexCount && _shapeVertexOffsets[0].Length == channelCount;
        }

        /// <summary>
        /// The deformed buffer is kept when its length already equals vertexCount; the offset table
        /// is always reallocated with one zeroed row per involved vertex.
        /// </summary>
        private void PrepareVertexShapeOffsetCache(int vertexCount, int involvedVertexCount, int[] involvedIndices, int channelCount, Blendshape blendshape)
        {
            if (_deformedVertices == null || _deformedVertices.Length != vertexCount)
            {
                _deformedVertices = new Vector3[vertexCount];
            }
            _shapeVertexOffsets = new Vector3[involvedVertexCount][];
            for (int i = 0; i < involvedVertexCount; ++i)
            {
                _shapeVertexOffsets[i] = new Vector3[channelCount];
                Array.Clear(_shapeVertexOffsets[i], 0, channelCount);
            }

            for (int channelIndex = 0; channelIndex < channelCount; ++channelIndex)
            {
                // Only each channel's last shape contributes; a channel without one leaves its
                // offsets at zero.
                BlendshapeShape lastShape = blendshape.GetChannel(channelIndex).GetLastShape();

                if (lastShape != null)
                {
                    for (int diffIndex = 0; diffIndex < lastShape.numberOfDiffPoints; ++diffIndex)
                    {
                        int vertexIndex = lastShape.GetDiffIndexToVertexIndex(diffIndex);

                        // Maps the vertex to its row in the offset table: its position in
                        // involvedIndices, or the vertex index itself when every vertex is
                        // involved. Diff points for vertices outside the involved list get a
                        // negative result and are skipped.
                        int involvedArrayIndex = involvedIndices != null && involvedIndices.Length > 0 ? Array.BinarySearch(involvedIndices, vertexIndex) : vertexIndex;
                        if (involvedArrayIndex >= 0)
                        {
                            _shapeVertexOffsets[involvedArrayIndex][channelIndex] = lastShape.vertices[diffIndex];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the distinct vertex indices of every triangle whose material index appears in
        /// indicies. materialIndices holds one entry per triangle, and triangles holds three vertex
        /// indices per triangle. Example: if triangle 2 matches, triangles[6], [7] and [8] are
        /// added. The result follows HashSet order and is not sorted.
        /// </summary>
        internal int[] VerticesWithMaterials(int[] indicies)
        {
            HashSet<int> verticesWithMaterials = new HashSet<int>();
            int[] materialIndicies = materialIndices;
            int[] triangles = this.triangles;

            for (int t = 0; t < materialIndicies.Length; t++)
            {
                for (int ii = 0; ii < indicies.Length; ii++)
                {
                    if (materialIndicies[t] == indicies[ii])
                    {
                        int tIndexFixed = t * 3;
                        for (int k = 0; k < 3; k++)
                        {
                            int index = triangles[tIndexFixed + k];
                            verticesWithMaterials.Add(index);
                        }
                        // One matching material is enough for a triangle, so the scan of indicies
                        // stops here.
                        break;
                    }
                }
            }

            return verticesWithMaterials.ToArray();
        }
    }
}
