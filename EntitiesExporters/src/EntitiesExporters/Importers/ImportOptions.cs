/*
 * Holds the settings passed to an importer; string options default to empty and several switches
 * default to on.
 */
using Entities.Helper;

namespace EntitiesExporters.Importers
{
    public class ImportOptions
    {
        public bool ImportMesh { get; set; } = true;
        public bool ImportAnimations { get; set; } = true;
        public bool ImportMaterials { get; set; } = true;

        public bool UseFirstFrameAsReferencePose { get; set; }
        public bool OverrideRootName { get; set; }
        public string CustomRootName { get; set; } = "";
        public bool UseCustomRange { get; set; }
        public TimeRangeLong CustomRange { get; set; }
        public string Filename { get; set; } = "";
        /// <summary>
        /// On by default; GLTFImporter then flips each rotation key onto the hemisphere of the key
        /// before it.
        /// </summary>
        public bool UseQuaternionJumpCheck { get; set; } = true;
        public bool RescaleToMeters { get; set; } = true;
        public bool Verbose { get; set; }
    }
}
