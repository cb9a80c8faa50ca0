using System.ComponentModel;

namespace EntitiesExporters.Export
{
    /// <summary>
    /// The file formats an export can be asked for. FBX, BVH, glTF and CSV have an exporter in this
    /// part (ExportersEnumerable); C3D and USD are the Studio's (StudioRuntimes) entitlement formats, with no
    /// exporter here. FBXExporterHelper.GetExportFormat parses these names ignoring case.
    /// </summary>
    public enum ExportFormats
    {
        [Description("FBX")] FBX,
        [Description("BVH")] BVH,
        [Description("glTF")] GLTF,
        [Description("CSV")] CSV,
        [Description("C3D")] C3D,
        [Description("USD")] USD,
    }

    /// <summary>
    /// A named set of skeleton target, naming set, rest pose and reference pose
    /// (ExportOptionsHelper.GetSkeletonPresetValues); Custom keeps the values set one by one.
    /// </summary>
    public enum ExportSkeletonPreset
    {
        Default,
        HumanIK,
        Mixamo,
        UE4,
        UE5,
        Biped,
        IClone,
        Custom,
    }

    /// <summary>The skeleton the exported animation is retargeted onto.</summary>
    public enum ExportSkeletonTarget
    {
        Newton,
        Stickton3Spines,
        Stickton4Spines,
        MannequinUE4,
        MannyUE5,
        MetahumanUE4,
    }

    /// <summary>The bone naming convention of the exported skeleton.</summary>
    public enum ExportSkeletonNamingSet
    {
        Default,
        HumanIK,
        Mixamo,
        UE,
        Biped,
    }

    /// <summary>The pose a skeleton is put in for the rest and reference poses of an export.</summary>
    public enum ExportSkeletonPose
    {
        Embedded,
        TPose,
        StraightPose,
        APoseUE4,
        APoseUE5,
        RelaxTPose,
    }

    /// <summary>How the root node of each exported entity is named.</summary>
    public enum ExportRootNodeNaming
    {
        /// <summary>The entity keeps its own (actor) name.</summary>
        ACTOR_NAME,
        /// <summary>The root is renamed "Root".</summary>
        ROOT,
        TrackOnly,
    }
}
