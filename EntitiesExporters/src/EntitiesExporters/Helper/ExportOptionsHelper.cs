using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Exporters;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using EntitiesExporters.Export;
using EntitiesExporters.Exporters.Enumerables;

namespace EntitiesExporters.Helper
{
    /// <summary>
    /// The rules behind the export options: what each skeleton preset sets, which skeleton a
    /// target retargets onto, and which exporter a format uses.
    /// </summary>
    public static class ExportOptionsHelper
    {
        /// <summary>The skeleton settings a preset stands for.</summary>
        public readonly struct SkeletonPresetValues
        {
            public ExportSkeletonTarget SkeletonTarget { get; }
            public ExportSkeletonNamingSet NamingSet { get; }
            public ExportSkeletonPose RestPose { get; }
            public ExportSkeletonPose ReferencePose { get; }

            public SkeletonPresetValues(ExportSkeletonTarget skeletonTarget, ExportSkeletonNamingSet namingSet,
                ExportSkeletonPose restPose, ExportSkeletonPose referencePose)
            {
                SkeletonTarget = skeletonTarget;
                NamingSet = namingSet;
                RestPose = restPose;
                ReferencePose = referencePose;
            }
        }

        /// <summary>
        /// The values follow each preset's description in ExportOptionsPresetEnumerable: the spine
        /// count picks the skeleton, the naming picks the naming set, and the UE presets use their
        /// mannequin's A-pose. Custom has no values of its own.
        /// </summary>
        public static SkeletonPresetValues GetSkeletonPresetValues(ExportSkeletonPreset preset)
        {
            switch (preset)
            {
                case ExportSkeletonPreset.Default:
                    return new SkeletonPresetValues(ExportOptions.DEFAULT_SKELETON_TARGET, ExportOptions.DEFAULT_SKELETON_NAMING_SET,
                        ExportOptions.DEFAULT_SKELETON_REST_POSE, ExportOptions.DEFAULT_SKELETON_REFERENCE_POSE);
                case ExportSkeletonPreset.HumanIK:
                    return new SkeletonPresetValues(ExportSkeletonTarget.Stickton4Spines, ExportSkeletonNamingSet.HumanIK,
                        ExportSkeletonPose.TPose, ExportSkeletonPose.TPose);
                case ExportSkeletonPreset.Mixamo:
                    return new SkeletonPresetValues(ExportSkeletonTarget.Stickton3Spines, ExportSkeletonNamingSet.Mixamo,
                        ExportSkeletonPose.TPose, ExportSkeletonPose.TPose);
                case ExportSkeletonPreset.UE4:
                    return new SkeletonPresetValues(ExportSkeletonTarget.MannequinUE4, ExportSkeletonNamingSet.UE,
                        ExportSkeletonPose.APoseUE4, ExportSkeletonPose.APoseUE4);
                case ExportSkeletonPreset.UE5:
                    return new SkeletonPresetValues(ExportSkeletonTarget.MannyUE5, ExportSkeletonNamingSet.UE,
                        ExportSkeletonPose.APoseUE5, ExportSkeletonPose.APoseUE5);
                case ExportSkeletonPreset.Biped:
                    return new SkeletonPresetValues(ExportSkeletonTarget.Stickton3Spines, ExportSkeletonNamingSet.Biped,
                        ExportSkeletonPose.TPose, ExportSkeletonPose.TPose);
                case ExportSkeletonPreset.IClone:
                    return new SkeletonPresetValues(ExportSkeletonTarget.Stickton3Spines, ExportSkeletonNamingSet.HumanIK,
                        ExportSkeletonPose.RelaxTPose, ExportSkeletonPose.RelaxTPose);
                default:
                    throw new NotImplementedException(preset.ToString());
            }
        }

        /// <summary>The first preset, in table order, that the format supports; Default when none does.</summary>
        public static ExportSkeletonPreset GetDefaultSkeletonPreset(ExportFormats format)
        {
            foreach (var preset in new ExportOptionsPresetEnumerable(format).GetSupportedSkeletonPresets())
            {
                return preset;
            }

            return ExportOptions.DEFAULT_SKELETON_PRESET;
        }

        /// <summary>
        /// A new world holding the skeleton the target retargets onto, or null when the target
        /// needs no retargeting (Newton) or has no skeleton of its own.
        /// </summary>
        public static WorldBase GetSkeletonRetargetingWorld(ExportSkeletonTarget target)
        {
            switch (target)
            {
                case ExportSkeletonTarget.Stickton3Spines:
                    return EntityFactory.LoadStickton3World();
                case ExportSkeletonTarget.Stickton4Spines:
                    return EntityFactory.LoadStickton4World();
                case ExportSkeletonTarget.MannequinUE4:
                    return EntityFactory.LoadMannequinWorld();
                case ExportSkeletonTarget.MannyUE5:
                    return EntityFactory.LoadMannyWorld();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether the target skeleton takes the source's bone lengths. The Stickton skeletons
        /// stretch; the UE mannequins keep their own proportions.
        /// </summary>
        public static bool IsStretchable(ExportSkeletonTarget target)
        {
            return target is ExportSkeletonTarget.Newton or ExportSkeletonTarget.Stickton3Spines or ExportSkeletonTarget.Stickton4Spines;
        }

        /// <summary>
        /// Rotations are written relative to a rest pose unless the rest pose is the embedded one.
        /// </summary>
        public static bool UsePreRotations(ExportOptions options)
        {
            return options.RestPose != ExportSkeletonPose.Embedded;
        }

        public static Guid[] ToGuids(IEnumerable<Entity> entities)
        {
            return entities.Select(entity => entity.guid).ToArray();
        }

        /// <summary>The exporter that writes the options' format; throws for a format with no exporter.</summary>
        public static ExporterEnum ToExporterEnum(this ExportOptions options)
        {
            switch (options.Format)
            {
                case ExportFormats.FBX: return ExporterEnum.FbxExporter;
                case ExportFormats.BVH: return ExporterEnum.BvhExporter;
                case ExportFormats.GLTF: return ExporterEnum.GLTFExporter;
                case ExportFormats.CSV: return ExporterEnum.CSVExporter;
                default: throw new NotSupportedException($"No exporter writes {options.Format}");
            }
        }
    }
}
