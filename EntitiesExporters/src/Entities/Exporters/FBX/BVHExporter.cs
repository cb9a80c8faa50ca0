/*
 * Writes a skeleton as a BVH text file: a HIERARCHY section of joints with offsets and rotation
 * channels, followed by a MOTION section with one line of channel values per frame. Frame lines
 * build up in _motionBuilder through AddTransformReferencePose, AnimationPrepare and AddFrame, and
 * SaveToFile appends that buffer after the hierarchy, so motion has to be collected before the
 * file is saved. The hierarchy, pre-rotation and motion walks all skip mesh entities and collapse
 * unmapped names the same way, so each frame's values line up with the declared channels. With
 * pre-rotations enabled, rest rotations are captured once per joint and each frame's rotation is
 * written relative to them.
 */
using Entities.Components;
using Entities.Enumerators.Hierarchy;
using EntitiesExporters.Helper;
using EntityMathematics.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Entities.Exporters.FBX
{
	public class BVHExporter : ExporterBase
	{
		public BVHExporter(Serilog.ILogger logger) : base(logger)
		{
		}

		public const float SPACE_SCALE = 1f;
		private const float UNITS_SCALE = 100f;

		private enum RotationOrder
		{
			XYZ, XZY, YXZ, YZX, ZYX, ZXY
		}

		private StringBuilder _motionBuilder;

		/// <summary>
		/// Model rotation of each mapped joint, keyed by guid, captured at the first definition
		/// pose; only filled when pre-rotations are enabled, and read by WriteNodeTransform for
		/// every written joint.
		/// </summary>
		private Dictionary<Guid, Quaternion> _modelRestRotations;
		private Dictionary<Guid, Quaternion> _modelRestRotationsInv;
		private Guid _headEntityGuid;

		/// <summary>
		/// No assignment to this field exists in the class, so it keeps the default XYZ (index 0).
		/// </summary>
		private readonly RotationOrder _globalRotationOrder;
		private bool _usePreRotations;

		/// <summary>
		/// Each row gives the axis indices (0 = X, 1 = Y, 2 = Z) in channel order for the
		/// RotationOrder value at the same position; e.g. YZX is row 3, {1, 2, 0}, which declares
		/// "Yrotation Zrotation Xrotation" and writes Euler values in that same order.
		/// </summary>
		private static readonly int[][] s_rotationOrderMapping = new int[][]
		{
			new[] { 0, 1, 2 },
			new[] { 0, 2, 1 },
			new[] { 1, 0, 2 },
			new[] { 1, 2, 0 },
			new[] { 2, 1, 0 },
			new[] { 2, 0, 1 },
		};

		private static readonly string[] s_rotationOrderNames = new string[]
		{
			"Xrotation",
			"Yrotation",
			"Zrotation",
		};

		private EntitiesExporters.Export.ExportSkeletonPose _skeletonPose;

		protected override void InitializeExport(Persistence.World world)
		{
			base.InitializeExport(world);

			_motionBuilder = new StringBuilder();

			_modelRestRotations = new Dictionary<Guid, Quaternion>();
			_modelRestRotationsInv = new Dictionary<Guid, Quaternion>();

			_headEntityGuid = Guid.Empty;

			_usePreRotations = ExportOptionsHelper.UsePreRotations(ExportTask.Options);
		}

		protected override string GetFileExtension()
		{
			return ".bvh";
		}

		protected override void SaveToFile(string filePath)
		{
			if (ExportTask.EntityGuidsToExport == null) throw new NullReferenceException("EntityGuidsToExport");

			var charIndex = 0;
			foreach (Entity item in new AllEntitiesWithIdsInWorldEnumerable(worldToExport, ExportTask.EntityGuidsToExport))
			{
				// charIndex advances only when a root entity is found, so it counts characters
				// rather than listed entities.
				if (GetExportRootEntity(out Entity entity, item, charIndex)) charIndex++;
				if (entity == null || entity.childCount == 0) throw new ArgumentException("Entity for BVH export is not found");
				WriteBVH(filePath, entity);
			}
		}

		/// <summary>
		/// Poses the skeleton with _skeletonPose and returns the joint the BVH root starts from:
		/// the entity's first child, or the humanoid hip when a HumanoidComponent exists. For the
		/// Biped preset the definition step only zeroes finger rotations, while other steps force a
		/// T-pose. Also records the head guid that MakeEndSite uses.
		/// </summary>
		private Entity PrepareReferencePoseAndGetRootEntity(Entity entity, EntitiesExporters.Export.ExportSkeletonPreset skeletonPreset, bool isDefinitionStep = false)
		{
			if (entity.childCount == 0) return null;
			Entity rootEntity = entity.children[0];

			HumanoidComponent humanoid = entity.root.GetComponentInChildren<HumanoidComponent>();
			if (humanoid != null)
			{
				PutSkeletonInATargetPose(humanoid, _skeletonPose);
				if (skeletonPreset == EntitiesExporters.Export.ExportSkeletonPreset.Biped)
				{
					if (isDefinitionStep == false)
					{
						humanoid.MakeABipedTPose();
					}
					else
					{
						humanoid.ZeroRotationsOnFingers();
					}
				}

				rootEntity = humanoid.hip.entity;
				_headEntityGuid = humanoid.head.entity?.guid ?? Guid.Empty;
			}

			return rootEntity;
		}

		private void WriteBVH(string fileName, Entity entity)
		{
			if (entity.childCount == 0) return;

			// Passing true as the definition step zeroes fingers rather than applying a T-pose, so
			// the offsets come from the skeleton as posed by _skeletonPose.
			Entity rootEntity = PrepareReferencePoseAndGetRootEntity(entity, ExportTask.Options.SkeletonPreset, isDefinitionStep: true);

			StringBuilder builder = new StringBuilder();
			builder.AppendLine("HIERARCHY").AppendLine("ROOT " + GetMappedEntityName(rootEntity)).AppendLine("{");

			// With pre-rotations the offset is a model position. Children below subtract the
			// position passed in as the root, so their offsets are measured from the parent's
			// model position instead of from local space.
			Vector3 rootOffset = _usePreRotations ? rootEntity.transform.modelPosition : rootEntity.transform.localPosition;
			int rotationOrderIndex = (int)_globalRotationOrder;

			// X is negated here and in every offset and root position, mirroring that axis; e.g. a
			// model position of (0.1, 0.5, 0) is written as "OFFSET -10.0000 50.0000 0.0000".
			Make3Values(builder, "  OFFSET ", UNITS_SCALE * -rootOffset.X, UNITS_SCALE * rootOffset.Y, UNITS_SCALE * rootOffset.Z);
			builder.AppendLine().Append("  CHANNELS 6 Xposition Yposition Zposition")
				   .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][0]])
				   .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][1]])
				   .AppendLine(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][2]]);

			foreach (var item in rootEntity.children)
			{
				WriteHierarchyNodeRecursive(builder, rootEntity, item, rootOffset, 2);
			}
			builder.AppendLine("}").Append(_motionBuilder.ToString());
			File.WriteAllText(fileName, builder.ToString());
		}

		/// <summary>
		/// Mesh entities are dropped with their whole subtree. An entity without a mapped name is
		/// not written: only its first child is followed, keeping the same parent and rootPosition,
		/// and a leaf becomes an End Site. Mapped entities become JOINT blocks, and their children
		/// are measured from this joint's model position.
		/// </summary>
		private void WriteHierarchyNodeRecursive(StringBuilder builder, Entity parentEntity, Entity entity, Vector3 rootPosition, int offsetLevel)
		{
			var meshComponent = entity.GetComponentWithInterface<IMeshComponent>();
			if (meshComponent != null)
			{
				return;
			}

			if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out string correctName))
			{
				if (entity.childCount > 0)
				{
					WriteHierarchyNodeRecursive(builder, parentEntity, entity.children[0], rootPosition, offsetLevel);
				}
				else
				{
					MakeEndSite(builder, entity, rootPosition, offsetLevel);
				}
			}
			else
			{
				MakeTab(builder, offsetLevel);
				builder.AppendLine("JOINT " + correctName);
				MakeTab(builder, offsetLevel); builder.AppendLine("{");

				Vector3 offset = _usePreRotations ? entity.transform.modelPosition - rootPosition : entity.transform.localPosition;
				int rotationOrderIndex = (int)_globalRotationOrder;

				MakeTab(builder, offsetLevel + 2);
				Make3Values(builder, "OFFSET ", UNITS_SCALE * -offset.X, UNITS_SCALE *  offset.Y, UNITS_SCALE * offset.Z);
				builder.AppendLine();

				MakeTab(builder, offsetLevel + 2);
				builder.Append("CHANNELS 3")
					   .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][0]])
					   .Append(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][1]])
					   .AppendLine(" " + s_rotationOrderNames[s_rotationOrderMapping[rotationOrderIndex][2]]);

				if (entity.childCount > 0)
				{
					foreach (var item in entity.children)
					{
						WriteHierarchyNodeRecursive(builder, entity, item, entity.transform.modelPosition, offsetLevel + 2);
					}
				}
				else
				{
					// A mapped leaf gets an End Site computed with the same rootPosition as the
					// joint, which indents it one level deeper.
					MakeEndSite(builder, entity, rootPosition, offsetLevel + 2);
				}

				MakeTab(builder, offsetLevel); builder.AppendLine("}");
			}
		}

		private void MakeEndSite(StringBuilder builder, Entity entity, Vector3 rootPosition, int offsetLevel)
		{
			Vector3 offset = _usePreRotations ? entity.transform.modelPosition - rootPosition : entity.transform.localPosition;

			// Use fingers and head to normalize pose
			float unitValue = entity.guid == _headEntityGuid ? 2f : 0.5f;

			MakeTab(builder, offsetLevel); builder.AppendLine("End Site");
			MakeTab(builder, offsetLevel); builder.AppendLine("{");
			MakeTab(builder, offsetLevel + 2);

			Make3Values(builder, "OFFSET ", unitValue * UNITS_SCALE * -offset.X, unitValue * UNITS_SCALE * offset.Y, unitValue * UNITS_SCALE * offset.Z);
			builder.AppendLine();

			MakeTab(builder, offsetLevel); builder.AppendLine("}");
		}

		/// <summary>
		/// Invariant culture keeps '.' as the decimal separator whatever the machine locale, and
		/// the fixed four decimals avoid exponent notation.
		/// </summary>
		private void Make3Values(StringBuilder builder, string prefix, float x, float y, float z)
		{
			builder.Append(prefix)
				   .Append(x.ToString("0.0000", CultureInfo.InvariantCulture)).Append(" ")
				   .Append(y.ToString("0.0000", CultureInfo.InvariantCulture)).Append(" ")
				   .Append(z.ToString("0.0000", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Writes offsetLevel spaces (not tab characters); each nesting level adds two.
		/// </summary>
		private void MakeTab(StringBuilder builder, int offsetLevel)
		{
			char[] tabs = new char[offsetLevel];
			for (int i = 0; i < offsetLevel; i++)
			{
				tabs[i] = ' ';
			}

			builder.Append(tabs);
		}

		/// <summary>
		/// The first AnimationBegin call runs as the definition step and captures rest rotations
		/// from the rest pose. The second poses the skeleton in the reference pose, and the frame
		/// then written at zero time stores its values. _skeletonPose is set back to the rest pose,
		/// which WriteBVH later uses for the hierarchy offsets.
		/// </summary>
		protected override void AddTransformReferencePose(Entity rootEntity, EntityTypes.Time zeroTime)
		{
			_skeletonPose = ExportTask.Options.RestPose;
			AnimationBegin(rootEntity, 0);
			_skeletonPose = ExportTask.Options.ReferencePose;
			AnimationBegin(rootEntity, 0);

			_skeletonPose = ExportTask.Options.RestPose;
			AddFrame(rootEntity, zeroTime.GetSeconds(), 0);
		}

		protected override void AnimationPrepare(int startFrame, int numberOfFrames, EntityTypes.TimeFrameRate frameRate)
		{
			// Frames added before this call, such as the reference frame, are held here so the
			// MOTION header can go in front of them.
			string frames = _motionBuilder.ToString();

			_motionBuilder.Clear();
			// No newline follows Frame Time because every AddFrame call starts its line with
			// AppendLine.
			_motionBuilder.AppendLine("MOTION").AppendLine($"Frames: {numberOfFrames}").Append("Frame Time: ").Append(frameRate.invRate.ToString("0.000000", CultureInfo.InvariantCulture));

			if (frames.Length > 0) _motionBuilder.Append(frames);
		}

		protected override void AnimationBegin(Entity rootEntity, int numberOfKeys)
		{
			if (rootEntity.childCount == 0) return;

			// The definition flag is true only while no rest rotations are stored; without
			// pre-rotations the dictionary stays empty, so every call counts as a definition step.
			Entity entity = PrepareReferencePoseAndGetRootEntity(rootEntity, ExportTask.Options.SkeletonPreset, _modelRestRotations.Count == 0);
			if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out _)) return;

			if (_modelRestRotations.Count > 0) return; // Want to capture preRotation once during test animation

			AddEntityToPreRotations(entity);
			foreach (var item in entity.children)
			{
				AddPreRotationRecursive(item);
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated guid, which is why AnimationBegin fills the maps
		/// only once.
		/// </summary>
		private void AddEntityToPreRotations(Entity entity)
		{
			if (_usePreRotations)
			{
				_modelRestRotations.Add(entity.guid, entity.transform.modelRotation);
				_modelRestRotationsInv.Add(entity.guid, entity.transform.modelRotation.Invert());
			}
		}

		/// <summary>
		/// Follows the same skip and first-child rules as WriteHierarchyNodeRecursive so that every
		/// joint written later has a rest rotation entry; a joint missing from the maps would make
		/// WriteNodeTransform throw KeyNotFoundException.
		/// </summary>
		private void AddPreRotationRecursive(Entity entity)
		{
			var meshComponent = entity.GetComponentWithInterface<IMeshComponent>();
			if (meshComponent != null)
			{
				return;
			}

			if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out string correctName))
			{
				if (entity.childCount > 0)
				{
					AddPreRotationRecursive(entity.children[0]);
				}
			}
			else
			{
				AddEntityToPreRotations(entity);
				foreach (var item in entity.children)
				{
					AddPreRotationRecursive(item);
				}
			}
		}

		/// <summary>
		/// Picks the root the same way as PrepareReferencePoseAndGetRootEntity but does not re-pose
		/// the skeleton, so it records the transforms as they are at this time.
		/// </summary>
		protected override void AddFrame(Entity rootEntity, double time, int frameIndex)
		{
			if (rootEntity.childCount == 0) return;

			Entity entity = rootEntity.children[0];
			HumanoidComponent humanoid = entity.root.GetComponentInChildren<HumanoidComponent>();
			if (humanoid != null) entity = humanoid.hip.entity;

			if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out string correctName)) return;

			_motionBuilder.AppendLine();
			// Only the root writes a position, giving it 6 values to match its "CHANNELS 6"; each
			// joint after it adds 3.
			WriteNodeTransform(_motionBuilder, null, entity, Quaternion.Identity, true);
			foreach (var item in entity.children)
			{
				WriteMotionNodeRecursive(_motionBuilder, entity, item);
			}
		}

		private void WriteMotionNodeRecursive(StringBuilder builder, Entity parentEntity, Entity entity)
		{
			var meshComponent = entity.GetComponentWithInterface<IMeshComponent>();
			if (meshComponent != null)
			{
				return;
			}

			if (!TryGetEntityMappedNameOrDefault(entity, entity.name, out string correctName))
			{
				if (entity.childCount > 0)
				{
					WriteMotionNodeRecursive(builder, parentEntity, entity.children[0]);
				}
			}
			else
			{
				// The parent's current model rotation is inverted here so WriteNodeTransform can
				// remove the parent's animated rotation and add back its rest rotation.
				Quaternion parentRotationInv = parentEntity != null ? parentEntity.transform.modelRotation.Invert() : Quaternion.Identity;
				WriteNodeTransform(_motionBuilder, parentEntity, entity, parentRotationInv, false);
				foreach (var item in entity.children)
				{
					WriteMotionNodeRecursive(builder, entity, item);
				}
			}
		}

		private void WriteNodeTransform(StringBuilder builder, Entity parentEntity, Entity entity, Quaternion parentRotationInv, bool useTranslation)
		{
			if (useTranslation)
			{
				// Root Entity position is not pre-rotated for two reasons.
				// First, it is used to handle translation and main transforms of actor. Pre-rotated data is not as easy to use in this case.
				// Second, there is no one IK/FK to preserve information about how this node should be pre-rotated. Bones do not have this behaviour.
				double[] localPosition = FBXExporterHelper.PositionToDouble(entity.transform.localPosition);
				// PositionToDouble already scales by 100, the same factor as the hierarchy offsets,
				// so the root position in each frame takes factor 1, not UNITS_SCALE again.
				Make3Values(builder, "", (float)(1.0 * -localPosition[0]), (float)(1.0 * localPosition[1]), (float)(1.0 * localPosition[2]));
				builder.Append(" ");
			}

			Quaternion transformedRotation = entity.transform.localRotation;
			if (_usePreRotations)
			{
				if (parentEntity != null)
				{
					// Builds restParent * currentParent⁻¹ * currentChild * restChild⁻¹: the
					// child's change from its own rest rotation, expressed in the parent's rest
					// frame. At the rest pose this reduces to identity.
					transformedRotation = _modelRestRotations[parentEntity.guid] * parentRotationInv * entity.transform.modelRotation * _modelRestRotationsInv[entity.guid];
				}
				else
				{
					transformedRotation = entity.transform.modelRotation * _modelRestRotationsInv[entity.guid];
				}
			}

			// Negating X and W matches the mirrored X axis used for positions and offsets before
			// Euler angles are extracted.
			double[] localRotation = FBXExporterHelper.RotationToDouble(new Quaternion(-1f * transformedRotation.X, transformedRotation.Y, transformedRotation.Z, -1f * transformedRotation.W));

			int rotationOrderIndex = (int)_globalRotationOrder;
			// Uses the same mapping row as the CHANNELS lines, so the values come out in the
			// declared axis order.
			Make3Values(builder, "", (float)localRotation[s_rotationOrderMapping[rotationOrderIndex][0]], (float)localRotation[s_rotationOrderMapping[rotationOrderIndex][1]], (float)localRotation[s_rotationOrderMapping[rotationOrderIndex][2]]);
			builder.Append(" ");
		}

		protected override void AnimationEnd(Entity entity)
		{
		}

		public void DebugFileData()
		{
			string data = File.ReadAllText(Path.ChangeExtension(ExportTask.FilePath, GetFileExtension()));
			logger.Information("Declared Nodes Count:" + GetDeclaredNodes(data));
			logger.Information("Declared Channel Count:" + GetDeclaredChannels(data));
			logger.Information("Written Count:" + GetWrittenChannels(data));
		}

		/// <summary>
		/// A file counts as valid when the summed CHANNELS declarations equal the number of values
		/// on one frame line; e.g. a root and two joints declare 6 + 3 + 3 = 12.
		/// </summary>
		public static bool IsValidFile(string filePath)
		{
			string data = File.ReadAllText(filePath);
			int declared = GetDeclaredChannels(data);
			int written = GetWrittenChannels(data);

			return declared == written;
		}

		/// <summary>
		/// A frame line has a space after every value (within triples and after each triple), so
		/// its space count equals its value count. Minus signs and decimal points add no spaces. A
		/// file with fewer than three lines makes the index negative and throws.
		/// </summary>
		private static int GetWrittenChannels(string data)
		{
			string[] lines = Regex.Split(data, "\n");
			// Counts space characters on the third line from the end as the number of written
			// channels. This only matches output that separates values with spaces.
			int spaceCount = lines[lines.Length - 3].Count(x => x == ' ');

			return spaceCount;
		}

		private static int GetDeclaredChannels(string data)
		{
			// Each match runs from CHANNEL to the first digit. The parse expects the text
			// "CHANNELS" followed by a space; any other separator makes int.Parse throw.
			var matches = Regex.Matches(data, "(CHANNEL.*?[0-9])");
			int declaredChannel = 0;

			for (int i = 0; i < matches.Count; i++)
			{
				var match = matches[i].Value;
				declaredChannel += int.Parse(match.Replace("CHANNELS ", ""));
			}

			return declaredChannel;
		}

		private static int GetDeclaredNodes(string data)
		{
			// Only the root and JOINT blocks declare channels and End Sites do not, so this counts
			// the root plus every joint.
			var matches = Regex.Matches(data, "(CHANNEL.*?[0-9])");
			return matches.Count;
		}
	}
}
