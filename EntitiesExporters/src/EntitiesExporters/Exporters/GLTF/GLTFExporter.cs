/*
 * Converts an entity hierarchy and its sampled animation into a glTF model built with SharpGLTF,
 * and saves it as GLB or text glTF. CreateNodes adds one scene node per entity, mapped by guid in
 * _mapEntityToNode, and then builds skinned meshes whose joints are looked up in that map.
 * AnimationBegin allocates a keyframe track in _transforms for each non-mesh entity, AddFrame
 * writes each entity's current transform into those tracks, and AnimationEnd turns them into
 * channels on the mapped nodes, so CreateNodes must run first. Every position, vertex and rotation
 * is mirrored across the YZ plane on the way out.
 */
using Entities;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Exporters;
using EntityTypes.Animation;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntityMathematics.Extensions;

namespace EntitiesExporters.Exporters.GLTF
{
  /// <summary>
  /// GLTF 2.0 exporter of <see cref="Entities.Entity"/>.
  /// </summary>
  public class GLTFExporter : ExporterBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="GLTFExporter"/> class.
    /// </summary>
    /// <param name="logger">The logger to log message</param>
    /// <param name="isBinary">If the export using binary format</param>
    public GLTFExporter(Serilog.ILogger logger, bool isBinary) : base(logger)
    {
      _isBinary = isBinary;

      // One model and one scene exist per exporter instance, so nodes from every CreateNodes call
      // accumulate in the same scene.
      _model = ModelRoot.CreateModel();
      _scene = _model.UseScene("Default");
    }

    /// <summary>
    /// Initialize the export.
    /// </summary>
    /// <param name="world">World to export.</param>
    protected override void InitializeExport(Entities.Persistence.World world)
    {
      base.InitializeExport(world);
      _usePreRotations = ExportOptionsHelper.UsePreRotations(ExportTask.Options);
    }

    /// <summary>
    /// Method to create mesh nodes  hierarchy.
    /// </summary>
    /// <param name="rootEntity">The rootEntity.</param>
    /// <param name="namespaceName">The namespace name.</param>
    protected override void CreateNodes(Entity rootEntity, string namespaceName)
    {
      var humanoid = rootEntity.GetComponent<HumanoidComponent>();

      // The root node keeps the default identity transform; only descendants get their local
      // transforms written.
      var node = _scene.CreateNode(rootEntity.name);
      // Clearing drops the guid mappings of a previous root, but its nodes stay in the scene.
      _mapEntityToNode.Clear();
      _mapEntityToNode.Add(rootEntity.guid, node);

      // Node hierarchy (not baking mesh yet)
      for (var i = 0; i < rootEntity.childCount; ++i)
      {
        CreateNode(rootEntity.children[i], node, humanoid, namespaceName);
      }

      // Create Meshes
      if (ExportTask.Options.ExportMesh)
      {
        // Meshes are built in a second pass because a mesh's bones can sit anywhere in the tree,
        // and CreateMesh needs every bone's node already mapped. The root itself never gets a
        // mesh.
        for (var i = 0; i < rootEntity.childCount; ++i)
        {
          CreateNodeMeshes(rootEntity.children[i], namespaceName);
        }
      }
    }

    private void CreateNode(Entity entity, Node parentNode, HumanoidComponent humanoid, string namespaceName)
    {
      var node = parentNode.CreateNode(entity.name);

      var meshComponent = entity.GetComponentWithInterface<MeshBaseComponent>();
      // Nodes of mesh entities keep the default transform; only non-mesh entities copy their local
      // transform.
      if (meshComponent == null)
      {
        // Mirrors across the YZ plane: the position's X flips, and the quaternion's Y and Z flip,
        // which is the same mirror applied to a rotation. For example, (2, 1, 0) becomes (-2, 1,
        // 0), and (x, y, z, w) becomes (x, -y, -z, w).
        var position = entity.transform.localPosition;
        position.X = -position.X;
        var rotation = entity.transform.localRotation;
        rotation.Y = -rotation.Y;
        rotation.Z = -rotation.Z;
        node.LocalTransform = new AffineTransform(entity.transform.localScale, rotation, position);
      }

      // Dictionary.Add throws if two entities share a guid.
      _mapEntityToNode.Add(entity.guid, node);

      for (var i = 0; i < entity.childCount; ++i)
      {
        CreateNode(entity.children[i], node, humanoid, namespaceName);
      }
    }

