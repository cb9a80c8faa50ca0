/*
 * Describes one export job: its ExportOptions, where to write, the time range, and the GUIDs of
 * the clips and entities to include. FilePath splits into ExportDirectory and a FileName with no
 * extension, then joins them again, so setting "out/run.fbx" reads back as "out/run". Set
 * Options.SkeletonTarget before calling TrySetNewtonRetargetingWorld, which picks its world from
 * that value.
 */
using System;
using System.IO;
using Entities;
using Entities.Exporters;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using System.Runtime.InteropServices;
using Entities.Helper;
using EntitiesExporters.Helper;
using SharpGLTF.IO;

namespace EntitiesExporters.Export
{
    public class ExportTask
    {
        /// <summary>
        /// Options is a struct field, so task.Options.Format = x changes this task's options in
        /// place. Editing a local copy of Options changes nothing here.
        /// </summary>
        public ExportOptions Options;
        public string      ExportDirectory;
        public bool        Verbose;
        public bool        RedirectStdHandles;

        public TimeRangeLong Range = new();

        public Guid[] ClipGuidsToExport   = Array.Empty<Guid>();
        public Guid[] EntityGuidsToExport = Array.Empty<Guid>();

        private string _fileName;

        public string FileName
        {
            get => _fileName;
            set => _fileName = Path.GetFileNameWithoutExtension(value);
        }
        public string FilePath
        {
            get => Path.Combine(ExportDirectory, FileName);
            set
            {
                ExportDirectory = Path.GetDirectoryName(value);
                FileName = Path.GetFileName(value);
            }
        }
        
        public float Duration => Range.duration.GetSeconds();
        
        public void SetExposedEntitiesToExport(IWorldOfEntities world)
        {
            // This replaces the GUID list rather than adding to it, using the exposed entities
            // that FilterExportTargets picks for this task.
            EntityGuidsToExport = ExportOptionsHelper.ToGuids(FilterExportTargets.FilterExposedEntities(world, this));
        }
        public WorldBase NewtonRetargetingWorld
        {
            get;
            private set;
        }

        internal bool TrySetNewtonRetargetingWorld()
        {
            NewtonRetargetingWorld = ExportOptionsHelper.GetSkeletonRetargetingWorld(Options.SkeletonTarget);
            return NewtonRetargetingWorld != null;
        }

        public string GeneratedLogFilePath { get; set; }

        public override string ToString() =>
            $"{Options} "                    +
            $"| Path: {ExportDirectory} {FileName} " +
            $"| Range: {Range} ({Duration}s) " +
            $"| Clips GUIDs: {ClipGuidsToExport} " +
            $"| Entities GUIDs: {EntityGuidsToExport}";
    }
}
