/*
 * Writes an entity hierarchy into an FBX scene through a native wrapper. The exported data covers
 * one node per entity, mesh geometry with normals, UVs, materials and textures, skin weights, bind
 * poses, blend shapes, and per-frame keys, and the scene is then saved to disk. InitializeExport
 * creates the native instance and scene pointer that every later call works on. CreateNodes
 * records each entity's native node id with AddMappedEntityId, so every step that later calls
 * GetMappedEntityId has to run after it. The pre-rotation table built by PreparePreRotations is
 * computed once per hierarchy root and reused by the reference pose and frame keying. The Unreal
 * root alignment changes the hips and hips-parent transforms only between a Begin and an End call
 * and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Material;
using Entities.Enumerators;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using static EntitiesExporters.FbxSdkWrapper;
using Entities.Persistence;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Bones;
using EntityTypes.BlendShapes;
using EntityTypes.Texture;
using Serilog;
using Entities.Abstractions.Helper.IO;

#nullable enable annotations

namespace Entities.Exporters.FBX
{
	/// <summary>
	/// ExporterBase subclass that turns the base class's export steps into native calls; it owns
	/// the native instance pointer, which Dispose releases.
	/// </summary>
	public class FBXExporter : ExporterBase
	{
		public FBXExporter(ILogger logger) : base(logger)
		{
		}

		/// <summary>
		/// Each control point and each normal is written as four doubles with the fourth left at 0,
		/// so for example vertex 3 occupies indices 12 to 15.
		/// </summary>
		private const int SHAPE_CONTROL_POINT_STRIDE = 4;

		/// <summary>
		/// Interpolation codes passed to the native key calls: reference-pose keys use
		/// INTERPOLATION_CONST and per-frame keys use INTERPOLATION_LINEAR.
		/// </summary>
		private const int INTERPOLATION_CONST = 1;
		private const int INTERPOLATION_CUBIC = 2;
		private const int INTERPOLATION_LINEAR = 3;

		/// <summary>
		/// Read from the options in InitializeExport. When true, node DOFs receive pre-rotations
		/// and keyed rotations are multiplied by the stored inverse pre-rotations.
		/// </summary>
		private bool _usePreRotations;
		/// <summary>
		/// The outer key is a hierarchy root guid and the inner key is an entity guid; each value
		/// is the inverse of that entity's pre-rotation, as filled by PreparePreRotations.
		/// </summary>
		private Dictionary<Guid, Dictionary<Guid, Quaternion>> modelRestRotationsInv;

		/// <summary>
		/// Reused for every AddFrameEntity call and overwritten each time, so they only ever hold
		/// the most recent entity's position and rotation.
		/// </summary>
		private readonly double[] _sharedPositionForAddFrame = new double[3];
		/// <summary>
		/// Starts as the identity quaternion in x, y, z, w order.
		/// </summary>
		private readonly double[] _sharedRotationForAddFrame = new double[4]{
			0d,
			0d,
			0d,
			1d
		};

		/// <summary>
		/// Set by BeginUnrealEngineRootAlignment and cleared by EndUnrealEngineRootAlignment. Holds
		/// the hips parent and the hips, whose local transforms are temporarily changed, together
		/// with their saved values.
		/// </summary>
		private TransformComponent? _rootTransformReference;
		/// <summary>
		/// Local position and rotation of the hips parent as saved by
		/// BeginUnrealEngineRootAlignment and written back by EndUnrealEngineRootAlignment.
		/// </summary>
		private (Vector3, Quaternion) _cachedRootTransformValues;
		private TransformComponent? _hipsTransformReference;
		/// <summary>
		/// Local position and rotation of the hips as saved before alignment and restored after it.
		/// </summary>
		private (Vector3, Quaternion) _cachedHipsTransformValues;

		/// <summary>
		/// True only when the option is on and the target file version is not FBX201200. When
		/// false, only the last shape of each channel is exported and the channel's weight count is
		/// set to 1.
		/// </summary>
		private bool isInbetweenShapesSupported => this.ExportTask.Options.ExportInbetweenShapes &&
			this.ExportTask.Options.FbxFileVersion != FBXFileVersion.FBX201200;

		/// <summary>
		/// Matches each hyphen or space. NodeNameConvension replaces every match with an
		/// underscore, so "Left Arm-1" becomes "Left_Arm_1".
		/// </summary>
		private static readonly Regex s_nameConvensionPattern = new("[- ]");

		/// <summary>
		/// Builds the unchanged mesh positions and normals once, then creates one native blend
		/// shape deformer per mesh blendshape with one channel per source channel, and attaches
		/// each deformer to the mesh. Nothing is exported when the mesh has no blendshapes or no
		/// triangles.
		/// </summary>
		private void ExportBlendShapes(IntPtr meshPtr, IMeshComponent meshComponent)
		{
			if (meshComponent.blendshapes == null ||
				meshComponent.triangles == null)
				return;

			// The original arrays hold the base mesh. The shape arrays are scratch buffers that
			// AddShape resets from the originals before writing each shape, so one allocation
			// serves every shape.
			double[] originalControlPoints = new double[meshComponent.vertices.Length * SHAPE_CONTROL_POINT_STRIDE];
			double[] shapeControlPoints = new double[meshComponent.vertices.Length * SHAPE_CONTROL_POINT_STRIDE];
			// A mesh without normals gets zero-length normal buffers, so the normal copies and
			// loops below do nothing.
			double[] originalNormals = new double[(meshComponent.normals?.Length ?? 0) * SHAPE_CONTROL_POINT_STRIDE];
			double[] shapeNormals = new double[(meshComponent.normals?.Length ?? 0) * SHAPE_CONTROL_POINT_STRIDE];
			for (int i = 0; i < meshComponent.vertices.Length; i++)
			{
				var vertex = meshComponent.vertices[i];
				// Positions are scaled by 100 exactly as ExportStaticMesh scales the mesh control
				// points, so shape points and mesh points stay in the same units.
				originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE] = vertex.X * 100;
				originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 1] = vertex.Y * 100;
				originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 2] = vertex.Z * 100;
				originalControlPoints[i * SHAPE_CONTROL_POINT_STRIDE + 3] = 0.0;
			}
			// Normals are copied without the 100 factor.
			for (int i = 0; i < (meshComponent.normals?.Length ?? 0); i++)
			{
				var normal = meshComponent.normals[i];
				originalNormals[i * SHAPE_CONTROL_POINT_STRIDE] = normal.X;
				originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 1] = normal.Y;
				originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 2] = normal.Z;
				originalNormals[i * SHAPE_CONTROL_POINT_STRIDE + 3] = 0.0;
			}

			foreach (var meshShape in meshComponent.blendshapes)
			{
				IntPtr blendshapePtr = NativeMethods.ExposeScene_CreateBlendShape(this.exposedScene, meshShape.name);
				for (int channelIndex = 0; channelIndex < meshShape.numberOfChannels; channelIndex++)
				{
					BlendshapeChannel channel = meshShape.GetChannel(channelIndex);
					IntPtr blendshapeChannelPtr = NativeMethods.ExposeScene_CreateBlendshapeChannel(this.exposedScene, channel.name);
					BlendshapeShape[] shapes = channel.Shapes;
					this.AddShape(channel, shapes, blendshapeChannelPtr, meshComponent, originalControlPoints, shapeControlPoints, originalNormals, shapeNormals);
					// With in-betweens the weight count equals the channel's shape count.
					// Otherwise it is 1, matching AddShape adding only the last shape.
					NativeMethods.ExposeBlendshapeChannel_SetWeightsCount(blendshapeChannelPtr, this.isInbetweenShapesSupported ? channel.numberOfShapes : 1);
					NativeMethods.ExposeBlendshapeChannel_SetDeformValue(blendshapeChannelPtr, channel.defaultDeformValue);

					// A rejected channel is only logged; the loop goes on and the deformer is
					// still attached below.
					bool added = NativeMethods.ExposeBlendshape_AddBlendshapeChannel(blendshapePtr, blendshapeChannelPtr);
					if (added == false)
						this.logger.Warning("Failed to add blendshape channel to blendshape");
				}
				NativeMethods.ExposeMesh_AddDeformer(meshPtr, blendshapePtr);
			}
		}

		/// <summary>
		/// For each exported shape, rebuilds full-length control-point and normal arrays as the
		/// base mesh with the shape's sparse differences written over it, then adds the shape as a
		/// target of the channel.
		/// </summary>
		private void AddShape(BlendshapeChannel channel, BlendshapeShape[] shapes, IntPtr blendshapeChannelPtr, IMeshComponent meshComponent, double[] originalControlPoints, double[] shapeControlPoints, double[] originalNormals, double[] shapeNormals) {
			for (int i = 0; i < shapes.Length; i++)
			{
				// (i + 1) >= shapes.Length holds only for the last index. For example, with 3
				// shapes and no in-between support only i = 2 is exported.
				if (this.isInbetweenShapesSupported || (i + 1) >= shapes.Length) // only the last shape is supported if inbetween channels are not supported
				{
					BlendshapeShape shape = shapes[i];
					// A null shape is logged and gets no target. If it is the only shape that
					// would be exported, the channel ends up with no target at all.
					if (shape == null)
					{
						this.logger.Warning($"Exported shape {i} for {channel.name} is empty");
						continue;
					}

					// Resetting from the base keeps points changed by the previous shape from
					// leaking into this one; only the vertices listed in this shape's diff are
					// overwritten.
					Array.Copy(originalControlPoints, shapeControlPoints, originalControlPoints.Length);
					for (int vertIndex = 0; vertIndex < shape.numberOfDiffPoints; vertIndex++)
					{
						// Diff entry vertIndex maps to a full mesh vertex index. Relative offsets
						// are added to the base vertex and absolute ones are used as they are.
						// Example: base (1,0,0) plus offset (0,0.5,0) gives (1,0.5,0), written as
						// (100,50,0).
						int diffVertIndex = shape.GetDiffIndexToVertexIndex(vertIndex);
						var vertex = shape.vertices[vertIndex];
						if (shape.isAbsolute == false)
						{
							vertex += meshComponent.vertices[diffVertIndex];
						}
						shapeControlPoints[diffVertIndex * SHAPE_CONTROL_POINT_STRIDE] = vertex.X * 100; 
						shapeControlPoints[diffVertIndex * SHAPE_CONTROL_POINT_STRIDE + 1] = vertex.Y * 100; 
						shapeControlPoints[diffVertIndex * SHAPE_CONTROL_POINT_STRIDE + 2] = vertex.Z * 100;
					}

					IntPtr shapePtr = NativeMethods.ExposeScene_CreateShape(this.exposedScene, shape.name);
					int vertexCount = meshComponent.vertices.Length;
					// The shape always gets one control point per mesh vertex, not one per diff
					// entry.
					NativeMethods.ExposeShape_InitControlPoints(shapePtr, vertexCount);
					NativeMethods.ExposeShape_SetControlPointBuffer(shapePtr, shapeControlPoints, 0, null);

					// Normals follow the same pattern as positions: reset from the base, then
					// relative normal diffs are added to the base normal at the mapped index.
					Array.Copy(originalNormals, shapeNormals, originalNormals.Length);
					for (int normalIndex = 0; normalIndex < shape.numberOfDiffNormals; normalIndex++)
					{
						int diffNormalIndex = shape.GetDiffIndexToNormalIndex(normalIndex);
						var normal = shape.normals[normalIndex];
						if (shape.isAbsolute == false)
						{
							normal += meshComponent.normals[diffNormalIndex];
						}
						shapeNormals[diffNormalIndex * SHAPE_CONTROL_POINT_STRIDE] = normal.X;
						shapeNormals[diffNormalIndex * SHAPE_CONTROL_POINT_STRIDE + 1] = normal.Y;
						shapeNormals[diffNormalIndex * SHAPE_CONTROL_POINT_STRIDE + 2] = normal.Z;
					}

					// One normal per triangle index means per-corner normals, the same rule
					// ExportMeshNormals uses. For example, 36 indices with 36 normals map by
					// polygon vertex, while 24 normals map by control point.
					bool mappingModeByPolygon = meshComponent.normals?.Length == meshComponent.triangles.Length;
					IntPtr normalElementPtr = NativeMethods.ExposeShape_CreateElementNormal(shapePtr);
					if (mappingModeByPolygon)
					{
						NativeMethods.ExposeLayerElementNormal_SetMappingMode(normalElementPtr, 2); // eByPolygonVertex
					}
					else
					{
						NativeMethods.ExposeLayerElementNormal_SetMappingMode(normalElementPtr, 1); // eByControlPoint
					}
					NativeMethods.ExposeLayerElementNormal_SetReferenceMode(normalElementPtr, 0);
					// The full normal count is passed, whichever mapping mode was chosen.
					NativeMethods.ExposeLayerElementNormal_CopyFromBuffer(normalElementPtr, meshComponent.normals?.Length ?? 0,
						shapeNormals,
						0,
						null
					);

					// The shape's frameWeight is given as the weight at which this target applies
					// within the channel.
					bool added = NativeMethods.ExposeBlendshapeChannel_AddTargetShape(blendshapeChannelPtr, shapePtr, shape.frameWeight, false);
					if (added == false)
						this.logger.Warning("Failed to add shape to blendshape channel");
				}
			}
		}

		/// <summary>
		/// Native handle created in InitializeExport and destroyed in Dispose. Every CloneAnimator
		/// call is made through it.
		/// </summary>
		protected IntPtr exporterInstance { get; private set; }

		/// <summary>
		/// Scene pointer obtained from the native instance and used by the Expose calls; this class
		/// never releases it separately.
		/// </summary>
		protected IntPtr exposedScene { get; private set; }

		/// <summary>
		/// Enabled only for the MannequinUE4 and MetahumanUE4 skeleton targets.
		/// </summary>
		private bool _useUnrealEngineRootAlignment =>
			this.ExportTask.Options.SkeletonTarget is ExportSkeletonTarget.MannequinUE4 or ExportSkeletonTarget.MetahumanUE4;

		/// <summary>
		/// Runs the base setup first, then creates the native instance with the configured
		/// framerate and a "clip" name. It also starts a fresh pre-rotation table, so no rotations
		/// carry over between exports.
		/// </summary>
		protected override void InitializeExport(World world)
		{
			base.InitializeExport(world);
			this.exporterInstance = NativeMethods.CloneAnimator_New(this.ExportTask.Options.Framerate, 1.0, 1.0, "clip");
			this.exposedScene = NativeMethods.CloneAnimator_GetExposeScenePtr(this.exporterInstance, this.ExportTask.RedirectStdHandles);

			if (this.ExportTask.Verbose)
				LogStdOut(this.logger, this.exposedScene);

			this._usePreRotations = ExportOptionsHelper.UsePreRotations(this.ExportTask.Options);
			this.modelRestRotationsInv = new();
		}

		protected override void ApplyHierachyChanges(List<Entity> allEntitiesToExport)
		{
			base.ApplyHierachyChanges(allEntitiesToExport);
			// Each entity that has a NewtonComponent gets an ImportedRootComponent, which makes
			// the traversals below start from its children. If that entity has exactly one child
			// named "Root", the child is exported under the parent's name through
			// NameReplacementComponent.
			if (this.ExportTask.Options.SkipActorSecondRootBone)
			{
				foreach (Entity entityToExport in allEntitiesToExport)
				{
					if (entityToExport.TryGetComponent<NewtonComponent>(out _))
					{
						entityToExport.AddComponentIfNotExist<ImportedRootComponent>();
						if (entityToExport.childCount == 1)
						{
							Entity? child = entityToExport.GetChild(0);
							if (child is not null && child.name == "Root")
							{
								child.AddComponent<NameReplacementComponent>().ReplacementName = entityToExport.name;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates a native node for every entity. When an ImportedRootComponent is found below the
		/// root, that entity gets no node and its children's subtrees are walked instead. The
		/// alignment bracket makes node transforms reflect the aligned hips and root.
		/// </summary>
		protected override void CreateNodes(Entity rootEntity, string namespaceName)
		{
			var humanoid = rootEntity.GetComponent<HumanoidComponent>();

			if (this._useUnrealEngineRootAlignment)
				BeginUnrealEngineRootAlignment(rootEntity);

			if (rootEntity.TryGetComponentInChildren<ImportedRootComponent>(out var importedRootComponent))
			{
				IMeshComponent? meshComponent = default;
				foreach (var child in importedRootComponent.entity.children)
				{
					foreach (var entity in new AllEntitiesInHierarchyEnumerable(child))
					{
						// A direct child of the imported root counts as a scene root only if it
						// has no mesh. A mesh child is not a root, so CreateNode looks up its
						// parent id from the imported root entity. The mesh out value is not used
						// further.
						var isRoot = entity.parent == importedRootComponent.entity && !entity.TryGetComponentWithInterface<IMeshComponent>(out meshComponent);
						this.CreateNode(entity, humanoid, namespaceName, isRoot);
					}
				}
			}
			else
			{
				foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				{
					// Without an imported root, IsRoot decides which entity is written with world
					// values and no parent.
					var isRoot = entity.IsRoot();
					this.CreateNode(entity, humanoid, namespaceName, isRoot);
				}
			}

			if (this._useUnrealEngineRootAlignment)
				EndUnrealEngineRootAlignment();
		}

		/// <summary>
		/// Adds one native node for the entity and records its id in the mapping. Root nodes take
		/// world scale, other nodes take local position, rotation and scale. The parent's id is
		/// read from the mapping, so the parent must have been created first.
		/// </summary>
		private void CreateNode(Entity entity, HumanoidComponent? humanoid, string namespaceName, bool isRoot)
		{
			// Parent id 0 is passed for roots; the same value is used for meshes when
			// AlwaysExportMeshAsSceneRoot is set.
			ulong nodeParentId = isRoot ? 0 : this.GetMappedEntityId(entity.parent!);
			var nodeName = entity.TryGetComponent<NameReplacementComponent>(out var nameReplacement) ? nameReplacement.ReplacementName : this.GetMappedEntityName(entity);
			double[] worldPosition = FBXExporterHelper.PositionToDouble(isRoot ? entity.transform.position : entity.transform.localPosition);
			Quaternion rotation = isRoot ? entity.transform.rotation : entity.transform.localRotation;
			double[] worldRotation = { rotation.X, rotation.Y, rotation.Z, rotation.W };
			double[] scale = isRoot ? FBXExporterHelper.ToDoubleArray(entity.transform.lossyScale) : FBXExporterHelper.ToDoubleArray(entity.transform.localScale);

			double[] defaultDOF = { 0, 0, 0, 1 };
			bool preRotationApplied = false;

			// Fbx files will be placed in "0,0,0" by default. This sets a temporary relative position.
			if (isRoot)
			{
				// Only position and rotation are reset to zero and identity for a root; its lossy
				// scale is kept.
				worldPosition = FBXExporterHelper.PositionToDouble(Vector3.Zero);
				Array.Copy(defaultDOF, worldRotation, worldRotation.Length);
			}

			if (this.ExportTask.Verbose)
				this.logger.Verbose($"Created new node {nodeName} with parent {nodeParentId}");

			const int NODE_TYPE_NULL = 0;
			const int NODE_TYPE_MESH = -1;
			// Node type codes: -1 for any entity with a mesh component. Entities without a mesh
			// become 2 when bound to the humanoid, 3 when they have no children, and stay 0
			// otherwise.
			int nodeType = entity.GetComponentWithInterface<IMeshComponent>() == null
				? NODE_TYPE_NULL
				: NODE_TYPE_MESH;

			if (nodeType == NODE_TYPE_NULL)
			{
				const int NODE_TYPE_BONE = 2;
				const int NODE_TYPE_EFFECTOR = 3;
				if (humanoid?.IsEntityBinded(entity) == true)
					nodeType = NODE_TYPE_BONE;
				else if (entity.childCount == 0)
					nodeType = NODE_TYPE_EFFECTOR;
			}

			if (entity.GetComponentWithInterface<IMeshComponent>() != null && this.ExportTask.Options.AlwaysExportMeshAsSceneRoot)
			{
				nodeParentId = 0;
			}

			// UE4 mannequin meshes get a pitch pre-rotation of -90 degrees with pre-rotations on,
			// or -45 degrees otherwise. For example, -90 × 0.017453292 gives about -1.5708
			// radians. The same quaternion becomes both the node rotation and the DOF value.
			if (this.ExportTask.Options.SkeletonTarget is ExportSkeletonTarget.MannequinUE4 && entity.GetComponentWithInterface<IMeshComponent>() != null)
			{
				const float DEG_TO_RAD = 0.017453292f;
				float rotX = this._usePreRotations ? -90 : -45;
				Quaternion meshPreRotation = Quaternion.CreateFromYawPitchRoll(0, rotX * DEG_TO_RAD, 0);
				preRotationApplied = true;
				defaultDOF = FBXExporterHelper.QRotationToDouble(meshPreRotation);
			}

			// The guid hash is passed as an int. The returned id is stored in the mapping right
			// away, because every later step finds this node through GetMappedEntityId.
			ulong nodeId = NativeMethods.CloneAnimator_SetNode(this.exporterInstance, nodeParentId, nodeName, namespaceName, entity.guid.GetHashCode(), nodeType);
			this.AddMappedEntityId(entity, nodeId);
			NativeMethods.CloneAnimator_SetNodeTransform(this.exporterInstance, nodeId, worldPosition, preRotationApplied ? defaultDOF : worldRotation, scale);
			// DOF mode 0 is used when the mesh pre-rotation was applied and -1 otherwise;
			// defaultDOF is the identity unless the pre-rotation replaced it.
			NativeMethods.CloneAnimator_SetNodeDOF(this.exporterInstance, nodeId, preRotationApplied ? 0 : -1, defaultDOF);

			if (this.ExportTask.Verbose)
				LogStdOut(this.logger, this.exposedScene);
		}

		/// <summary>
		/// Writes a single constant key per non-mesh node at zeroTime, describing the configured
		/// ReferencePose. The steps are: compute pre-rotations, save the humanoid pose and root
		/// local rotation, clear that rotation, apply the reference pose and key it, then restore
		/// the rotation and the saved pose.
		/// </summary>
		protected override void AddTransformReferencePose(Entity rootEntity, Time zeroTime)
		{
			this.PreparePreRotations(rootEntity);

			HumanBodyPose? originalPose = null;
			if (rootEntity.TryGetComponent<HumanoidComponent>(out var humanoid))
			{
				originalPose = new HumanBodyPose();
				originalPose.InitializeFromHumanoid(humanoid);
			}
			// Without a humanoid the rotation is identity, every humanoid call is skipped and the
			// current pose is keyed as it is.
			Quaternion rotation = humanoid?.entity.transform.localRotation ?? Quaternion.Identity;
			humanoid?.entity.transform.SetLocalRotation(Quaternion.Identity);

			this.PutSkeletonInATargetPose(humanoid, this.ExportTask.Options.ReferencePose);

			if (this._useUnrealEngineRootAlignment)
				BeginUnrealEngineRootAlignment(rootEntity);

			IMeshComponent? meshComponent = default;
			if (rootEntity.TryGetComponentInChildren<ImportedRootComponent>(out var importedRootComponent))
			{
				foreach (var child in importedRootComponent.entity.children)
				{
					foreach (var entity in new AllEntitiesInHierarchyEnumerable(child))
					{
						// Mesh entities are skipped, so their nodes get no reference key.
						if (entity.TryGetComponentWithInterface<IMeshComponent>(out meshComponent))
							continue;

						this.AddNodeTransformReferencePose(rootEntity, zeroTime, entity, entity.parent == importedRootComponent.entity);
					}
				}
			}
			else
			{
				foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				{
					if (entity.TryGetComponentWithInterface<IMeshComponent>(out meshComponent))
						continue;

					this.AddNodeTransformReferencePose(rootEntity, zeroTime, entity, entity.IsRoot());
				}
			}

			if (this._useUnrealEngineRootAlignment)
				EndUnrealEngineRootAlignment();

			humanoid?.entity.transform.SetLocalRotation(rotation);
			humanoid?.ApplyPose(originalPose);
		}

		/// <summary>
		/// Writes one key for the entity, bracketed by AddKeyBegin with zero key counts and
		/// AddKeyEnd. Roots use world position, rotation and lossy scale; other nodes use local
		/// values.
		/// </summary>
		private void AddNodeTransformReferencePose(Entity rootEntity, Time zeroTime, Entity entity, bool isRoot)
		{
			TransformComponent transform = entity.transform;
			ulong entityIndex = this.GetMappedEntityId(entity);
			Vector3 position = isRoot ? transform.position : transform.localPosition;
			Quaternion rotation = isRoot ? transform.rotation : transform.localRotation;
			Vector3 scale = isRoot ? transform.lossyScale : transform.localScale;

			// The lookup here uses rootEntity.guid. On a hit, the rotation becomes the inverse
			// pre-rotation times the local rotation, even for a root node.
			if (this._usePreRotations && this.modelRestRotationsInv.TryGetValue(rootEntity.guid, out var modelRestRotationsInvFromRoot) && modelRestRotationsInvFromRoot.ContainsKey(entity.guid))
				rotation = modelRestRotationsInvFromRoot[entity.guid] * transform.localRotation;

			double[] dPosition = FBXExporterHelper.PositionToDouble(position);
			double[] dRot = { rotation.X, rotation.Y, rotation.Z, rotation.W };
			double[] dScale = FBXExporterHelper.ToDoubleArray(scale);

			NativeMethods.CloneAnimator_AddKeyBegin(this.exporterInstance, entityIndex, 0, 0, 0);
			NativeMethods.CloneAnimator_AddKey(this.exporterInstance, entityIndex, zeroTime.GetMilliseconds(), dPosition, dRot, dScale,
				INTERPOLATION_CONST, true, true, true, false);

			NativeMethods.CloneAnimator_AddKeyEnd(this.exporterInstance, entityIndex);
		}

		/// <summary>
		/// The first call for a hierarchy with a humanoid records every entity's local rotation in
		/// T-pose, switches to RestPose, and sets pre-rotation = rest local × inverse(T-pose
		/// local). It writes each pre-rotation as a DOF with mode 0, stores the inverses, and
		/// reapplies the saved pose. Later calls rewrite the DOFs from the stored table. Entities
		/// must already have node ids.
		/// </summary>
		private void PreparePreRotations(Entity rootEntity)
		{
			if (!this._usePreRotations)
				return;

			// The table is keyed by rootEntity.root.guid, so all exports under one hierarchy root
			// share one entry.
			if (!this.modelRestRotationsInv.ContainsKey(rootEntity.root.guid))
			{
				var humanoid = rootEntity.GetComponent<HumanoidComponent>();
				// Without a humanoid nothing is stored, so neither this branch nor the reuse
				// branch ever writes DOFs for that hierarchy.
				if (humanoid is not null)
				{
					HumanBodyPose humanBodyPose = new HumanBodyPose();
					humanBodyPose.InitializeFromHumanoid(humanoid);
					this.PutSkeletonInATargetPose(humanoid, ExportSkeletonPose.TPose);
					Dictionary<Guid, Quaternion> localRestRotations = new Dictionary<Guid, Quaternion>();
					foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
						localRestRotations.Add(entity.guid, entity.transform.localRotation);

					this.PutSkeletonInATargetPose(humanoid, this.ExportTask.Options.RestPose);

					var modelRestRotationsInvFromRoot = new Dictionary<Guid, Quaternion>();
					double[] doubles = new double[4];
					foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
					{
						// Example: with a T-pose local rotation of identity and a rest local
						// rotation R, the pre-rotation is R and R⁻¹ is stored, so a key taken in
						// rest pose later becomes R⁻¹ × R = identity.
						Quaternion preRotation = entity.transform.localRotation * localRestRotations[entity.guid].Invert();
						doubles[0] = preRotation.X;
						doubles[1] = preRotation.Y;
						doubles[2] = preRotation.Z;
						doubles[3] = preRotation.W;

						ulong entityId = GetMappedEntityId(entity);
						NativeMethods.CloneAnimator_SetNodeDOF(this.exporterInstance, entityId, 0, doubles);

						modelRestRotationsInvFromRoot.Add(entity.guid, preRotation.Invert());
					}
					this.modelRestRotationsInv.Add(rootEntity.root.guid, modelRestRotationsInvFromRoot);

					// Putting the saved pose back leaves the entities as they were before the
					// T-pose and rest-pose passes.
					humanoid.ApplyPose(humanBodyPose);
				}
			}
			else if (rootEntity.GetComponent<HumanoidComponent>() is not null)
			{
				double[] doubles = new double[4];
				foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				{
					// The stored value is the inverse, so inverting it again gives back the
					// pre-rotation that the first call wrote.
					Quaternion rot = modelRestRotationsInv[rootEntity.root.guid][entity.guid].Invert();
					doubles[0] = rot.X;
					doubles[1] = rot.Y;
					doubles[2] = rot.Z;
					doubles[3] = rot.W;

					ulong entityId = GetMappedEntityId(entity);
					NativeMethods.CloneAnimator_SetNodeDOF(this.exporterInstance, entityId, 0, doubles);
				}
			}
		}

		/// <summary>
		/// Opens the key block for every entity in the hierarchy, with numberOfKeys passed as both
		/// counts. AddFrame fills the blocks and AnimationEnd closes them; pre-rotations are
		/// prepared first so the DOFs are in place before keying.
		/// </summary>
		protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
		{
			this.PreparePreRotations(rootEntity);
			foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				this.AddFrameBeginEntity(entity, numberOfKeys);
		}

		private void AddFrameBeginEntity(Entity entity, int numberOfKeys)
		{
			ulong entityIndex = this.GetMappedEntityId(entity);
			NativeMethods.CloneAnimator_AddKeyBegin(this.exporterInstance, entityIndex, numberOfKeys, numberOfKeys, 0);
		}

		protected override void AnimationEnd(Entity rootEntity)
		{
			foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				this.AddFrameEndEntity(entity);
		}

		private void AddFrameEndEntity(Entity entity)
		{
			NativeMethods.CloneAnimator_AddKeyEnd(this.exporterInstance, this.GetMappedEntityId(entity));
		}

		/// <summary>
		/// Keys one frame using the same traversal as CreateNodes, inside the alignment bracket so
		/// the keyed values are in the aligned space. With an imported root, that entity itself
		/// gets no frame key.
		/// </summary>
		protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
		{
			if (this._useUnrealEngineRootAlignment)
				BeginUnrealEngineRootAlignment(rootEntity);

			if (rootEntity.TryGetComponentInChildren<ImportedRootComponent>(out var importedRootComponent))
			{
				foreach (var child in importedRootComponent.entity.children)
				{
					foreach (var entity in new AllEntitiesInHierarchyEnumerable(child))
					{
						this.AddFrameEntity(entity, time, frameIndex, entity.parent == importedRootComponent.entity);
					}
				}
			}
			else
			{
				foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
				{
					this.AddFrameEntity(entity, time, frameIndex, entity.IsRoot());
				}
			}

			if (this._useUnrealEngineRootAlignment)
				EndUnrealEngineRootAlignment();
		}

		/// <summary>
		/// Fills the shared buffers, scaling position by UNIT_SCALE_FACTOR, and keys non-mesh
		/// entities with linear interpolation and a null scale. For visible meshes it keys each
		/// blendshape channel's deform value instead.
		/// </summary>
		private void AddFrameEntity(Entity entity, double time, int frameIndex, bool isRoot)
		{
			// Create frame.
			Vector3 position = isRoot ? entity.transform.position : entity.transform.localPosition;
			Quaternion rotation = isRoot ? entity.transform.rotation : entity.transform.localRotation;

			// Same rotation replacement as the reference pose, but the table is looked up by
			// entity.root.guid.
			if (this._usePreRotations && this.modelRestRotationsInv.TryGetValue(entity.root.guid, out var modelRestRotationsInvFromRoot) && modelRestRotationsInvFromRoot.ContainsKey(entity.guid))
				rotation = modelRestRotationsInvFromRoot[entity.guid] * entity.transform.localRotation;

			this._sharedPositionForAddFrame[0] = position.X * FBXExporterHelper.UNIT_SCALE_FACTOR;
			this._sharedPositionForAddFrame[1] = position.Y * FBXExporterHelper.UNIT_SCALE_FACTOR;
			this._sharedPositionForAddFrame[2] = position.Z * FBXExporterHelper.UNIT_SCALE_FACTOR;

			this._sharedRotationForAddFrame[0] = rotation.X;
			this._sharedRotationForAddFrame[1] = rotation.Y;
			this._sharedRotationForAddFrame[2] = rotation.Z;
			this._sharedRotationForAddFrame[3] = rotation.W;

			ulong entityIndex = this.GetMappedEntityId(entity);

			// Entities with a mesh component never get a transform key here.
			if (entity.GetComponentWithInterface<MeshBaseComponent>() == null)
			{
				NativeMethods.CloneAnimator_SetKey(this.exporterInstance, entityIndex, frameIndex, time, this._sharedPositionForAddFrame, this._sharedRotationForAddFrame, null, INTERPOLATION_LINEAR);
			}

			MeshBaseComponent? mesh = entity.GetComponentWithInterface<MeshBaseComponent>();
			if (mesh != null && mesh.Visible && mesh.blendshapes != null)
			{
				for (int i = 0; i < mesh.blendshapes.Length; i++)
				{
					Blendshape meshShape = mesh.blendshapes[i];
					for (int channelIndex = 0; channelIndex < meshShape.numberOfChannels; channelIndex++)
					{
						BlendshapeChannel channel = meshShape.GetChannel(channelIndex);
						// The deform value is clamped to 0 to 100, so 120 is keyed as 100 and -5
						// as 0. The blendshape index i identifies the deformer, and time is
						// narrowed to float.
						NativeMethods.CloneAnimator_AddBlendAnimation(this.exporterInstance, entityIndex, channel.name, i, (float)time, Mathf.Clamp(channel.deformValue, 0f, 100f)
						);
					}
				}
			}

			if (this.ExportTask.Verbose)
				LogStdOut(this.logger, this.exposedScene);
		}

		/// <summary>
		/// Asks the native scene for the size of its pending output and logs it only when the size
		/// is positive, reading it into a StringBuilder with that capacity.
		/// </summary>
		private static void LogStdOut(ILogger logger, IntPtr scenePtr)
		{
			int bufferSize = NativeMethods.ExposeScene_GetOutputFileBufferSize(scenePtr);
			if (bufferSize > 0)
			{
				StringBuilder stringBuilder = new(bufferSize);
				NativeMethods.ExposeScene_CopyOutputFileToBuffer(scenePtr, stringBuilder, bufferSize);
				logger.Information(stringBuilder.ToString());
			}
		}

		protected override bool AddMeshSkeletonNodes(Entity entity)
		{
			// Only a visible skinned mesh gets skeleton attributes. The result is false when there
			// is no such mesh or when ExportSkeleton finds no bones.
			if (entity.GetComponentWithInterface<IMeshComponent>() is { IsSkinnedMesh: true, Visible: true } meshComponent)
				return ExportSkeleton(this.exporterInstance, meshComponent);

			return false;
		}

		protected override void RemoveNode(Entity entity)
		{
			base.RemoveNode(entity);
			// The mapped id is read after the base removal step and used to delete the native
			// node.
			ulong entityIndex = this.GetMappedEntityId(entity);
			NativeMethods.ExposeScene_RemoveNode(this.exposedScene, entityIndex);
		}

		/// <summary>
		/// Adds geometry, materials, skinning and blend shapes to an existing mesh node. It throws
		/// when the entity has no mapped id (0) or the native node cannot be found.
		/// ExportStaticMesh has to run first because the mesh pointer used afterwards only exists
		/// once the geometry is created.
		/// </summary>
		protected override void AddMesh(Entity entity, bool exportSkeleton)
		{
			IMeshComponent mesh = entity.GetComponentWithInterface<IMeshComponent>()!;
			ulong nodeId = this.GetMappedEntityId(entity);
			if (nodeId == 0) {
				throw new Exception($"[{nameof(AddMesh)}] Entity cannot be resolved in mapping: {entity}");
			}

			IntPtr nodePtr = NativeMethods.ExposeScene_FindNodeWithId(this.exposedScene, nodeId);
			if (nodePtr.ToInt64() == 0) {
				throw new Exception($"[{nameof(AddMesh)}] nodePtr cannot be resolved in mapping: {nodeId}");
			}

			this.ExportStaticMesh(this.exporterInstance, mesh, nodeId, out double[] _);

			IntPtr meshPtr = NativeMethods.ExposeNode_GetMesh(nodePtr);
			// A missing component list becomes an empty list, and ExportMaterials then returns
			// without creating a material layer.
			List<MaterialComponent> materialComponents = entity.GetComponents<MaterialComponent>() ?? new List<MaterialComponent>();
			this.ExportMaterials(nodePtr, meshPtr, materialComponents, mesh);

			if (mesh.IsSkinnedMesh)
			{
				if (exportSkeleton)
				{
					// The bind pose comes before the skin, and both are only written when the
					// caller asks for the skeleton.
					this.ExportBindPose(this.exporterInstance, nodeId, mesh);
					this.ExportSkin(this.exporterInstance, nodeId, mesh);
				}
			}

			this.ExportBlendShapes(meshPtr, mesh);

			if (this.ExportTask.Verbose)
				LogStdOut(this.logger, this.exposedScene);
		}

		protected override string NodeNameConvension(string nodeName)
		{
			return FBXExporter.s_nameConvensionPattern.Replace(nodeName, "_");
		}

		/// <summary>
		/// Runs base disposal, then destroys the native instance when one was created.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if (this.exporterInstance != IntPtr.Zero)
			{
				NativeMethods.CloneAnimator_Destroy(this.exporterInstance);
			}
		}

		/// <summary>
		/// Writes positions as four doubles each, scaled by 100, with the fourth left at its
		/// default 0. It then creates the triangle mesh and appends normals and UVs. For example,
		/// 36 triangle indices make 12 triangles.
		/// </summary>
		private void ExportStaticMesh(IntPtr instance, IMeshComponent mesh, ulong nodeId, out double[] controlPoints)
		{
			int vertCount = mesh.vertices.Length;

			controlPoints = new double[vertCount * 4];
			for (int i = 0; i < vertCount; i++)
			{
				controlPoints[i * 4 + 0] = mesh.vertices[i].X * 100.0;
				controlPoints[i * 4 + 1] = mesh.vertices[i].Y * 100.0;
				controlPoints[i * 4 + 2] = mesh.vertices[i].Z * 100.0;
			}

			// The control point array is filled before this check, so a mesh without triangles
			// throws only after that work.
			if (mesh.triangles == null)
				throw new NotSupportedException("Meshes without triangles are not supported.");

			NativeMethods.CloneAnimator_CreateTriangleMeshAtNode(
				instance, vertCount, controlPoints, mesh.triangles.Length / 3, mesh.triangles, nodeId
			);

			this.ExportMeshNormals(instance, nodeId, mesh);
			this.ExportMeshUVs(instance, nodeId, mesh);
		}

		/// <summary>
		/// Sets a skeleton attribute on every bone's node and returns false only when the mesh has
		/// no bone array. The default is eLimbNode with size 100, and an FBXSkeletonBoneComponent
		/// overrides the type.
		/// </summary>
		private bool ExportSkeleton(IntPtr instance, IMeshComponent meshComponent)
		{
			if (meshComponent.bones == null)
				return false;

			foreach (TransformComponent bone in meshComponent.bones)
			{
				Entity node = bone.entity;
				FbxSkeleton_EType skeletonType = FbxSkeleton_EType.eLimbNode;
				float skeletonSize = 100.0f;
				if (node.TryGetComponent<FBXSkeletonBoneComponent>(out var skeletonBoneComponent))
				{
					skeletonType = skeletonBoneComponent.SkeletonBoneType switch
					{
						FBXSkeletonBoneType.None => skeletonType,
						FBXSkeletonBoneType.Root => FbxSkeleton_EType.eRoot,
						FBXSkeletonBoneType.LimbWithLength => FbxSkeleton_EType.eLimb,
						FBXSkeletonBoneType.LimbWithSize => FbxSkeleton_EType.eLimbNode,
						FBXSkeletonBoneType.End => FbxSkeleton_EType.eEffector,
						_ => skeletonType
					};
					// The component's Size is used only for the two limb kinds; Root, End and None
					// keep 100.
					if (skeletonBoneComponent.SkeletonBoneType is FBXSkeletonBoneType.LimbWithLength or FBXSkeletonBoneType.LimbWithSize)
						skeletonSize = skeletonBoneComponent.Size;
				}
				NativeMethods.CloneAnimator_SetSkeletonAtNode(instance, this.GetMappedEntityId(node), skeletonType, skeletonSize);
			}

			return true;
		}

		/// <summary>
		/// Only acts when the humanoid has a hips bone. It saves the hips and hips-parent local
		/// transforms, pitches the parent by -π/2, remaps the hips position (x,y,z) to (x,-z,y) and
		/// pre-multiplies the hips rotation by a +π/2 pitch. For example, hips at (0,0,1) move to
		/// (0,-1,0).
		/// </summary>
		private void BeginUnrealEngineRootAlignment(Entity rootEntity)
		{
			if (rootEntity.TryGetComponent<HumanoidComponent>(out var humanoid) &&
				humanoid.GetBoneEntity(HumanBodyBone.Hips)?.transform is { } hipsTransform)
			{
				// The hips must have a parent, because its transform is read and changed right
				// below.
				this._rootTransformReference = hipsTransform.parent; // Root
				this._cachedRootTransformValues = new();
				(this._cachedRootTransformValues.Item1, this._cachedRootTransformValues.Item2) = (this._rootTransformReference.localPosition, this._rootTransformReference.localRotation);
				this._hipsTransformReference = hipsTransform;
				this._cachedHipsTransformValues = (hipsTransform.localPosition, hipsTransform.localRotation);

				// Align X- to Y-forward
				const float HALF_PI = 1.5707964f;
				this._rootTransformReference.localRotation *= Quaternion.CreateFromYawPitchRoll(0, -HALF_PI, 0.0f);

				// Z-up to Y-up
				Vector3 hipsLocalPosition = hipsTransform.localPosition;
				hipsTransform.localPosition = new Vector3(hipsLocalPosition.X, -hipsLocalPosition.Z, hipsLocalPosition.Y);
				hipsTransform.localRotation = Quaternion.CreateFromYawPitchRoll(0, HALF_PI, 0.0f) * hipsTransform.localRotation;
			}
		}

		/// <summary>
		/// Writes the saved transforms back and clears the reference. Without a preceding
		/// successful Begin, or on a second call, it does nothing.
		/// </summary>
		private void EndUnrealEngineRootAlignment()
		{
			if (this._rootTransformReference is null)
			{
				return;
			}

			(this._rootTransformReference.localPosition, this._rootTransformReference.localRotation) = this._cachedRootTransformValues;
			(this._hipsTransformReference!.localPosition, this._hipsTransformReference.localRotation) = this._cachedHipsTransformValues;
			this._rootTransformReference = null;
		}

		/// <summary>
		/// Sends one weight count per bone together with flat control-point index and weight arrays
		/// ordered bone by bone, as built by GetVertexWeightMapping.
		/// </summary>
		private void ExportSkin(IntPtr instance, ulong nodeId, IMeshComponent skinnedMesh)
		{
			this.GetVertexWeightMapping(skinnedMesh, out ulong[] boneNodeNames, out int[] weightCounts, out int[] controlPointIndex, out double[] weights);
			NativeMethods.CloneAnimator_AppendSkinningToMeshAtNode(
				instance, nodeId, boneNodeNames.Length, boneNodeNames,
				null,
				weightCounts, controlPointIndex, weights
			);
		}

		/// <summary>
		/// Uses the mesh's bind pose snapshot only when it has nodes and every node maps to an
		/// exported node. It creates a pose named after the mesh entity and adds one flattened
		/// 16-value matrix per node. Otherwise it poses the bone nodes from the skinning bind
		/// matrices and has the native side build the bind pose.
		/// </summary>
		private void ExportBindPose(IntPtr fbxScene, ulong nodeId, IMeshComponent skinnedMesh)
		{
			// Bind pose is required to get correct skinning transformations
			NodeMatrixPose? bindPose = skinnedMesh.BindPoseSnapshot;
			int nodeCount = bindPose?.GetCount() ?? 0;
			// Id 0 means an entity has no node, as in AddMesh. For example, a snapshot of 5 nodes
			// with 1 unmapped gives a count of 1 and takes the fallback branch.
			int missingBindPoseNodeCount = Enumerable.Range(0, nodeCount).Select(i =>
					this.GetMappedEntityId(bindPose!.GetNodeGuid(i))).Count(e => e == 0);

			if (nodeCount > 0 && missingBindPoseNodeCount <= 0)
			{
				int poseIndex = NativeMethods.CloneAnimator_CreatePose(fbxScene, (skinnedMesh as MeshBaseComponent)!.entity.name, true);
				double[] matrix = new double[16];
				for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
				{
					ulong nodeIndexInScene = this.GetMappedEntityId(bindPose!.GetNodeGuid(nodeIndex));
					bindPose.GetMatrixFlatten(nodeIndex, matrix);

					NativeMethods.CloneAnimator_AddPoseTransform(fbxScene, poseIndex, nodeIndexInScene, matrix);
				}
			}
			else
			{
				this.PoseFBXBonesToSkinningTransformation(fbxScene, (skinnedMesh as MeshBaseComponent)!.entity, skinnedMesh);
				NativeMethods.CloneAnimator_CreateBindPoseForMesh(
					fbxScene, nodeId, skinnedMesh.bones.Length,
					this.ConvertBonesToNames(skinnedMesh.bones)
				);
			}
		}

		/// <summary>
		/// Gives each bone node a local transform derived from the mesh's bindPoses. The fbxScene
		/// argument is the native instance passed in from AddMesh. If the mesh matrix cannot be
		/// inverted, an error is logged and no bone is posed.
		/// </summary>
		private void PoseFBXBonesToSkinningTransformation(IntPtr fbxScene, Entity meshNode, IMeshComponent skinnedMesh)
		{
			Dictionary<TransformComponent, TransformComponent> transforms = new();

			// Collects the bones whose parent is not itself in the bone list, keyed to that
			// parent, for the outside-parent case below.
			for (int boneIndex = 0; boneIndex < skinnedMesh.bones.Length; boneIndex++)
				if (!skinnedMesh.bones.Contains(skinnedMesh.bones[boneIndex].parent))
					transforms.Add(skinnedMesh.bones[boneIndex], skinnedMesh.bones[boneIndex].parent);

			if (this.ExportTask.Verbose)
				foreach (var t in transforms)
					this.logger.Information($"{t.Value.entity.name}, pos={t.Value.localPosition}, " +
						$"rot={t.Value.localRotation.ToEuler()}, scale={t.Value.localScale}");

			// The mesh entity's own world matrix replaces the root bone's parent whenever meshNode
			// is not null.
			Matrix4x4 meshToWorldMatrix = skinnedMesh.rootBone?.parent.localToWorldMatrix ?? Matrix4x4.Identity;

			if (meshNode != null)
				meshToWorldMatrix = meshNode.transform.localToWorldMatrix;

			if (!Matrix4x4.Invert(meshToWorldMatrix, out Matrix4x4 worldToMeshMatrix))
			{
				this.logger.Error("Cannot invert mesh transform matrix, aborting skinning mesh export.");
				return;
			}

			if (Matrix4x4.Decompose(Matrix4x4.Transpose(worldToMeshMatrix), out Vector3 scale, out Quaternion rotation, out Vector3 translation)
				&& this.ExportTask.Verbose)
				this.logger.Information($"{meshNode.name}, WORLD, pos={translation}, " +
				$"rot={rotation.ToEuler()}, scale={scale}");

			if (Matrix4x4.Decompose(Matrix4x4.Transpose(meshToWorldMatrix), out scale, out rotation, out translation)
				&& this.ExportTask.Verbose)
				this.logger.Information($"{meshNode.name}, LOCAL, pos={translation}, " +
				$"rot={rotation.ToEuler()}, scale={scale}");

			Dictionary<TransformComponent, Matrix4x4> transformToBindPoseMatrices = new();
			Dictionary<TransformComponent, Matrix4x4> transformToMeshMatrices = new();
			IMeshComponent? comp = default;

			for (int boneIndex = 0; boneIndex < skinnedMesh.bones.Length; boneIndex++)
			{
				TransformComponent bone = skinnedMesh.bones[boneIndex];
				// Stores this product and its inverse per bone. A child bone's local matrix is
				// built from its parent's product and its own inverse.
				Matrix4x4 transformToMeshMatrix = skinnedMesh.bindPoses[boneIndex] * worldToMeshMatrix;
				if (!Matrix4x4.Invert(transformToMeshMatrix, out Matrix4x4 worldToTransformMatrix))
					throw new Exception("Cannot invert local bone matrix");

				transformToBindPoseMatrices[bone] = worldToTransformMatrix;
				transformToMeshMatrices[bone] = transformToMeshMatrix;
			}

			foreach (TransformComponent bone in skinnedMesh.bones)
			{
				Matrix4x4 m = transformToBindPoseMatrices[bone];

				// A parent inside the bone list supplies its stored product. Otherwise, a skinned
				// mesh elsewhere under the same hierarchy root that binds the parent supplies its
				// bind pose instead. The parent's worldToLocalMatrix is used only when no such
				// mesh is found.
				if (skinnedMesh.bones.Contains(bone.parent))
				{
					m = transformToMeshMatrices[skinnedMesh.bones.First(x => x == bone.parent)] * m;
				}
				else
				{
					bool completed = false;
					foreach (Entity e in new AllEntitiesInHierarchyEnumerable(meshNode.root))
					{
						if (e.TryGetComponentWithInterface<IMeshComponent>(out comp) && comp != skinnedMesh && comp.IsSkinnedMesh)
						{
							for (int boneId = 0; boneId < comp.bones.Length; boneId++)
							{
								if (comp.bones[boneId] == transforms[bone])
								{
									completed = true;
									m = comp.bindPoses[boneId] * worldToMeshMatrix * m;
									break;
								}
							}
						}
					}
					if (!completed)
						m = transforms[bone].worldToLocalMatrix * m;
				}

				// The transposed matrix is decomposed, and a failure throws instead of writing a
				// partial transform.
				if (!Matrix4x4.Decompose(Matrix4x4.Transpose(m), out scale, out rotation, out translation))
					throw new Exception("Cannot decompose local bone matrix");

				if (this.ExportTask.Verbose)
					this.logger.Information($"{bone.entity.name}, LOCAL, pos={translation}, rot={rotation.ToEuler()}, " +
						$"scale={scale}");

				NativeMethods.CloneAnimator_SetNodeTransform(fbxScene, this.GetMappedEntityId(bone.entity.guid), FBXExporterHelper.PositionToDouble(translation), FBXExporterHelper.QRotationToDouble(rotation), FBXExporterHelper.ScaleToDouble(scale));
			}
		}

		/// <summary>
		/// Does nothing without material components. Otherwise it adds a by-polygon,
		/// index-to-direct material element to layer 0, pushes one entry per value of
		/// materialIndices, and then adds one material per non-null component in list order.
		/// </summary>
		private void ExportMaterials(IntPtr nodePtr, IntPtr meshPtr, List<MaterialComponent> materialComponents, IMeshComponent meshComponent)
		{
			if (materialComponents == null || materialComponents.Count <= 0)
			{
				return;
			}

			IntPtr materialElementPtr = NativeMethods.ExposeMesh_NewLayerElementMaterial(meshPtr, "MaterialIndices");
			NativeMethods.ExposeElementMaterial_SetMappingMode(materialElementPtr, FbxLayerElement_EMappingMode.eByPolygon);
			NativeMethods.ExposeElementMaterial_SetReferenceMode(materialElementPtr, FbxLayerElement_EReferenceMode.eIndexToDirect);

			NativeMethods.ExposeLayer_SetMaterials(
				NativeMethods.ExposeMesh_GetLayerAt(meshPtr, 0), materialElementPtr
			);

			foreach (int materialIndex in meshComponent.materialIndices)
			{
				NativeMethods.ExposeElementMaterial_AddToIndexArray(materialElementPtr, materialIndex);
			}

			foreach (MaterialComponent materialComponent in materialComponents)
			{
				if (materialComponent != null)
					this.ExportMaterialToInformationToSdk(materialComponent, meshPtr, nodePtr);
			}
		}

		private void ExportMaterialToInformationToSdk(MaterialComponent materialComponent, IntPtr meshPtr, IntPtr nodePtr)
		{
			// When the component is neither Lambert nor Phong this is IntPtr.Zero, and
			// PopulateMaterialData then sets nothing.
			IntPtr materialPtr = this.CreateFbxMaterial(materialComponent);
			PopulateMaterialData(materialComponent, materialPtr);
			SetFileTexture(this.exposedScene, materialPtr, nodePtr, materialComponent, this.ExportTask);

			NativeMethods.ExposeNode_AddMaterial(nodePtr, materialPtr);
		}

		protected override string GetFileExtension()
		{
			return ".fbx";
		}

		/// <summary>
		/// Converts pivot animation first, then exports with the extension removed from the path,
		/// so "out/model.fbx" is passed as "out/model". The version string is the enum name. A
		/// failed export throws IOException.
		/// </summary>
		protected override void SaveToFile(string filePath)
		{
			NativeMethods.CloneAnimator_ConvertPivotAnimation(this.exporterInstance, this.ExportTask.Options.Framerate, false);
			if (!NativeMethods.CloneAnimator_Export(
					this.exporterInstance, (int) this.ExportTask.Options.FbxFileFormat, Path.ChangeExtension(filePath, null), this.ExportTask.Options.FbxFileVersion.ToString(), false, false, false,
					(int)this.ExportTask.Options.Framerate
					, this.ExportTask.Options.EmbedTextures))
			{
				throw new IOException("Failed to save file " + this.ExportTask.FileName + ".fbx to path " + this.ExportTask.ExportDirectory);
			}

			if (this.ExportTask.Verbose)
				LogStdOut(this.logger, this.exposedScene);
		}

		private IntPtr CreateFbxMaterial(MaterialComponent materialComponent)
		{
			if (materialComponent.isLambert)
				return NativeMethods.ExposeSurfaceMaterialLambert_New(this.exposedScene, materialComponent.name);

			if (materialComponent.isPhong)
				return NativeMethods.ExposeSurfaceMaterialPhong_New(this.exposedScene, materialComponent.name);

			return IntPtr.Zero;
		}

		private static void PopulateMaterialData(MaterialComponent materialComponent, IntPtr materialPtr)
		{
			// Set Material with values from materialComponent
			if (materialComponent.isLambert)
			{
				NativeMethods.ExposeSurfaceMaterialLambert_SetAmbient(materialPtr, materialComponent.ambientColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialLambert_SetDiffuse(materialPtr, materialComponent.diffuseColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialLambert_SetEmissive(materialPtr, materialComponent.emissiveColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialLambert_SetTransparencyFactor(materialPtr, materialComponent.transparencyFactor);
			}
			else if (materialComponent.isPhong)
			{
				NativeMethods.ExposeSurfaceMaterialPhong_SetAmbient(materialPtr, materialComponent.ambientColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialPhong_SetDiffuse(materialPtr, materialComponent.diffuseColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialPhong_SetEmissive(materialPtr, materialComponent.emissiveColor.ToFbxColor());
				NativeMethods.ExposeSurfaceMaterialPhong_SetSpecular(materialPtr, materialComponent.specularColor.ToFbxColor());
				if (materialComponent.reflection is not null) {
					NativeMethods.ExposeSurfaceMaterialPhong_SetReflection(materialPtr, materialComponent.reflection);
				}
				NativeMethods.ExposeSurfaceMaterialPhong_SetTransparencyFactor(materialPtr, materialComponent.transparencyFactor);
				// Shininess and specular factor are both taken from specularFactor.
				NativeMethods.ExposeSurfaceMaterialPhong_SetShininess(materialPtr, materialComponent.specularFactor);
				NativeMethods.ExposeSurfaceMaterialPhong_SetSpecularFactor(materialPtr, materialComponent.specularFactor);
				NativeMethods.ExposeSurfaceMaterialPhong_SetReflectionFactor(materialPtr, materialComponent.reflectionFactor);
			}
		}
		/// <summary>
		/// Goes through every texture type and handles only the textures that exist in the
		/// component and whose file is on disk. Texture shading is set on the node, and each
		/// texture is created and bound to the matching material slot. MapTextureToAPIFunction
		/// throws for types outside its four cases.
		/// </summary>
		private void SetFileTexture(IntPtr exposedScene, IntPtr materialPtr, IntPtr nodePtr, MaterialComponent materialComponent, ExportTask exportTask)
		{
			var textureSet = false;
			foreach (TextureType type in new TextureTypeEnumerator())
			{
				if (materialComponent.textures.TryGetValue(type, out var texture))
				{
					if (File.Exists(texture.pathToFile))
					{
						if (textureSet == false)
							NativeMethods.SetShadingMode(nodePtr, FbxNode_EShadingMode.eTextureShading);

						IntPtr texturePtr = this.SetUpFileTexture(exposedScene, type, texture.pathToFile, exportTask);
						MapTextureToAPIFunction(
							materialPtr, texturePtr, materialComponent.isPhong,
							materialComponent.isLambert, type
						);
					}
				}
			}
		}

		/// <summary>
		/// Embedding keeps the given path, otherwise the file is copied next to the export and a
		/// relative path is used. The texture is named after its type and given a plain UV mapping
		/// with zero translation and rotation and a scale of 1.
		/// </summary>
		public IntPtr SetUpFileTexture(IntPtr scene, TextureType type, string texturePath, ExportTask exportTask)
		{
			string textureName;
			textureName = exportTask.Options.EmbedTextures ? texturePath : CopyTexture(texturePath, exportTask);
			IntPtr fileTexturePtr = NativeMethods.ExposeFbxFileTexture_New(scene, type.ToString());
			NativeMethods.ExposeFbxFileTexture_SetFileName(fileTexturePtr, textureName);
			NativeMethods.ExposeFbxFileTexture_SetTextureUse(fileTexturePtr, FbxTexture_ETextureUse.eStandard);
			NativeMethods.ExposeFbxFileTexture_SetMappingType(fileTexturePtr, FbxTexture_EMappingType.eUV);
			NativeMethods.ExposeFbxFileTexture_SetMaterialUse(fileTexturePtr, FbxFileTexture_EMaterialUse.eModelMaterial);
			NativeMethods.ExposeFbxFileTexture_SetSwapUV(fileTexturePtr, false);
			NativeMethods.ExposeFbxFileTexture_SetTranslation(fileTexturePtr, new float[2] { 0, 0 });
			NativeMethods.ExposeFbxFileTexture_SetScale(fileTexturePtr, new float[2] { 1, 1 });
			NativeMethods.ExposeFbxFileTexture_SetRotation(fileTexturePtr, new float[2] { 0, 0 });
			return fileTexturePtr;
		}

		/// <summary>
		/// Copies the file, overwriting any existing copy, into a folder named after the export
		/// file with an .fbm extension. For example, FileName "hero.fbx" and "skin.png" give the
		/// returned path "./hero.fbm/skin.png".
		/// </summary>
		private static string CopyTexture(string texturePath, ExportTask exportTask)
		{
			var exportDirectory = Path.GetFullPath(exportTask.ExportDirectory);
			var exportFile = exportTask.FileName;
			FileInfo file = new FileInfo(texturePath);
			string folderName = Path.ChangeExtension(exportFile, ".fbm");
			Directory.CreateDirectory(Path.Combine(exportDirectory, folderName));
			var copyPath = Path.Combine(exportDirectory, folderName, file.Name);
			IOHelper.Copy(texturePath, copyPath, true);

			return "./" + folderName + "/" + file.Name;
		}

		// Maps texture types to correct API function
		public static void MapTextureToAPIFunction(IntPtr surfaceMaterialPtr, IntPtr texturePtr, bool isPhong, bool isLambert, TextureType type)
		{
			switch (type)
			{
				case TextureType.Diffuse:
					NativeMethods.ExposeSurfMat_SetBaseTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
					break;
				case TextureType.Emissive:
					NativeMethods.ExposeSurfMat_SetEmissiveTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
					break;
				case TextureType.Normal:
					NativeMethods.ExposeSurfMat_SetNormalTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
					break;
				case TextureType.Specular:
					NativeMethods.ExposeSurfMat_SetSpecularTexture(surfaceMaterialPtr, texturePtr, isPhong, isLambert);
					break;
				// Any texture type without a mapped setter throws, which stops the material
				// export.
				default:
					throw new Exception("This texture type is not mapped to an API function");
			}
		}

		/// <summary>
		/// Sends normals as four doubles each with direct reference mode. The mapping is by polygon
		/// vertex when the normal count equals the triangle index count, and by control point
		/// otherwise; nothing is sent for null or empty normals.
		/// </summary>
		private void ExportMeshNormals(IntPtr instance, ulong nodeId, IMeshComponent mesh)
		{
			// Triangles are read before the normals check; the count here is the number of
			// triangle indices, not triangles.
			int controlPointCount = mesh.triangles.Length;
			Vector3[] normals = mesh.normals;

			if (normals == null || normals.Length == 0)
				return;

			// One normal per triangle corner is mapped by polygon vertex, otherwise by control point.
			if (normals.Length == controlPointCount)
			{
				double[] doubles = new double[controlPointCount * 4];
				for (int i = 0; i < controlPointCount; i++)
				{
					doubles[(i * 4) + 0] = normals[i].X;
					doubles[(i * 4) + 1] = normals[i].Y;
					doubles[(i * 4) + 2] = normals[i].Z;
				}

				NativeMethods.CloneAnimator_AppendNormalsToMeshAtNode(
					instance, nodeId, FbxLayerElement_EMappingMode.eByPolygonVertex,
					FbxLayerElement_EReferenceMode.eDirect, controlPointCount, doubles,
					null
				);
			}
			else
			{
				int normalsCount = normals.Length;

				double[] doubles = new double[normalsCount * 4];
				for (int i = 0; i < normalsCount; i++)
				{
					doubles[(i * 4) + 0] = normals[i].X;
					doubles[(i * 4) + 1] = normals[i].Y;
					doubles[(i * 4) + 2] = normals[i].Z;
				}

				NativeMethods.CloneAnimator_AppendNormalsToMeshAtNode(
					instance, nodeId, FbxLayerElement_EMappingMode.eByControlPoint,
					FbxLayerElement_EReferenceMode.eDirect, normalsCount, doubles,
					null
				);
			}
		}

		/// <summary>
		/// Sends UVs as two doubles each, using the same per-corner versus per-control-point rule
		/// as the normals, with the count given as doubles.Length / 2.
		/// </summary>
		private void ExportMeshUVs(IntPtr instance, ulong nodeId, IMeshComponent meshComponent)
		{
			int controlPointCount = meshComponent.triangles.Length;
			Vector2[] uvCoordinates = meshComponent.uv;

			if (uvCoordinates == null || uvCoordinates.Length == 0)
				return;

			// One uv coordinate per triangle corner is mapped by polygon vertex, otherwise by control point.
			if (uvCoordinates.Length == controlPointCount)
			{
				double[] doubles = new double[controlPointCount * 2];
				for (uint index = 0; index < controlPointCount; index++)
				{
					doubles[index * 2] = uvCoordinates[index].X;
					doubles[index * 2 + 1] = uvCoordinates[index].Y;
				}

				NativeMethods.CloneAnimator_AppendUVToMeshAtNode(
					instance, nodeId, FbxLayerElement_EMappingMode.eByPolygonVertex,
					FbxLayerElement_EReferenceMode.eDirect, doubles.Length / 2, doubles,
					null
				);
			}
			else
			{
				double[] doubles = new double[uvCoordinates.Length * 2];
				for (uint index = 0; index < uvCoordinates.Length; index++)
				{
					doubles[index * 2] = uvCoordinates[index].X;
					doubles[index * 2 + 1] = uvCoordinates[index].Y;
				}

				NativeMethods.CloneAnimator_AppendUVToMeshAtNode(
					instance, nodeId, FbxLayerElement_EMappingMode.eByControlPoint,
					FbxLayerElement_EReferenceMode.eDirect, doubles.Length / 2, doubles,
					null
				);
			}
		}

		/// <summary>
		/// Builds the per-bone skin data and flattens it bone by bone, so bone i's entries start
		/// after the sum of the earlier counts. For example, counts [2,1] give indices [a,b,c],
		/// where the first two belong to bone 0. The four-influence boneWeights are used when
		/// non-empty, boneWeights1 otherwise.
		/// </summary>
		private void GetVertexWeightMapping(IMeshComponent skinnedMesh, out ulong[] boneNodeNames, out int[] weightCounts, out int[] controlPointIndex, out double[] weights)
		{
			TransformComponent[] bones = skinnedMesh.bones;
			Dictionary<int, int> boneIndexToWeightCount = new();
			Dictionary<int, List<double>> boneIndexToWeights = new();
			Dictionary<int, List<int>> boneIndexToControlPointIdx = new();
			for (int boneIdx = 0; boneIdx < bones.Length; boneIdx++)
			{
				boneIndexToWeightCount[boneIdx] = 0;
				boneIndexToWeights[boneIdx] = new List<double>();
				boneIndexToControlPointIdx[boneIdx] = new List<int>();
			}

			// The returned array holds node ids in bone order, read from the mapping by
			// ConvertBonesToNames.
			boneNodeNames = this.ConvertBonesToNames(bones);
			if (skinnedMesh.boneWeights is { Length: > 0 })
			{
				BoneWeight[] boneWeights = skinnedMesh.boneWeights;
				this.WeightMappingHandleBoneWeights(bones.Length, boneWeights, boneIndexToWeightCount, boneIndexToWeights, boneIndexToControlPointIdx);
			}
			else
			{
				BoneWeight1[] boneWeights = skinnedMesh.boneWeights1;
				this.WeightMappingHandleBoneWeights1(
					bones.Length, boneWeights, boneIndexToWeightCount, boneIndexToWeights,
					boneIndexToControlPointIdx
				);
			}

			weightCounts = new int[bones.Length];
			List<int> indices = new();
			List<double> weightList = new();
			for (int i = 0; i < bones.Length; i++)
			{
				weightCounts[i] = boneIndexToWeightCount[i];
				indices.AddRange(boneIndexToControlPointIdx[i]);
				weightList.AddRange(boneIndexToWeights[i]);
			}

			controlPointIndex = indices.ToArray();
			weights = weightList.ToArray();
		}

		/// <summary>
		/// Treats entry i as control point i. For each of its four influences, it skips weights of
		/// zero or below and throws when the bone index is at or past the bone count.
		/// </summary>
		private void WeightMappingHandleBoneWeights(
			int bonesLength, BoneWeight[] boneWeights, Dictionary<int, int> boneIndexToWeightCount,
			Dictionary<int, List<double>> boneIndexToWeights, Dictionary<int, List<int>> boneIndexToControlPointIdx
		) {
			// Since the bone weights are per vertex and the vertices are the same as control points in FBX,
			// we should only collect the weight data per vertex, instead of fetching it for each triangle.
			HashSet<int> handledIndices = new();
			// These arrays are allocated once and overwritten for every vertex.
			var boneIndices = new int[4];
			var weightsArray = new float[4];
			for (int i = 0; i < boneWeights.Length; i++)
			{
				int controlPointIndex = i;
				if (handledIndices.Contains(controlPointIndex))
					continue;

				handledIndices.Add(controlPointIndex);

				boneIndices[0] = boneWeights[i].boneIndex0;
				boneIndices[1] = boneWeights[i].boneIndex1;
				boneIndices[2] = boneWeights[i].boneIndex2;
				boneIndices[3] = boneWeights[i].boneIndex3;

				weightsArray[0] = boneWeights[i].weight0;
				weightsArray[1] = boneWeights[i].weight1;
				weightsArray[2] = boneWeights[i].weight2;
				weightsArray[3] = boneWeights[i].weight3;

				for (int j = 0; j < boneIndices.Length; j++)
				{
					if (weightsArray[j] <= 0)
						continue;

					if (bonesLength <= boneIndices[j])
					{
						throw new Exception("No such bone with given index.");
					}

					boneIndexToWeightCount[boneIndices[j]] += 1;
					boneIndexToWeights[boneIndices[j]].Add(weightsArray[j]);
					boneIndexToControlPointIdx[boneIndices[j]].Add(controlPointIndex);
				}
			}
		}

		/// <summary>
		/// Same as the four-influence version, but each vertex has its own number of influences;
		/// the arrays are sized from indices and filled from weights.
		/// </summary>
		private void WeightMappingHandleBoneWeights1(
			int bonesLength, BoneWeight1[] boneWeights, Dictionary<int, int> boneIndexToWeightCount,
			Dictionary<int, List<double>> boneIndexToWeights, Dictionary<int, List<int>> boneIndexToControlPointIdx
		) {
			// Since the bone weights are per vertex and the vertices are the same as control points in FBX,
			// we should only collect the weight data per vertex, instead of fetching it for each triangle.
			HashSet<int> handledIndices = new();
			for (int i = 0; i < boneWeights.Length; i++)
			{
				int controlPointIndex = i;
				if (handledIndices.Contains(controlPointIndex))
					continue;

				handledIndices.Add(controlPointIndex);

				var boneIndices = new int[boneWeights[i].indices.Length];
				var weightsArray = new float[boneWeights[i].indices.Length];
				for (int k = 0; k < boneWeights[i].weights.Length; ++k)
				{
					boneIndices[k] = boneWeights[i].indices[k];
					weightsArray[k] = boneWeights[i].weights[k];
				}

				for (int j = 0; j < boneIndices.Length; j++)
				{
					if (weightsArray[j] <= 0)
						continue;

					if (bonesLength <= boneIndices[j])
					{
						throw new Exception("No such bone with given index.");
					}

					boneIndexToWeightCount[boneIndices[j]] += 1;
					boneIndexToWeights[boneIndices[j]].Add(weightsArray[j]);
					boneIndexToControlPointIdx[boneIndices[j]].Add(controlPointIndex);
				}
			}
		}

		/// <summary>
		/// Returns each bone entity's mapped node id in bone order, with 0 for any bone that has no
		/// node.
		/// </summary>
		private ulong[] ConvertBonesToNames(TransformComponent[] bones)
		{
			ulong[] boneNodeNames = new ulong[bones.Length];
			for (int i = 0; i < bones.Length; i++)
			{
				boneNodeNames[i] = this.GetMappedEntityId(bones[i].entity);
			}

			return boneNodeNames;
		}

		/// <summary>
		/// Private component that carries the replacement node name set in ApplyHierachyChanges and
		/// read in CreateNode. The name defaults to an empty string, and reading FriendlyName
		/// throws NotSupportedException.
		/// </summary>
		private class NameReplacementComponent : EntityComponent {
			public override string FriendlyName => throw new NotSupportedException();
			public string ReplacementName { get; set; } = string.Empty;
		}
	}
}
