/*
 * Holds one set of export settings as a copyable struct that Newtonsoft.Json reads and writes,
 * with a public default constant beside most settings. Format and SkeletonPreset are linked.
 * Changing Format keeps the current preset only if the new format supports it, and otherwise
 * switches to that format's default preset. Any non-Custom preset overwrites the skeleton target,
 * naming set and both poses. Several getters work out their result from Format, so CSV and BVH
 * force some flags whatever was stored. Set Format first, then SkeletonPreset, then any single
 * skeleton value.
 */
using System;
using System.Linq;
using EntitiesExporters.Helper;
using Newtonsoft.Json;

namespace EntitiesExporters.Export
{
    /// <summary>
    ///     Represents export settings which will be consumed by the exporters.
    /// </summary>
    [Serializable]
    public struct ExportOptions
    {
        public const ExportFormats DEFAULT_EXPORT_FORMAT = ExportFormats.FBX;
        public const double DEFAULT_FRAMERATE = 30d;

        public const ExportSkeletonPreset DEFAULT_SKELETON_PRESET = ExportSkeletonPreset.Default;
        public const bool DEFAULT_APPLY_SKELETON_RETARGETING = false;
        public const ExportSkeletonTarget DEFAULT_SKELETON_TARGET = ExportSkeletonTarget.Newton;
        public const ExportSkeletonNamingSet DEFAULT_SKELETON_NAMING_SET = ExportSkeletonNamingSet.Default;
        public const ExportSkeletonPose DEFAULT_SKELETON_REST_POSE = ExportSkeletonPose.Embedded;
        public const ExportSkeletonPose DEFAULT_SKELETON_REFERENCE_POSE = ExportSkeletonPose.TPose;

        public const FbxSdkWrapper.FBXFileFormat DEFAULT_FBX_FILE_FORMAT = FbxSdkWrapper.FBXFileFormat.Binary;

        public const FbxSdkWrapper.FBXFileVersion DEFAULT_FBX_FILE_VERSION =
            FbxSdkWrapper.FBXFileVersion.FBX201600;

        public const bool DEFAULT_OVERRIDE_EXISTING_FILES = false;
        public const bool DEFAULT_EXPORT_AS_SEPARATE_FILES = false;

        /// <summary>
        /// These four defaults are internal, unlike the rest, so only code in this assembly can
        /// read them.
        /// </summary>
        internal const bool DEFAULT_EXPORT_BODY_SKELETON = true;
        internal const bool DEFAULT_EXPORT_MESH = true;
        internal const bool DEFAULT_EXPORT_FACE = true;
        internal const bool DEFAULT_EXPORT_TRACKERS = false;

        public const bool DEFAULT_EXPORT_REFERENCE_POSE = true;
        public const bool DEFAULT_EXPORT_INBETWEEN_SHAPES = false;
        public const bool DEFAULT_ENSURE_ALL_BONES_ARE_INCLUDED_IN_SKIN_CLUSTERS = false;
        public const bool DEFAULT_ALWAYS_EXPORT_MESH_AS_SCENE_ROOT = false;

        public const ExportRootNodeNaming DEFAULT_ROOT_NODE_NAMING = ExportRootNodeNaming.ACTOR_NAME;
        public const bool DEFAULT_SKIP_ACTOR_SECOND_ROOT_BONE = false;

        public const bool DEFAULT_EMBED_TEXTURES = true;

        public const bool DEFAULT_START_ANIMATION_AT_TIME_ZERO = true;
        public const bool DEFAULT_START_ANIMATION_AT_WORLD_ZERO = false;
        public const bool DEFAULT_EXTRACT_ROOT_MOTION = false;
        public const bool DEFAULT_USE_CONST_KEY_REDUCER = true;
        public const bool DEFAULT_USE_AIM_FOR_THUMB = false;

        /// <summary>
        /// These backing fields sit behind setters that check, clamp or cascade, or behind getters
        /// that depend on Format. The constructor writes the fields directly and so bypasses all of
        /// that logic.
        /// </summary>
        private ExportFormats _format;
        private ExportSkeletonPreset _skeletonPreset;
        private ExportSkeletonTarget _skeletonTarget;
        private ExportSkeletonNamingSet _namingSet;
        private ExportSkeletonPose _restPose;
        private ExportSkeletonPose _referencePose;
        private bool _exportAsSeparateFiles;
        private bool _extractRootMotion;
        private double _framerate;

        #region Custom Options

        private bool _useAimForThumb;
        private FbxSdkWrapper.FBXFileFormat _fbxFileFormat;
        private FbxSdkWrapper.FBXFileVersion _fbxFileVersion;

        #endregion

        #region CSV Options

