/*
 * Builds the option lists shown for export settings as sequences of ExportOptionAttribute entries.
 * One class turns every value of a given enum type into an entry, and another turns a fixed set of
 * frame rates into entries and reports their bounds. Four classes each hold a static table that
 * maps an enum key to an ExportOptionPresetInfo. An instance built with an export format yields
 * only the entries whose supported formats include that format; an instance built without one
 * yields every entry. Static helpers look up the info for a key, or find the key whose display
 * name matches a string, falling back to a fixed default.
 */
using System.Collections.Generic;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using Entities.Extensions;
using Serilog;
using System;

namespace Entities.Exporters {
    /// <summary>
    /// The list is produced lazily: Enum.GetValues runs again each time enumeration starts.
    /// </summary>
    public class ExportOptionsEnumerable : IEnumerable<ExportOptionAttribute> {
        private readonly Type _enumType;

        public IEnumerator<ExportOptionAttribute> GetEnumerator() {
            foreach (Enum value in Enum.GetValues(_enumType)) {
                ExportOptionAttribute exportOption = value.GetExportOptionInfo();
                // When a value carries no export option info, an entry is made from its
                // description, with false in the argument where ExportOptionPresetInfo passes
                // isAdvanced.
                yield return exportOption ?? new ExportOptionAttribute(value.GetDescription(), false);
            }
        }

        /// <summary>
        /// The type is not checked here. A non-enum type only fails when enumeration starts,
        /// because Enum.GetValues then throws ArgumentException inside the iterator.
        /// </summary>
        public ExportOptionsEnumerable(Type enumType) {
            _enumType    = enumType;
        }
        
        /// <summary>
        /// The non-generic enumerator forwards to the typed one, so both kinds of foreach see the
        /// same sequence.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public class ExportOptionsFpsEnumerable : IEnumerable<ExportOptionAttribute> {
        /// <summary>
        /// Keep this array sorted in ascending order, because GetMinValue and GetMaxValue read its
        /// first and last elements. With these values they return 12 and 100.
        /// </summary>
        private static readonly float[] s_fpsValues = new [] { 12f, 24f, 25f, 30f, 50f, 60f, 100f };

        public IEnumerator<ExportOptionAttribute> GetEnumerator() {
            foreach (float value in s_fpsValues) {
                // Each entry's text is the float's ToString, so 24f becomes "24".
                yield return new ExportOptionAttribute(value.ToString(), false);
            }
        }

        public static float GetMinValue() {
            return s_fpsValues[0];
        }