    private void CreateNodeMeshes(Entity entity, string namespaceName)
    {
      var node = _mapEntityToNode[entity.guid];
      var meshComponent = entity.GetComponentWithInterface<MeshBaseComponent>();
      // A missing or invisible mesh is skipped, but the recursion still visits its children.
      if (meshComponent?.Visible ?? false)
      {
        CreateMesh(entity, node);
      }

      for (var i = 0; i < entity.childCount; ++i)
      {
        CreateNodeMeshes(entity.children[i], namespaceName);
      }
    }

    private void CreateMesh(Entity entity, Node node)
    {
      var meshComponent = entity.GetComponentWithInterface<MeshBaseComponent>();
      var mesh = new MeshBuilder<VertexPosition, VertexColor1, VertexJoints4>(meshComponent.Name);

      mesh.VertexPreprocessor.SetValidationPreprocessors();

      // A primitive with three vertices per element is a triangle list.
      var primitive = mesh.UsePrimitive(new MaterialBuilder("Default"), 3);

      var verticesBuilders = new VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>[meshComponent.vertices.Length];
      for (var i = 0; i < meshComponent.vertices.Length; ++i)
      {
        // Applies the same X mirror as node positions: (1, 2, 3) becomes (-1, 2, 3).
        var vertex = meshComponent.vertices[i] * new Vector3(-1, 1, 1);
        var position = (VertexPosition)vertex;
        var color = (VertexColor1)Vector4.One;
        // Only the first index and weight pair of boneWeights1 is used, so each vertex is bound to
        // a single joint.
        var skinning = new VertexJoints4((meshComponent.boneWeights1[i].indices[0], meshComponent.boneWeights1[i].weights[0]));

        verticesBuilders[i] = new VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>(position, color, skinning);
      }
      // The triangle index count must be a multiple of three, or i + 2 reads past the array.
      for (var i = 0; i < meshComponent.triangles.Length; i += 3)
      {
        // Emitting the corners in 0, 2, 1 order reverses the winding, which restores the facing
        // that the X mirror reversed.
        primitive.AddTriangle(verticesBuilders[meshComponent.triangles[i]], verticesBuilders[meshComponent.triangles[i + 2]], verticesBuilders[meshComponent.triangles[i + 1]]);
      }

      var skin = node.LogicalParent.CreateSkin();
      var joints = new (Node, Matrix4x4)[meshComponent.bones.Length];
      for (var i = 0; i < meshComponent.bones.Length; ++i)
      {
        // Every bone must have a node from CreateNodes, or the lookup throws KeyNotFoundException.
        joints[i].Item1 = _mapEntityToNode[meshComponent.bones[i].entity.guid];

        // After the transpose the matrix is read in System.Numerics layout, with translation in
        // M41–M43.
        var bindPose = Matrix4x4.Transpose(meshComponent.bindPoses[i]);
        // When decomposition succeeds, the bind pose gets the same mirror as node transforms and
        // is rebuilt. When it fails (for example, with zero scale), the transposed matrix is kept
        // unmirrored.
        if (Matrix4x4.Decompose(bindPose, out var scale, out var rotation, out var position))
        {
          position.X = -position.X;
          rotation.Y = -rotation.Y;
          rotation.Z = -rotation.Z;
          bindPose = ComposeSRT(position, rotation, scale);
        }

        // Clears the projective column and sets M44 to one, so the joint matrix stays affine even
        // after rounding in the recomposition.
        bindPose.M14 = 0;
        bindPose.M24 = 0;
        bindPose.M34 = 0;
        bindPose.M44 = 1;
        joints[i].Item2 = bindPose;
      }

      // Only the first blendshape set and the first shape of each channel are exported, and
      // channel index c becomes the morph target index.
      if(meshComponent.blendshapes != null && meshComponent.blendshapes.Length > 0 && meshComponent.blendshapes[0].numberOfChannels > 0)
      {
        for(var c = 0; c < meshComponent.blendshapes[0].numberOfChannels; ++c)
        {
          var channel = meshComponent.blendshapes[0].GetChannel(c);
          if (channel.numberOfShapes > 0)
          {
            var morpher = mesh.UseMorphTarget(c);

            for (var i = 0; i < channel.Shapes[0].numberOfDiffPoints; ++i)
            {
              var diffIndex = channel.Shapes[0].GetDiffIndexToVertexIndex(i);
              // Sets the delta for the vertex that this diff point refers to. The vertex is found by
              // its position, so key and delta are mirrored like the mesh vertices above.
              morpher.SetVertexDelta(meshComponent.vertices[diffIndex] * new Vector3(-1, 1, 1), channel.Shapes[0].vertices[i] * new Vector3(-1, 1, 1));
            }
          }
        }
      }

      // Joints are bound in bones order, so joint index i matches the bone index written into the
      // vertex skinning.
      skin.BindJoints(joints);

      node.Mesh = _model.CreateMeshes(mesh).First();
      node.Skin = skin;
    }