        /// <summary>
        /// These are public fields, not properties, and are serialized under their camel-case
        /// names. The constructor switches on only CSVPosition.
        /// </summary>
        [JsonProperty("csvPosition")]
        public bool CSVPosition;
        [JsonProperty("csvVelocity")]
        public bool CSVVelocity;
        [JsonProperty("csvAngularVelocity")]
        public bool CSVAngularVelocity;
        [JsonProperty("csvAcceleration")]
        public bool CSVAcceleration;
        [JsonProperty("csvAngularAcceleration")]
        public bool CSVAngularAcceleration;

        #endregion

        /// <summary>
        /// This is the stored flag behind ExportReferencePose; its getter ignores it while Format
        /// is CSV.
        /// </summary>
        private bool _exportReferencePose;

        [JsonProperty("format")]
        public ExportFormats Format
        {
            readonly get => _format;
            // The new format is stored before the check so that the check and the SkeletonPreset
            // setter both see it. Example: when the current preset is not in the new format's
            // list, the preset becomes ExportOptionsHelper's default for that format. Unless that
            // default is Custom, this also overwrites the skeleton target, naming set and both
            // poses.
            set
            {
                _format = value;

                if (new Entities.Exporters.ExportOptionsPresetEnumerable(_format).GetSupportedSkeletonPresets().Contains(SkeletonPreset))
                    return;

                SkeletonPreset = ExportOptionsHelper.GetDefaultSkeletonPreset(_format);
            }
        }

        [JsonProperty("fps")]
        public double Framerate
        {
            readonly get => _framerate;
            // Out-of-range values are clamped rather than rejected. A value above the maximum that
            // ExportOptionsFpsEnumerable reports is stored as that maximum, and a value below the
            // minimum is stored as the minimum. The constructor writes DEFAULT_FRAMERATE straight
            // to the field, without this clamp.
            set => _framerate = Math.Clamp(
                value,
                Entities.Exporters.ExportOptionsFpsEnumerable.GetMinValue(),
                Entities.Exporters.ExportOptionsFpsEnumerable.GetMaxValue()
            );
        }

        [JsonIgnore, JsonProperty("useAimForThumb")]
        public bool UseAimForThumb { readonly get => _useAimForThumb; set => _useAimForThumb = value; }

        [JsonProperty("skeletonPreset")]
        public ExportSkeletonPreset SkeletonPreset
        {
            readonly get => _skeletonPreset;
            set
            {
                // A preset missing from the current Format's list throws
                // InvalidOperationException. Format must therefore already hold its intended
                // value, both in code and while JSON is being applied.
                if (!new Entities.Exporters.ExportOptionsPresetEnumerable(Format).GetSupportedSkeletonPresets().Contains(value))
                    throw new InvalidOperationException(
                        $"Skeleton preset {value} cannot be applied for export format {Format}"
                    );

                _skeletonPreset = value;

                // Custom keeps the target, naming set and poses that are already set. Every other
                // preset replaces all four with the helper's values, so any of the four set before
                // the preset is lost.
                if (_skeletonPreset == ExportSkeletonPreset.Custom)
                    return;

                var values = ExportOptionsHelper.GetSkeletonPresetValues(_skeletonPreset);
                SkeletonTarget = values.SkeletonTarget;
                NamingSet = values.NamingSet;
                RestPose = values.RestPose;
                ReferencePose = values.ReferencePose;
            }
        }

        /// <summary>
        /// This setter has no check against Format or SkeletonPreset, and the same is true of the
        /// three below.
        /// </summary>
        [JsonProperty("skeletonTarget")]
        public ExportSkeletonTarget SkeletonTarget { readonly get => _skeletonTarget; set => _skeletonTarget = value; }

        [JsonProperty("namingSet")]
        public ExportSkeletonNamingSet NamingSet { readonly get => _namingSet; set => _namingSet = value; }

        [JsonProperty("restPose")]
        public ExportSkeletonPose RestPose { readonly get => _restPose; set => _restPose = value; }

        [JsonProperty("referencePose")]
        public ExportSkeletonPose ReferencePose { readonly get => _referencePose; set => _referencePose = value; }


        [JsonProperty("fbxFileFormat")]
        public FbxSdkWrapper.FBXFileFormat FbxFileFormat { readonly get => _fbxFileFormat; set => _fbxFileFormat = value; }

        [JsonProperty("fbxFileVersion")]
        public FbxSdkWrapper.FBXFileVersion FbxFileVersion
        { readonly get => _fbxFileVersion; set => _fbxFileVersion = value; }

        /// <summary>
        /// The JSON name here is embedMedia, not the property name.
        /// </summary>
        [JsonProperty("embedMedia")]
        public bool EmbedTextures { readonly get; set; }

        [JsonProperty("exportBodySkeleton")]
        public bool ExportBodySkeleton { readonly get; set; }

        [JsonProperty("exportMesh")]
        public bool ExportMesh { readonly get; set; }

        [JsonProperty("exportFace")]
        public bool ExportFace { readonly get; set; }

        [JsonProperty("exportTrackers")]
        public bool ExportTrackers { readonly get; set; }