        public static float GetMaxValue() {
            return s_fpsValues[s_fpsValues.Length - 1];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The display name lives in the base attribute and is what the GetExportPreset methods compare
    /// against.
    /// </summary>
    public class ExportOptionPresetInfo : ExportOptionAttribute {
        public string Tooltip { get; private set; }
        public bool IsStretchable { get; private set; }
        public ExportFormats[] FormatsSupported { get; private set; }

        /// <summary>
        /// The enumerables search formatsSupported with Array.IndexOf, which throws
        /// ArgumentNullException on a null array, so pass an array even if it is empty.
        /// </summary>
        public ExportOptionPresetInfo(string name, ExportFormats[] formatsSupported, string tooltip = "", bool isStretchable = false, bool isAdvanced = false) : base(name, isAdvanced) {
            this.Tooltip = tooltip;
            this.IsStretchable = isStretchable;
            this.FormatsSupported = formatsSupported;
        }
    }

    public class ExportOptionsPresetEnumerable : IEnumerable<ExportOptionPresetInfo> {
        /// <summary>
        /// Display names must be unique for GetExportPreset to map a name back to its key. Only
        /// Default lists CSV, and only Biped lacks FBX and GLTF. With a GLTF filter, seven of the
        /// eight entries pass. The readonly modifier only stops the field from being reassigned;
        /// the dictionary itself can still be changed.
        /// </summary>
        public static readonly Dictionary<ExportSkeletonPreset, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonPreset, ExportOptionPresetInfo>() {
            { ExportSkeletonPreset.Default, new ExportOptionPresetInfo("Default", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF, ExportFormats.CSV }, "4 spine bones, Jalvorix Newton naming and with scaling", isStretchable: true) },
            { ExportSkeletonPreset.HumanIK, new ExportOptionPresetInfo("HumanIK", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "4 spine bones, HumanIK naming and without scaling", isStretchable: true) },
            { ExportSkeletonPreset.Mixamo, new ExportOptionPresetInfo("Mixamo", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "3 spine bones, HumanIK naming and without scaling", isStretchable: true) },
            { ExportSkeletonPreset.UE4, new ExportOptionPresetInfo("Mannequin (UE4)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "3 spine bones, UE4 Mannequin naming and reference pose") },
            { ExportSkeletonPreset.UE5, new ExportOptionPresetInfo("Manny (UE5)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "5 spine bones, UE5 Manny naming and reference pose") },
            { ExportSkeletonPreset.Biped, new ExportOptionPresetInfo("3ds Max Biped", new[] { ExportFormats.BVH }, "3 spine bones, 3ds Max biped naming", isStretchable: true) },
            { ExportSkeletonPreset.IClone, new ExportOptionPresetInfo("iClone", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "3 spine bones, HumanIK naming and without scaling", isStretchable: true) },
            { ExportSkeletonPreset.Custom, new ExportOptionPresetInfo("Custom", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Custom skeleton preset settings", isStretchable: true, isAdvanced: true)},
        };

        /// <summary>
        /// A null value means no filtering; only the parameterless constructor leaves it null.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        public ExportOptionsPresetEnumerable(ExportFormats exportFormat) {
            _exportFormat = exportFormat;
        }
        public ExportOptionsPresetEnumerable() {
            _exportFormat = null;
        }


        /// <summary>
        /// The indexer throws KeyNotFoundException for an enum value that has no row in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo(ExportSkeletonPreset preset) {
                    return presetInfos[preset];
        }
        /// <summary>
        /// Performs a linear, case-sensitive comparison against each display name. "Manny (UE5)"
        /// returns UE5, while "manny (ue5)", an unknown name or null returns Default.
        /// </summary>
        public static ExportSkeletonPreset GetExportPreset(string presetName) {
            foreach(ExportSkeletonPreset key in presetInfos.Keys) {
                if (presetInfos[key].Name == presetName)
                    return key;
            }

            return ExportSkeletonPreset.Default;
        }

        /// <summary>
        /// Uses the same filter as GetEnumerator over the same table, so, as long as the table is
        /// not changed between the two calls, the keys line up one-to-one with the yielded info
        /// entries.
        /// </summary>
        public IEnumerable<ExportSkeletonPreset> GetSupportedSkeletonPresets() {
            foreach (KeyValuePair<ExportSkeletonPreset, ExportOptionPresetInfo> kvp in presetInfos) {
                // A key passes when its format array contains the filter format anywhere, or when
                // there is no filter.
                if (this._exportFormat == null || Array.IndexOf(kvp.Value.FormatsSupported, this._exportFormat) >= 0)
                    yield return kvp.Key;
            }
        }
        /// <summary>
        /// With CSV, only the Default entry is yielded. With BVH, all eight entries are yielded,
        /// because every preset lists BVH.
        /// </summary>
        public IEnumerator<ExportOptionPresetInfo> GetEnumerator() {
            foreach (ExportOptionPresetInfo option in presetInfos.Values) {
                if (this._exportFormat == null || Array.IndexOf(option.FormatsSupported, this._exportFormat) >= 0)
                    yield return option;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public class ExportSkeletonNamingSetEnumerable : IEnumerable<ExportOptionPresetInfo> {
        /// <summary>
        /// These names are also the lookup keys for GetExportPreset. Only "3ds Max Biped" allows
        /// BVH alone, and Jalvorix Newton naming is left out when filtering for BVH.
        /// </summary>
        public static readonly Dictionary<ExportSkeletonNamingSet, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonNamingSet, ExportOptionPresetInfo>() {
            { ExportSkeletonNamingSet.Default, new ExportOptionPresetInfo("Jalvorix Newton", new[] { ExportFormats.FBX, ExportFormats.GLTF }, "Jalvorix Newton skeleton naming convention") },
            { ExportSkeletonNamingSet.HumanIK, new ExportOptionPresetInfo("HumanIK", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "HumanIK skeleton naming convention") },
            { ExportSkeletonNamingSet.Mixamo, new ExportOptionPresetInfo("Mixamo", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Mixamo skeleton naming convention") },
            { ExportSkeletonNamingSet.UE, new ExportOptionPresetInfo("Unreal Engine", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine Mannequin skeleton naming convention") },
            { ExportSkeletonNamingSet.Biped, new ExportOptionPresetInfo("3ds Max Biped", new[] { ExportFormats.BVH }, "3ds Max biped skeleton naming convention") },
        };

        /// <summary>
        /// Null means every naming set is yielded.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        public ExportSkeletonNamingSetEnumerable(ExportFormats exportFormat) {
            _exportFormat = exportFormat;
        }
        public ExportSkeletonNamingSetEnumerable() {
            _exportFormat = null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a naming set that has no row in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo(ExportSkeletonNamingSet preset) {
            return presetInfos[preset];
        }

        /// <summary>
        /// The fallback, Default, is the "Jalvorix Newton" entry, which is not among the entries
        /// yielded under a BVH filter.
        /// </summary>
        public static ExportSkeletonNamingSet GetExportPreset(string presetName) {
            foreach (ExportSkeletonNamingSet key in presetInfos.Keys) {
                if (presetInfos[key].Name == presetName)
                    return key;
            }

            return ExportSkeletonNamingSet.Default;
        }

        /// <summary>
        /// With FBX or GLTF, every entry except "3ds Max Biped" is yielded, giving four of the
        /// five.
        /// </summary>
        public IEnumerator<ExportOptionPresetInfo> GetEnumerator() {
            foreach (ExportOptionPresetInfo option in presetInfos.Values) {
                if (this._exportFormat == null || Array.IndexOf(option.FormatsSupported, this._exportFormat) >= 0)
                    yield return option;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Embedded is the only pose without BVH, so a BVH filter yields the other five poses.
    /// </summary>
    public class ExportSkeletonPoseEnumerable : IEnumerable<ExportOptionPresetInfo> {
        public static readonly Dictionary<ExportSkeletonPose, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonPose, ExportOptionPresetInfo>() {
            { ExportSkeletonPose.Embedded, new ExportOptionPresetInfo("Embedded", new[] { ExportFormats.FBX, ExportFormats.GLTF }, "Will use the embedded pose") },
            { ExportSkeletonPose.TPose, new ExportOptionPresetInfo("T-Pose", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Standard T-pose") },
            { ExportSkeletonPose.StraightPose, new ExportOptionPresetInfo("Straight Pose", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Straight pose with arms down") },
            { ExportSkeletonPose.APoseUE4, new ExportOptionPresetInfo("A-Pose (UE4)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "A-Pose compatible with UE4 Mannequin") },
            { ExportSkeletonPose.APoseUE5, new ExportOptionPresetInfo("A-Pose (UE5)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "A-Pose compatible with UE5 Mannequin") },
            { ExportSkeletonPose.RelaxTPose, new ExportOptionPresetInfo("T-Pose (iClone)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "T-Pose compatible with iClone") },
        };

        /// <summary>
        /// Null means every pose is yielded.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        public ExportSkeletonPoseEnumerable(ExportFormats exportFormat) {
            _exportFormat = exportFormat;
        }
        public ExportSkeletonPoseEnumerable() {
            _exportFormat = null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a pose that has no row in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo(ExportSkeletonPose preset) {
            return presetInfos[preset];
        }

        /// <summary>
        /// The name must match exactly: "T-Pose" returns TPose, "T-Pose (iClone)" returns
        /// RelaxTPose, and anything else returns Embedded.
        /// </summary>
        public static ExportSkeletonPose GetExportPreset(string presetName) {
            foreach (ExportSkeletonPose key in presetInfos.Keys) {
                if (presetInfos[key].Name == presetName)
                    return key;
            }

            return ExportSkeletonPose.Embedded;
        }
        
        /// <summary>
        /// An FBX or GLTF filter yields all six poses, because each one lists both formats.
        /// </summary>
        public IEnumerator<ExportOptionPresetInfo> GetEnumerator() {
            foreach (ExportOptionPresetInfo option in presetInfos.Values) {
                if (this._exportFormat == null || Array.IndexOf(option.FormatsSupported, this._exportFormat) >= 0)
                    yield return option;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
    
    /// <summary>
    /// Newton is the only target without BVH, so a BVH filter yields the four remaining targets.
    /// </summary>
    public class ExportSkeletonTargetEnumerable : IEnumerable<ExportOptionPresetInfo> {
        public static readonly Dictionary<ExportSkeletonTarget, ExportOptionPresetInfo> presetInfos = new Dictionary<ExportSkeletonTarget, ExportOptionPresetInfo>() {
            { ExportSkeletonTarget.Newton, new ExportOptionPresetInfo("Newton", new[] { ExportFormats.FBX, ExportFormats.GLTF }, "Raw Newton skeleton") },
            { ExportSkeletonTarget.Stickton3Spines, new ExportOptionPresetInfo("Stickton 3", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Stickton 3 spine joints with baked scales") },
            { ExportSkeletonTarget.Stickton4Spines, new ExportOptionPresetInfo("Stickton 4", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Stickton 4 spine joints with baked scales") },
            { ExportSkeletonTarget.MannequinUE4, new ExportOptionPresetInfo("Mannequin (UE4)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine 4 Mannequin skeleton without baked scales") },
            { ExportSkeletonTarget.MannyUE5, new ExportOptionPresetInfo("Manny (UE5)", new[] { ExportFormats.FBX, ExportFormats.BVH, ExportFormats.GLTF }, "Unreal Engine 5 Manny skeleton without baked scales") },
        };

        /// <summary>
        /// Null means every target is yielded.
        /// </summary>
        private readonly ExportFormats? _exportFormat;

        public ExportSkeletonTargetEnumerable(ExportFormats exportFormat) {
            _exportFormat = exportFormat;
        }
        public ExportSkeletonTargetEnumerable() {
            _exportFormat = null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a target that has no row in the table.
        /// </summary>
        public static ExportOptionPresetInfo GetExportPresetInfo(ExportSkeletonTarget preset) {
            return presetInfos[preset];
        }

        /// <summary>
        /// An unmatched or null name returns Newton, which is not among the entries yielded under a
        /// BVH filter.
        /// </summary>
        public static ExportSkeletonTarget GetExportPreset(string presetName) {
            foreach (ExportSkeletonTarget key in presetInfos.Keys) {
                if (presetInfos[key].Name == presetName)
                    return key;
            }

            return ExportSkeletonTarget.Newton;
        }
        
        /// <summary>
        /// Entries are yielded in the dictionary's enumeration order, using the same membership
        /// test as the other preset lists.
        /// </summary>
        public IEnumerator<ExportOptionPresetInfo> GetEnumerator() {
            foreach (ExportOptionPresetInfo option in presetInfos.Values) {
                if (this._exportFormat == null || Array.IndexOf(option.FormatsSupported, this._exportFormat) >= 0)
                    yield return option;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            // Forwards to the typed enumerator, so the format filter also applies to non-generic
            // enumeration.
            return GetEnumerator();
        }
    }
}
