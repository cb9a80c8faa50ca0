/*
 * A mesh component that stores only alpha and a per-instance bind-pose snapshot, and reads all
 * other geometry and skinning data from an original mesh. Subclasses supply that original mesh
 * through GetOriginalMeshDelegate. OnDeserialize must run before any forwarding getter, because it
 * is what sets originalMesh. Every geometry setter only logs a warning and discards the value. The
 * bind-pose snapshot and blend shapes are copied from the original on first read, so one instance
 * can change them without altering the shared source. Bones are read from the inherited fields and
 * are never assigned here.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Components.Reference;
using Entities.Exceptions;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using EntityMathematics.Extensions;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using MessagePack;
using Serilog;
using Newtonsoft.Json;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
    public abstract class ReferenceMeshComponent : MeshBaseComponent, IDeserializerHandler
    {
        /// <summary>
        /// Serialized under its own key, so each instance keeps its own transparency while sharing
        /// geometry.
        /// </summary>
        [Key("_referenceMeshComponentAlpha")]
        private Alpha referenceMeshAlpha = new Alpha(1f);
        /// <summary>
        /// Not serialized. It is null until OnDeserialize assigns it, and every forwarding getter
        /// dereferences it.
        /// </summary>
        [IgnoreMember]
        private IMeshComponent originalMesh;
        /// <summary>
        /// Uses the same key as MeshComponent's snapshot. It stays null until first read, when the
        /// getter copies it from the original.
        /// </summary>
        [Key("BindPoseSnapshot")]
        private NodeMatrixPose _bindPoseSnapshot = null;
        
        [IgnoreMember]
        private readonly Serilog.ILogger _logger;
        [IgnoreMember]
        private Blendshape[] copiedBlendshape;
        
        /// <summary>
        /// Called on every OnDeserialize. Subclasses return a factory-held mesh component.
        /// </summary>
        protected abstract MeshComponent GetOriginalMeshDelegate();

        public ReferenceMeshComponent()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<ReferenceMeshComponent>();
        }
        
        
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
        /// Reads go straight to the original mesh, so instances share its arrays. Writes are logged
        /// and ignored.
        /// </summary>
        [IgnoreMember]
        public override Vector2[] uv
        {
            get => originalMesh.uv ;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent UV");
        }
        
        [IgnoreMember]
        public override Vector2[] uv2
        {
            get => originalMesh.uv2;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent UV2");
        }

        [IgnoreMember]
        public override Vector2[] uv3
        {
            get => originalMesh.uv3;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent UV3");
        }

        [IgnoreMember]
        public override Vector2[] uv4
        {
            get => originalMesh.uv4;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent UV4");
        }

        [IgnoreMember]
        public override Vector3[] normals
        {
            get => originalMesh.normals;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent normals");
        }

        [IgnoreMember]
        public override int[] triangles
        {
            get => originalMesh.triangles;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent triangles");
        }

        /// <summary>
        /// Recomputed by the original mesh on each read, from the original's triangles.
        /// </summary>
        [IgnoreMember]
        public override Dictionary<int, List<int>> mapControlPointToVertices => originalMesh.mapControlPointToVertices;

        [IgnoreMember]
        public override int[] materialIndices
        {
            get => originalMesh.materialIndices;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent materialIndices");
        }

        [IgnoreMember]
        public override int[] smoothingGroups
        {
            get => originalMesh.smoothingGroups;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent smoothingGroups");
        }

        [IgnoreMember]
        public override Vector3[] vertices
        {
            get => originalMesh.vertices;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent vertices");
        }

        [IgnoreMember]
        public override Color[] colors
        {
            get => originalMesh.colors;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent colors");
        }

        /// <summary>
        /// The only fully writable visual property, and the only setter here that raises its event.
        /// </summary>
        [IgnoreMember]
        public override Alpha alpha
        {
            get => referenceMeshAlpha;
            set
            {
                referenceMeshAlpha = value;
                onMeshAlphaChanged?.Invoke(this, referenceMeshAlpha);
            }
        }

        [IgnoreMember]
        public override Matrix4x4[] bindPoses
        {
            get => originalMesh.bindPoses;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent bindposes, why would you do that!");
        }

        /// <summary>
        /// On first read, when the original has a snapshot, the getter makes a copy through the
        /// NodeMatrixPose copy constructor. Later reads return the same copy, which callers may
        /// re-bind with SetNode. If the original has no snapshot, this stays null.
        /// </summary>
        [IgnoreMember]
        public override NodeMatrixPose BindPoseSnapshot
        {
            get
            {
                if (_bindPoseSnapshot == null && originalMesh.BindPoseSnapshot != null)
                {
                    _bindPoseSnapshot = new NodeMatrixPose(originalMesh.BindPoseSnapshot);
                }
                return _bindPoseSnapshot;
            }
            set => 
                _logger.Warning("Cannot Set ReferenceMeshComponent bindposes, why would you do that!");
        }

        [IgnoreMember]
        public override BoneWeight[] boneWeights
        {
            get => originalMesh.boneWeights;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent boneweights");
        }

        [IgnoreMember]
        public override BoneWeight1[] boneWeights1
        {
            get => originalMesh.boneWeights1;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent boneweights1");
        }

        /// <summary>
        /// Returns the inherited bone fields. These are never assigned through this class, because
        /// both setters only log.
        /// </summary>
        [IgnoreMember]
        public override TransformComponent[] bones
        {
            get => _bones;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent bones");
        }

        [IgnoreMember]
        public override TransformComponent rootBone
        {
            get => _rootBone;
            set => _logger.Warning("Cannot Set ReferenceMeshComponent rootbone");
        }

        /// <summary>
        /// Deep-copied from the original on the first read. The result is cached, and an original
        /// with no blend shapes gives an empty array.
        /// </summary>
        [IgnoreMember]
        [DynamicListAnimationTarget("blendshape", "name")]
        [ExposedPropertyList("Blendshapes")]
        public override Blendshape[] blendshapes
        {
            get
            {
                if (copiedBlendshape == null)
                {
                    CopyOriginalBlendshapes();
                }
                return copiedBlendshape;
            }
            set => _logger.Warning("Cannot Set ReferenceMeshComponent blendshapes");
        }
        /// <summary>
        /// Reading blendshapes here triggers the blend shape copy if it has not happened yet.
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
        public override string FriendlyName => "Reference Mesh";
        /// <summary>
        /// The default is null. Subclasses that re-bind by name override it to return the world
        /// holding the original's entities.
        /// </summary>
        protected virtual Persistence.IWorld.IWorldOfEntities GetOriginalMeshWorld()
        {
            return null;
        }
        /// <summary>
        /// originalMesh is set before the base step, so the forwarding getters work from this point
        /// on.
        /// </summary>
        public override void OnDeserialize()
        {
            MeshComponent provider = GetOriginalMeshDelegate();
            originalMesh = provider;
            base.OnDeserialize();
            // Recovery runs only when the original has bind poses and the stored bone count
            // differs from them. Example: 60 original bind poses and 58 stored bones triggers
            // recovery, while 60 and 60 skips it.
            if (provider.bindPoses != null && _bones.Length != provider.bindPoses.Length)
            {
                try
                {
                    RecoverTransformsFromOriginal(provider,GetOriginalMeshWorld());
                }
                catch (Exception e)
                {
                    // Any recovery failure is rethrown as IncompatibilityException, with the cause
                    // kept as the inner exception.
                    throw new IncompatibilityException("Failed to recover transforms - incompatible data",e);
                }
            }
           
        }

        /// <summary>
        /// Builds new Blendshape and BlendshapeChannel objects for every blend shape and channel of
        /// the original. Per-instance changes to these objects therefore do not reach the
        /// original's blend shapes.
        /// </summary>
        private void CopyOriginalBlendshapes()
        {
            copiedBlendshape = originalMesh.blendshapes != null
                ? new Blendshape[originalMesh.blendshapes.Length]
                : Array.Empty<Blendshape>();
            for (int b = 0; b < copiedBlendshape.Length; b++)
            {
                Blendshape parent = originalMesh.blendshapes[b];

                copiedBlendshape[b] = new Blendshape(parent.name, parent.numberOfChannels);

                for (int c = 0; c < parent.numberOfChannels; c++)
                {
                    BlendshapeChannel channel = parent.GetChannel(c);

                    // Each channel is rebuilt from the original's name, shapes and default deform
                    // value.
                    copiedBlendshape[b].PlaceChannel(new BlendshapeChannel(channel.name, channel.Shapes,
                        channel.defaultDeformValue));
                }
            }
        }
    }
}