        /// <summary>
        /// This returns false while Format is CSV, whatever was stored. Serialization reads this
        /// getter, so the JSON carries the effective value, and reading that JSON back stores that
        /// value in the field.
        /// </summary>
        [JsonProperty("exportReferencePose")]
        public bool ExportReferencePose { get => Format != ExportFormats.CSV && _exportReferencePose; set => _exportReferencePose = value; }

        [JsonProperty("exportInbetweenShapes")]
        public bool ExportInbetweenShapes { readonly get; set; }

        [JsonProperty("alwaysExportMeshAsSceneRoot")]
        public bool AlwaysExportMeshAsSceneRoot { readonly get; set; }

        [JsonProperty("rootNodeNaming")]
        public ExportRootNodeNaming RootNodeNaming { readonly get; set; }

        [JsonProperty("skipActorSecondRootBone")]
        public bool SkipActorSecondRootBone { readonly get; set; }

        [JsonProperty("isAnimationStartsAtTimeZero")]
        public bool StartAnimationAtTimeZero { readonly get; set; }

        [JsonProperty("isAnimationStartsAtWorldZero")]
        public bool StartAnimationAtWorldZero { readonly get; set; }

        /// <summary>
        /// This returns false while Format is BVH; the stored flag applies again once Format
        /// changes to another format.
        /// </summary>
        [JsonProperty("isExtractRootMotion")]
        public bool ExtractRootMotion { readonly get => Format != ExportFormats.BVH && _extractRootMotion; set => _extractRootMotion = value; }

        [JsonProperty("useConstKeyReducer")]
        public bool UseConstKeyReducer { readonly get; set; }

        [JsonProperty("OverrideExistingFiles")]
        public bool OverrideExistingFiles { readonly get; set; }

        [JsonProperty("ExportAsSeparateFiles")]
        public bool ExportAsSeparateFiles
        {
            // This returns true for BVH and CSV, so a stored false has no effect there; for any
            // other format the stored flag decides.
            readonly get => Format is ExportFormats.BVH or ExportFormats.CSV || _exportAsSeparateFiles;
            set => _exportAsSeparateFiles = value;
        }

        /// <summary>
        /// Newtonsoft.Json calls this parameterless constructor before applying JSON values, so any
        /// setting missing from the JSON keeps the value set here. default(ExportOptions) and new
        /// array elements do not run it, and so leave every field zeroed.
        /// </summary>
        [JsonConstructor]
        public ExportOptions()
        {
            // These six fields are given literals equal to the DEFAULT_ constants above, so
            // editing one of those constants does not change them.
            _format = ExportFormats.FBX;
            _skeletonPreset = ExportSkeletonPreset.Default;
            _skeletonTarget = ExportSkeletonTarget.Newton;
            _namingSet = ExportSkeletonNamingSet.Default;
            _restPose = ExportSkeletonPose.Embedded;
            _referencePose = ExportSkeletonPose.TPose;

            _exportAsSeparateFiles = false;
            _extractRootMotion = false;
            _framerate = DEFAULT_FRAMERATE;

            _useAimForThumb = false;
            _fbxFileFormat = DEFAULT_FBX_FILE_FORMAT;
            _fbxFileVersion = DEFAULT_FBX_FILE_VERSION;

            CSVPosition = true;
            CSVVelocity = false;
            CSVAngularVelocity = false;
            CSVAcceleration = false;
            CSVAngularAcceleration = false;

            EmbedTextures = DEFAULT_EMBED_TEXTURES;

            ExportBodySkeleton = DEFAULT_EXPORT_BODY_SKELETON;
            ExportMesh = DEFAULT_EXPORT_MESH;
            ExportFace = DEFAULT_EXPORT_FACE;
            ExportTrackers = DEFAULT_EXPORT_TRACKERS;

            _exportReferencePose = DEFAULT_EXPORT_REFERENCE_POSE;
            ExportInbetweenShapes = DEFAULT_EXPORT_INBETWEEN_SHAPES;
            AlwaysExportMeshAsSceneRoot = DEFAULT_ALWAYS_EXPORT_MESH_AS_SCENE_ROOT;

            RootNodeNaming = DEFAULT_ROOT_NODE_NAMING;
            SkipActorSecondRootBone = DEFAULT_SKIP_ACTOR_SECOND_ROOT_BONE;

            StartAnimationAtTimeZero = DEFAULT_START_ANIMATION_AT_TIME_ZERO;
            StartAnimationAtWorldZero = DEFAULT_START_ANIMATION_AT_WORLD_ZERO;
            UseConstKeyReducer = DEFAULT_USE_CONST_KEY_REDUCER;

            OverrideExistingFiles = DEFAULT_OVERRIDE_EXISTING_FILES;
        }

        /// <summary>
        /// This returns the JSON form, which is built through the same getters. The text therefore
        /// shows effective values, for example ExportAsSeparateFiles true for CSV.
        /// </summary>
        public override readonly string ToString() => JsonConvert.SerializeObject(this);
    }
}