    /// <summary>
    /// Under System.Numerics' row-vector convention, this product applies scale first, then
    /// rotation, then translation, which undoes Decompose.
    /// </summary>
    private static Matrix4x4 ComposeSRT(Vector3 position, Quaternion rotation, Vector3 scale)
    {
      var matTranslation = Matrix4x4.CreateTranslation(position);
      var matRotation = Matrix4x4.CreateFromQuaternion(rotation);

      return Matrix4x4.CreateScale(scale) * matRotation * matTranslation;
    }


    /// <summary>
    /// Writes one key per tracked entity. The time is scaled by 0.001, so a time of 1500 becomes a
    /// key at 1.5.
    /// </summary>
    protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
    {
      // On frame 0 with a reference pose enabled, the skeleton is first forced into ReferencePose,
      // so that key holds the reference pose rather than the animated one.
      if (frameIndex == 0 && ExportTask.Options.ExportReferencePose)
      {
        var humanoid = rootEntity.GetComponent<HumanoidComponent>();
        if (humanoid != null)
        {
          PutSkeletonInATargetPose(humanoid, ExportTask.Options.ReferencePose);
        }
      }

      // Only entities allocated in AnimationBegin get keys; mesh entities and everything below
      // them are absent.
      foreach (var entry in _transforms)
      {
        if (entry.Value.Translation != null)
        {
          entry.Value.Translation[(float)(time * 0.001)] = entry.Key.transform.localPosition * new System.Numerics.Vector3(-1f, 1f, 1f);
        }

        var rotation = entry.Key.transform.localRotation;
        // Rest rotations are captured only under a humanoid (AnimationBegin); other entities keep
        // their local rotation.
        if (_usePreRotations && _modelRestRotations.ContainsKey(entry.Key.guid))
        {
          var childEntity = entry.Key;
          // A child of the root is handled as parentless, as the root has no keys and no rest
          // rotation, so only its own rest correction applies.
          var parentEntity = entry.Key.parent != rootEntity ? entry.Key.parent : null;
          if (parentEntity != null)
          {
            var parentInvRotation = parentEntity.transform.modelRotation.Invert();
            // Expresses the rotation relative to the rest pose: the parent's rest rotation, times
            // the current parent-to-child rotation, times the child's inverse rest rotation. When
            // both model rotations equal their rest values, the terms cancel pairwise to identity.
            rotation = _modelRestRotations[parentEntity.guid].Item1 *
              parentInvRotation *
              childEntity.transform.modelRotation *
              _modelRestRotations[childEntity.guid].Item2;
          }
          else
          {
            // Without a tracked parent, this is still identity when the child is at rest.
            rotation = childEntity.transform.modelRotation * _modelRestRotations[childEntity.guid].Item2;
          }
        }

        if (entry.Value.Rotation != null)
        {
          // The mirror is applied only to the value that is stored; rotations are computed for
          // every entry, even without a rotation track.
          rotation.Y = -rotation.Y;
          rotation.Z = -rotation.Z;
          entry.Value.Rotation[(float)(time * 0.001)] = rotation;
        }

      }
    }

    protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
    {
      // Each call adds a new animation to the model and discards the tracks from any earlier call.
      _animation = _model.CreateAnimation("Take 001");
      _transforms.Clear();

      var humanoid = rootEntity.GetComponent<HumanoidComponent>();
      for (var i = 0; i < rootEntity.childCount; ++i)
      {
        // Only the hips track is built with the flag set; without a humanoid the argument is null,
        // so no track gets it.
        AllocateKeyframesRecursive(rootEntity.children[i], humanoid?.GetBoneEntity(HumanBodyBone.Hips), numberOfKeys);
      }

      if (humanoid != null)
      {
        if (_usePreRotations)
        {
          // Rest rotations are captured with the skeleton in RestPose. Item1 is each entity's
          // model rotation and Item2 its inverse, both read by AddFrame.
          PutSkeletonInATargetPose(humanoid, ExportTask.Options.RestPose);

          foreach (var entity in _transforms.Keys)
          {
            _modelRestRotations.Add(entity.guid, (entity.transform.modelRotation, entity.transform.modelRotation.Invert()));
          }
        }

        if (ExportTask.Options.ExportReferencePose)
        {
          // The animator's own local rotation is zeroed while the reference pose is sampled at
          // time 0, so that frame's model rotations exclude the actor's orientation. The rotation
          // is then restored for later frames.
          var animatorLocalRotation = humanoid.entity.transform.localRotation;
          humanoid.entity.transform.SetLocalRotation(Quaternion.Identity);
          PutSkeletonInATargetPose(humanoid, ExportTask.Options.ReferencePose);
          AddFrame(rootEntity, 0, 0);
          humanoid.entity.transform.SetLocalRotation(animatorLocalRotation);
        }
      }
    }

    private void AllocateKeyframesRecursive(Entity parentNode, Entity hipsNode, int numberOfKeys)
    {
      var meshComponent = parentNode.GetComponentWithInterface<MeshBaseComponent>();

      if (meshComponent != null)
      {
        return;
      }  // We don't want to animate mesh bones.

      // The whole subtree below a mesh entity is skipped, not just the entity itself.
      var keyframes = new TransformKeyframes(hipsNode == parentNode);

      _transforms.Add(parentNode, keyframes);

      for (var i = 0; i < parentNode.childCount; ++i)
      {
        AllocateKeyframesRecursive(parentNode.children[i], hipsNode, numberOfKeys);
      }
    }

    protected override void AnimationEnd(Entity rootEntity)
    {
      foreach (var entry in _transforms)
      {
        // Every tracked entity must have a node from CreateNodes, or the lookup throws.
        var node = _mapEntityToNode[entry.Key.guid];
        if (entry.Value.Translation != null)
        {
          // Passing true makes SharpGLTF interpolate linearly between keys.
          _animation.CreateTranslationChannel(node, entry.Value.Translation, true);
        }

        if (entry.Value.Rotation != null)
        {
          _animation.CreateRotationChannel(node, entry.Value.Rotation, true);
        }
      }
    }

    protected override string GetFileExtension()
    {
      if (_isBinary)
      {
        return ".glb";
      }

      return ".gltf";
    }

    protected override void SaveToFile(string filePath)
    {
      if (_isBinary)
      {
        // Writes a single binary file; the text format below writes JSON with separate buffer
        // data.
        _model.SaveGLB(filePath);
      }
      else
      {
        _model.SaveGLTF(filePath);
      }
    }

    private readonly bool _isBinary;
    private readonly ModelRoot _model;
    private readonly Scene _scene;
    private Animation _animation;
    /// <summary>
    /// Filled by CreateNodes and read by CreateMesh and AnimationEnd.
    /// </summary>
    private readonly Dictionary<Guid, Node> _mapEntityToNode = new Dictionary<Guid, Node>();
    /// <summary>
    /// Filled by AnimationBegin, it holds one track per non-mesh entity below the root, in
    /// depth-first order.
    /// </summary>
    private readonly Dictionary<Entity, TransformKeyframes> _transforms = new Dictionary<Entity, TransformKeyframes>();
    private bool _usePreRotations;
    private Dictionary<Guid, (Quaternion, Quaternion)> _modelRestRotations = new Dictionary<Guid, (Quaternion, Quaternion)>();
  }
}
