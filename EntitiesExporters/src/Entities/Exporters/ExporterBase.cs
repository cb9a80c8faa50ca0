/*
 * Turns a world's selected entities, and optionally one animation clip, into an exported file,
 * while subclasses do the format-specific writing through abstract and virtual hooks. Export
 * validates the task, and PrepareExportTask resolves the clip, time range, file name and
 * retargeting world. The clip is then post-processed, and the protected Export builds the
 * hierarchy, mesh visibility, meshes and per-frame animation before SaveToFile picks a free path.
 * Characters with a NewtonComponent can be swapped for roots of a separate retargeting world, and
 * each pass over the roots counts those characters so each source maps to the same retargeting
 * root.
 */
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animator;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Mesh;
using Entities.Enumerators;
using Entities.Enumerators.Hierarchy;
using Entities.Helper;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntitiesResources;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using Serilog;

namespace Entities.Exporters
{
    /// <summary>
    /// Hook order during one export: InitializeExport, CreateNodes per root, then
    /// AddMeshSkeletonNodes per mesh followed by AddMesh or RemoveNode, AddTransformReferencePose
    /// when enabled, AnimationPrepare once, AnimationBegin per root, AddFrame per root per frame,
    /// AnimationEnd per root, and finally SaveToFile with a path built from GetFileExtension. All
    /// per-export state lives in fields, so one instance runs one export at a time.
    /// </summary>
    public abstract class ExporterBase : IExporter, IDisposable
    {
        /// <summary>
        /// Characters replaced before the skeleton postfix is added, so "Walk/Run" becomes
        /// "Walk-Run". Because both slashes become '-', the name cannot bring a directory part into
        /// AddSkeletonTargetPostfix.
        /// </summary>
        private static readonly Dictionary<char, char> s_filenameReplacementRules = new Dictionary<char, char>
        {
            { '/', '-' },
            { '\\', '-' },
        };

        protected ILogger logger { get; private set; }
        /// <summary>
        /// Set by the public Export before any other step, and cleared by Dispose.
        /// </summary>
        protected Persistence.World worldToExport { get; private set; }

        /// <summary>
        /// Created for each exported clip by PostProcessClip, which also disposes it before
        /// returning.
        /// </summary>
        protected PostProcessAnimatorController postProcessController { get; private set; }
        /// <summary>
        /// Optional progress sink; every report uses the null-conditional operator, so a null
        /// progressor just turns reporting off.
        /// </summary>
        protected IProgress<float> progressor { get; private set; }
        /// <summary>
        /// The single clip named by the task, or null when the task names none; a null clip skips
        /// post-processing, range preparation and the whole frame loop.
        /// </summary>
        protected Animation.ClipPlayer.IClipPlayer currentExportClip { get; private set; }

        // Store export task everywhere when export starts to not forward parameter calls.
        protected ExportTask ExportTask { get; set; }

        /// <summary>
        /// Bone renames per character: the outer key is the guid of the character's root entity,
        /// and the inner map goes from entity guid to exported name. InitializeExport creates it,
        /// and CreateHierarchy fills it only for non-default naming sets.
        /// </summary>
        private Dictionary<Guid, Dictionary<Guid, string>> _nameMapping { get; set; }

        /// <summary>
        /// Retarget constraints keyed by the source root entity, not the retargeting root.
        /// SetupRetargetConstraints fills it while meshes are handled, and AddWorldFrameEnd clears
        /// it.
        /// </summary>
        private readonly Dictionary<Entity, ExportRetargetData> _exportRetargetData =
            new Dictionary<Entity, ExportRetargetData>();

        protected ExporterBase(ILogger logger)
        {
            // A logger is required because PrepareExportTask writes to it on every export.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gives the task a retargeting world with extra roots for the exported entities. Returns
        /// early when nothing is exported or the task cannot set up its retargeting world.
        /// </summary>
        private void SetupNewtonReplace()
        {
            var exportCount = ExportTask.EntityGuidsToExport.Count();
            if (exportCount == 0)
                return;

            var newtonSetupSuccess = ExportTask.TrySetNewtonRetargetingWorld();
            if (!newtonSetupSuccess)
                return;

            // Starts at 1: each pass appends the first root of a freshly built retargeting world
            // for the skeleton target, so exportCount - 1 roots are added; with three entities,
            // two are appended. GetExportRootEntity later picks these roots by character index.
            for (int i = 1; i < exportCount; i++)
            {
                var world = ExportOptionsHelper.GetSkeletonRetargetingWorld(ExportTask.Options.SkeletonTarget);
                ExportTask.NewtonRetargetingWorld.AddEntityAsRoot(world.RootEntities[0]);
            }
        }

        /// <summary>
        /// Resolves the clip, effective range, retargeting world, final file name and the
        /// subclass's initial state before any hierarchy work. ExportTask is assigned before
        /// SetupNewtonReplace because that method reads it rather than taking the task as a
        /// parameter.
        /// </summary>
        private void PrepareExportTask(Persistence.World world, ExportTask task)
        {
            logger.Information("Preparing export task: {ExportTask}", task.ToString());

            // More than one clip throws; zero clips give a static export of hierarchy and meshes
            // only.
            if (task.ClipGuidsToExport.Count() > 1)
                throw new NotSupportedException(
                    $"Trying to export {task.ClipGuidsToExport.Count()} clips - can currently only export none or 1 at a time");

            currentExportClip =
                task.ClipGuidsToExport.Count() == 1
                    ? world.GetClipPlayerByID(task.ClipGuidsToExport[0])
                    : null;

            // The task is then changed in place: slashes in the file name are replaced and the
            // preset postfix is appended, so "Walk/Run.fbx" with the "_biped" postfix becomes
            // "Walk-Run_biped.fbx". The range is also copied into _exportRange. Since task and
            // ExportTask are the same object, that copy takes the range resolved here.
            ExportTask = task;
            // A range given by the task is kept. Otherwise the clip's play range is used, and
            // without a clip the range falls back to an empty TimeRangeLong.
            ExportTask.Range = task.Range ?? currentExportClip?.GetPlayRange() ?? new TimeRangeLong();

            // Hold the newton world
            SetupNewtonReplace();

            // Replace banned characters
            var cleanName = ApplyFilenameRules(s_filenameReplacementRules, ExportTask.FileName);

            // Add post fix based on the skeleton target
            ExportTask.FileName = AddSkeletonTargetPostfix(cleanName, ExportTask.Options.SkeletonPreset);

            // Setup file exporter
            InitializeExport(world);

            // Set active clip
            if (currentExportClip != null)
                world.animation.activeClipReference = currentExportClip;

            // Take a copy range
            _exportRange = new TimeRangeLong(task.Range);
        }

        /// <summary>
        /// Runs the clip through a post-process controller and forwards its 0..1 progress into the
        /// band Export set. Does nothing without a clip.
        /// </summary>
        private void PostProcessClip()
        {
            if (currentExportClip == null)
                return;

            postProcessController = new PostProcessAnimatorController("export Post Process");

            // Pass progress of post process to exporter
            var tempProgress = new Progress<float>();
            // Progress<float> raises ProgressChanged through the synchronization context captured
            // at its creation, or on the thread pool when there is none, so forwarded reports can
            // arrive asynchronously.
            tempProgress.ProgressChanged += PostProcessProgressor_onProgressChanged;

            postProcessController.ConnectProgressor(tempProgress);
            postProcessController.EnterClip(currentExportClip);

            // After EnterClip, a controller that is still running is stopped and waited on, so
            // LeaveClip and Dispose run only after its work has ended.
            if (postProcessController.isRunning)
            {
                postProcessController.StopRunning();
                postProcessController.WaitForExit();
            }

            postProcessController.LeaveClip(currentExportClip);

            // The handler is detached and the controller disposed on every export, so each clip
            // gets a new controller and a new Progress instance.
            tempProgress.ProgressChanged -= PostProcessProgressor_onProgressChanged;
            postProcessController.Dispose();
        }

        /// <summary>
        /// Public entry point. A null task or world throws ArgumentNullException, and a blank or
        /// invalid file name or directory throws IOException. Progress then reports 0.01, 0.02 and
        /// 0.05; post-processing fills 0.05 to 0.3 and the protected Export fills 0.3 to 1.0.
        /// </summary>
        public void Export(Persistence.World world, ExportTask task, IProgress<float> progressor)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            worldToExport = world ?? throw new ArgumentNullException(nameof(world));

            if (string.IsNullOrWhiteSpace(task.FileName))
            {
                throw new IOException("Filename is null or empty");
            }

            if (IOHelper.FileNameContainsInvalidCharacters(task.FileName))
            {
                throw new IOException("File name " + task.FileName + " contains invalid characters.");
            }

            if (string.IsNullOrWhiteSpace(task.ExportDirectory))
            {
                throw new IOException("Export directory is null or empty");
            }

            if (IOHelper.PathContainsInvalidCharacters(task.ExportDirectory))
            {
                throw new IOException("Path name " + task.ExportDirectory + " contains invalid characters.");
            }

            this.progressor = progressor;
            progressor?.Report(0.01f);

            PrepareExportTask(world, task);
            progressor?.Report(0.02f);

            // Must follow PrepareExportTask, since it reads currentExportClip and the copied
            // _exportRange.
            PrepareExportRange();

            // Apply stored root transforms
            if (currentExportClip != null)
            {
                // Only clips of type ActorClip apply a stored root transform here, before
                // post-processing and sampling; other clip types are left as they are.
                foreach (var clip in currentExportClip.GetClips())
                {
                    if (clip is ActorClip actorClip)
                    {
                        actorClip.ApplyStoredRootTransform();
                    }
                }
            }

            progressor?.Report(0.05f);

            // Post process
            _postProcessProgressStart = 0.05f;
            // The post-process band must be set before PostProcessClip, whose progress handler
            // reads both fields.
            _postProcessProgressEnd = 0.3f;
            PostProcessClip();

            // Export
            _exportProgressStart = 0.3f;
            // The export band is set before the protected Export, whose reports are all Lerps
            // between these two bounds.
            _exportProgressEnd = 1.0f;
            Export();
        }

        // Store to not send parameter everywhere we need this.
        private TimeRangeLong _exportRange;

        /// <summary>
        /// Bounds of the post-process stage, read by PostProcessProgressor_onProgressChanged.
        /// </summary>
        private float _postProcessProgressStart;
        private float _postProcessProgressEnd;

        /// <summary>
        /// Bounds of the export stage; for example, Lerp(0.3, 1.0, 0.05) reports 0.335 once the
        /// hierarchy is built.
        /// </summary>
        private float _exportProgressStart;
        private float _exportProgressEnd;

        /// <summary>
        /// Builds the content in a fixed order: hierarchy and names, then mesh visibility, meshes
        /// and retarget constraints, then animation frames, then the file. Mesh handling must come
        /// before the frame loop because it registers the retarget constraints that AddWorldFrame
        /// executes.
        /// </summary>
        protected virtual void Export()
        {
            if (ExportTask == null)
                throw new NullReferenceException(nameof(ExportTask));

            if (ExportTask.EntityGuidsToExport == null) throw new NullReferenceException(nameof(ExportTask.EntityGuidsToExport));

            // Get all entities to export - move all hierachies with the exported entity as root into a list 
            var exporter_entities = new AllEntitiesWithIdsInWorldEnumerable(worldToExport, ExportTask.EntityGuidsToExport).ToList();
            // CreateHierarchy requires every listed entity to be a root and throws otherwise.
            CreateHierarchy(exporter_entities);
            progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.05f));

            FilterNewtonMeshVisibility(exporter_entities);
            progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.10f));

            var frameRate = new TimeFrameRate(ExportTask.Options.Framerate);
            var startFrame = _exportRange.start.GetFrame(frameRate);
            // Zero time for the reference pose. With StartAnimationAtTimeZero it is Time.zero;
            // otherwise it is the range's first frame at the export rate, so a range starting at
            // frame 60 gives Time(60, rate).
            var sourceZeroTime = ExportTask.Options.StartAnimationAtTimeZero ? Time.zero : new Time(startFrame, frameRate);

            HandleMeshesInWorld(exporter_entities, sourceZeroTime);
            // Lerp(0.3, 1.0, 0.15) is 0.405, so this reports 0.404. The report after the frame
            // loop is Lerp(0.3, 1.0, 0.85) + 0.001 = 0.896.
            progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.15f) - 0.001f);

            // Frames are written only with a clip and a positive range duration; otherwise the
            // file holds just hierarchy and meshes.
            if (currentExportClip != null && _exportRange.nonNegativeDuration > (float)Time.zero)
            {
                var firstFrame = startFrame;
                var lastFrame = _exportRange.end.GetFrame(frameRate);

                // Initialize animation and root motion extraction
                var hasExportableEntities = AddWorldFrameBegin(exporter_entities, startFrame, lastFrame, frameRate);
                // False only for an empty entity list, which also skips AddWorldFrameEnd.
                if (hasExportableEntities)
                {
                    // Every 30th frame from the start reports progress within 0.15..0.85 of the
                    // export band. For frames 0 to 60, frame 30 gives InverseLerp 0.5, inner Lerp
                    // 0.5, and a report of 0.3 + 0.7 * 0.5 = 0.65.
                    for (int i = startFrame; i <= lastFrame; i++)
                    {
                        var worldTime = new TimeLong(i, frameRate.rate);
                        // With StartAnimationAtTimeZero the clip is still played at world frame i
                        // but stamped relative to the first frame: for range 10 to 40, frame 10 is
                        // written at time 0.
                        var trueTime = ExportTask.Options.StartAnimationAtTimeZero
                            ? new TimeLong(i - firstFrame, frameRate.rate)
                            : worldTime;
                        // Counts from 0 at startFrame, the same counting ExtractRootMotionBegin
                        // used, so frame i reads root motion sample i - startFrame.
                        var exportFrameIndex = i - startFrame;

                        // Avoid exporting the reference pose as a frame for linear export.
                        if (!ExportTask.Options.ExportReferencePose || exportFrameIndex != 0)
                        {
                            // Index 0 is skipped only when ExportReferencePose is set, the same
                            // option under which HandleMeshesInWorld calls
                            // AddTransformReferencePose; with it, a 31-frame range gives 30
                            // AddFrame calls per root.
                            AddWorldFrame(exporter_entities, worldTime, trueTime, exportFrameIndex);
                        }

                        // +30 Steps
                        if ((i - startFrame) % 30 == 0)
                            progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd,
                                                        Mathf.Lerp(0.15f, 0.85f, Mathf.InverseLerp(startFrame, lastFrame, i))));
                    }

                    // Finishes each root's animation and discards the retarget constraints, so no
                    // frames can be added after this.
                    AddWorldFrameEnd(exporter_entities);
                }

                // Writes the range actually used back onto the task once frames are written.
                ExportTask.Range = _exportRange;
            }

            progressor?.Report(Mathf.Lerp(_exportProgressStart, _exportProgressEnd, 0.85f) + 0.001f);

            SaveToFile();
            progressor?.Report(_exportProgressEnd);
        }

        /// <summary>
        /// Creates the export directory, then picks the final path: the task path with the subclass
        /// extension or, when overwriting is off and that file exists, the first free "name (n)"
        /// variant. With Walk.fbx present, the loop tries Walk (1).fbx, then Walk (2).fbx, and so
        /// on.
        /// </summary>
        private string SaveToFile()
        {
            if (ExportTask == null)
                throw new NullReferenceException(nameof(ExportTask));

            if (ExportTask.Verbose)
            {
                logger.Information(
                    $"Exporter attempting to save file {ExportTask.FileName} as {ExportTask.Options.Format} to path {ExportTask.ExportDirectory}");
            }

            // Directory.CreateDirectory creates any missing parent directories and does nothing
            // when the directory already exists.
            Directory.CreateDirectory(ExportTask.ExportDirectory);

            string fullFilePath = GetFullFilePath(true);
            fullFilePath = IOHelper.SanitizePath(fullFilePath);

            if (!ExportTask.Options.OverrideExistingFiles)
            {
                if (IOHelper.FileExists(fullFilePath))
                {
                    // Path.ChangeExtension with null strips the extension, giving the base to
                    // which " (n)" is added before the extension is put back.
                    string tryFileName = Path.ChangeExtension(GetFullFilePath(false), null);
                    int postfix = 0;

                    do
                    {
                        postfix++;
                        fullFilePath = Path.ChangeExtension($"{tryFileName} ({postfix})", GetFileExtension());
                        fullFilePath = IOHelper.SanitizePath(fullFilePath);
                    } while (IOHelper.FileExists(fullFilePath));
                }
            }

            // The abstract overload writes the file; this method only chooses where.
            SaveToFile(fullFilePath);

            return fullFilePath;
        }

        /// <summary>
        /// Builds the path from ExportTask.FilePath. The extension is replaced only when asked for
        /// and when the subclass returns a non-blank one; otherwise FilePath is returned unchanged.
        /// Path.ChangeExtension accepts an extension with or without a leading dot.
        /// </summary>
        internal string GetFullFilePath(bool includeExtension)
        {
            string fullFilePath = ExportTask.FilePath;
            string extension = GetFileExtension();

            if (includeExtension && !string.IsNullOrWhiteSpace(extension))
            {
                fullFilePath = Path.ChangeExtension(fullFilePath, extension);
            }

            return fullFilePath;
        }

        /// <summary>
        /// Falls back to the clip's play range when the task has no range or the copied range lasts
        /// zero seconds, such as an empty TimeRangeLong. Without a clip, the range is left as it
        /// is.
        /// </summary>
        private void PrepareExportRange()
        {
            if (currentExportClip == null)
                return;

            if (ExportTask.Range == null || _exportRange.duration.GetSeconds() == 0f)
            {
                _exportRange.SetStart(currentExportClip.GetPlayRangeStartTime());
                _exportRange.SetEnd(currentExportClip.GetPlayRangeEndTime());
            }
        }

        /// <summary>
        /// Only drops the world reference; the other per-export fields keep their last values.
        /// </summary>
        public virtual void Dispose()
        {
            worldToExport = null;
        }

        /// <summary>
        /// Sets which meshes get exported. For a character replaced by a retargeting root, the body
        /// follows ExportMesh, the face follows ExportFace, and the head shows only when the body
        /// does and the face does not. This rule is applied to each of the three mesh families that
        /// root may hold. Other roots toggle their NewtonComponent or set every mesh in their
        /// hierarchy to ExportMesh.
        /// </summary>
        private void FilterNewtonMeshVisibility(List<Entity> exportEntitiesList)
        {
            // Advanced only for replaced characters, matching the indexing in CreateHierarchy and
            // the later passes.
            var charIndex = 0;
            foreach (var sourceRootEntity in exportEntitiesList)
            {
                // Find the proper root
                if (GetExportRootEntity(out var exportRootEntity, sourceRootEntity, charIndex))
                {
                    // Set visibility for Stickton
                    var sticktonBodyMeshComponent = exportRootEntity.GetComponentInChildren<SticktonBodyMeshComponent>();
                    var sticktonHeadMeshComponent = exportRootEntity.GetComponentInChildren<SticktonHeadMeshComponent>();
                    var sticktonFaceMeshComponent = exportRootEntity.GetComponentInChildren<SticktonHeadFaceMeshComponent>();

                    if (sticktonBodyMeshComponent != null)
                    {
                        sticktonBodyMeshComponent.Visible = ExportTask.Options.ExportMesh;
                    }

                    if (sticktonHeadMeshComponent != null)
                    {
                        sticktonHeadMeshComponent.Visible = sticktonBodyMeshComponent.Visible && !ExportTask.Options.ExportFace;
                    }

                    if (sticktonFaceMeshComponent != null)
                    {
                        sticktonFaceMeshComponent.Visible = ExportTask.Options.ExportFace;
                    }

                    // Set visibility for Mannequin
                    var mannequinBodyMeshComponent = exportRootEntity.GetComponentInChildren<MannequinBodyMeshComponent>();
                    var mannequinHeadMeshComponent = exportRootEntity.GetComponentInChildren<MannequinHeadMeshComponent>();
                    var mannequinFaceMeshComponent = exportRootEntity.GetComponentInChildren<MannequinHeadFaceMeshComponent>();

                    if (mannequinBodyMeshComponent != null)
                    {
                        mannequinBodyMeshComponent.Visible = ExportTask.Options.ExportMesh;
                    }

                    if (mannequinHeadMeshComponent != null)
                    {
                        mannequinHeadMeshComponent.Visible = mannequinBodyMeshComponent.Visible && !ExportTask.Options.ExportFace;
                    }

                    if (mannequinFaceMeshComponent != null)
                    {
                        mannequinFaceMeshComponent.Visible = ExportTask.Options.ExportFace;
                    }

                    // Set visibility for Manny
                    var mannyBodyMeshComponent = exportRootEntity.GetComponentInChildren<MannyBodyMeshComponent>();
                    var mannyHeadMeshComponent = exportRootEntity.GetComponentInChildren<MannyHeadMeshComponent>();
                    var mannyFaceMeshComponent = exportRootEntity.GetComponentInChildren<MannyHeadFaceMeshComponent>();

                    if (mannyBodyMeshComponent != null)
                    {
                        mannyBodyMeshComponent.Visible = ExportTask.Options.ExportMesh;
                    }

                    if (mannyHeadMeshComponent != null)
                    {
                        mannyHeadMeshComponent.Visible = mannyBodyMeshComponent.Visible && !ExportTask.Options.ExportFace;
                    }

                    if (mannyFaceMeshComponent != null)
                    {
                        mannyFaceMeshComponent.Visible = ExportTask.Options.ExportFace;
                    }

                    // Only the replaced branch advances it, so ordinary roots do not use up a
                    // retargeting root.
                    charIndex++;
                }
                else
                {
                    // Set visibility for entity
                    if (sourceRootEntity.TryGetComponent(out NewtonComponent newton))
                    {
                        newton.SetShowNewtonFace(ExportTask.Options.ExportFace);
                        newton.SetShowNewtonBody(ExportTask.Options.ExportMesh);
                    }
                    else
                    {
                        foreach (var mesh in sourceRootEntity.GetComponentsInChildren<MeshBaseComponent>())
                        {
                            mesh.Visible = ExportTask.Options.ExportMesh;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each naming set value one-to-one to a skeleton template type; an unlisted value
        /// throws NotImplementedException.
        /// </summary>
        private static SkeletonTemplateResource.SkeletonTemplateType ConvertExportNameSetToSkeletonTemplate(ExportSkeletonNamingSet skeletonNameSet)
        {
            switch (skeletonNameSet)
            {
                case ExportSkeletonNamingSet.Default: return SkeletonTemplateResource.SkeletonTemplateType.Default;
                case ExportSkeletonNamingSet.HumanIK: return SkeletonTemplateResource.SkeletonTemplateType.HumanIK;
                case ExportSkeletonNamingSet.Mixamo: return SkeletonTemplateResource.SkeletonTemplateType.Mixamo;
                case ExportSkeletonNamingSet.UE: return SkeletonTemplateResource.SkeletonTemplateType.UE;
                case ExportSkeletonNamingSet.Biped: return SkeletonTemplateResource.SkeletonTemplateType.Biped;
                default: throw new NotImplementedException(skeletonNameSet.ToString());
            }
        }

        /// <summary>
        /// Suffix put before the extension. The default preset adds nothing, each other listed
        /// preset adds a tag starting with an underscore, and unlisted values throw
        /// NotImplementedException.
        /// </summary>
        private static string GetPresetPostfix(ExportSkeletonPreset preset)
        {
            switch (preset)
            {
                case ExportSkeletonPreset.Default:
                    return "";
                case ExportSkeletonPreset.HumanIK:
                    return "_hik";
                case ExportSkeletonPreset.Mixamo:
                    return "_mixamo";
                case ExportSkeletonPreset.UE4:
                    return "_ue4";
                case ExportSkeletonPreset.UE5:
                    return "_ue5";
                case ExportSkeletonPreset.Biped:
                    return "_biped";
                case ExportSkeletonPreset.IClone:
                    return "_iclone";
                case ExportSkeletonPreset.Custom:
                    return "_custom";
                default: throw new NotImplementedException(preset.ToString());
            }
        }

        /// <summary>
        /// The first pass validates each root, optionally renames it and records bone renames.
        /// ApplyHierachyChanges then runs on all roots. A second pass detaches each export root,
        /// restores its reference pose and calls CreateNodes, which can already read renamed names
        /// through GetMappedEntityName.
        /// </summary>
        private void CreateHierarchy(List<Entity> entities)
        {
            var rootEntities = new List<Entity>(entities);
            // Requires InitializeExport to have created the map; clearing keeps names from an
            // earlier export from carrying over.
            _nameMapping.Clear();

            var templateType = ConvertExportNameSetToSkeletonTemplate(ExportTask.Options.NamingSet);
            var charIndex = 0;
            foreach (var rootEntity in rootEntities)
            {
                // Validate
                if (rootEntity == null) throw new NullReferenceException(nameof(rootEntity));

                // A non-root entity throws a plain Exception naming it.
                if (!rootEntity.IsRoot())
                    throw new Exception(rootEntity.name + " is not a root Entity");

                // Rename root EntityNode
                switch (ExportTask.Options.RootNodeNaming)
                {
                    case ExportRootNodeNaming.ACTOR_NAME:
                        break;
                    case ExportRootNodeNaming.ROOT:
                        rootEntity.name = "Root";
                        break;
                    default:
                        throw new NotImplementedException(ExportTask.Options.RootNodeNaming.ToString());
                }

                // Pick root if needed
                if (GetExportRootEntity(out var exportRoot, rootEntity, charIndex))
                    charIndex++;

                // Apply bone renaming
                if (templateType != SkeletonTemplateResource.SkeletonTemplateType.Default &&
                    exportRoot.TryGetComponent(out HumanoidComponent humanoid))
                {
                    // Only for non-default naming sets, and only when the export root itself
                    // carries a HumanoidComponent. The map is keyed by the humanoid's root guid,
                    // which GetMappedEntityName looks up through entity.root.guid. Dictionary.Add
                    // throws if the same root is added twice.
                    var mapping = new Dictionary<Guid, string>();
                    humanoid.MapSkeletonTemplate(templateType, mapping);
                    _nameMapping.Add(humanoid.entity.root.guid, mapping);
                }
            }

            ApplyHierachyChanges(rootEntities);

            charIndex = 0;
            // With several roots, each gets the namespace "Actor_i" by list position, where i
            // counts every root and not only replaced ones. A single root uses the naming set's
            // namespace, which is empty for every set but one.
            var split = rootEntities.Count > 1;
            var namingSetNameSpace = ExportTask.Options.NamingSet == ExportSkeletonNamingSet.Mixamo ? "mixamorig" : "";
            for (var i = 0; i < rootEntities.Count; i++)
            {
                // charIndex restarts at 0, so this pass maps each replaced character to the same
                // retargeting root as the first pass did.
                if (GetExportRootEntity(out var exportRootEntity, rootEntities[i], charIndex))
                    charIndex++;

                // Per character setup
                exportRootEntity.SetParent(null, false);

                // Set all characters in reference pose
                if (exportRootEntity.TryGetComponentInChildren(out HumanoidComponent humanoidTarget))
                {
                    humanoidTarget.RestoreToReferencePose();
                }

                // Create nodes or skeleton
                CreateNodes(exportRootEntity, split ? $"Actor_{i}" : namingSetNameSpace);
            }
        }

        /// <summary>
        /// Returns the entity whose hierarchy gets written. When a retargeting world exists and the
        /// root itself has a NewtonComponent, that is the charIndex-th retargeting root and the
        /// result is true; otherwise it is the source root and the result is false. Callers advance
        /// charIndex only on true, so with roots [A(Newton), B, C(Newton)], A maps to retargeting
        /// root 0 and C to root 1.
        /// </summary>
        protected bool GetExportRootEntity(out Entity exportRoot, Entity rootEntity, int charIndex)
        {
            exportRoot = rootEntity;

            if (ExportTask.NewtonRetargetingWorld != null && rootEntity.GetComponent<NewtonComponent>() != null)
            {
                exportRoot = ExportTask.NewtonRetargetingWorld.RootEntities[charIndex];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Per-frame root motion samples for one character: the hips' played position and rotation,
        /// plus a grounded centre point and the rotation used for the hips' parent.
        /// </summary>
        private class RootMotionData
        {
            public (Vector3 originalPosition, Quaternion originalRot, Vector3 smoothedPosition, Quaternion smoothedRot)[]
                RootMotion { get; private set; }

            public RootMotionData((Vector3 originalPosition, Quaternion originalRot, Vector3 smoothedPosition, Quaternion smoothedRot)[] rootMotion)
            {
                RootMotion = rootMotion;
            }
        }

        /// <summary>
        /// Keyed by source root guid; AddWorldFrameBegin rebuilds it and AddWorldFrameEnd sets it
        /// to null.
        /// </summary>
        private Dictionary<Guid, RootMotionData> _rootMotionMap;

        /// <summary>
        /// Starts animation output: AnimationPrepare once with the key count, then AnimationBegin
        /// for each export root. With root motion on, humanoid roots are sampled over the whole
        /// range before any frame is written. Frames 10 to 40 give numberOfKeys 31.
        /// </summary>
        private bool AddWorldFrameBegin(List<Entity> entities, int startFrame, int endFrame, TimeFrameRate frameRate)
        {
            if (entities.Count == 0)
                return false;

            var numberOfKeys = endFrame - startFrame + 1;
            AnimationPrepare(startFrame, numberOfKeys, frameRate);
            _rootMotionMap = new Dictionary<Guid, RootMotionData>();

            var exportIndex = 0;
            foreach (var entity in entities)
            {
                var isRetarget = false;
                if (GetExportRootEntity(out var exportEntity, entity, exportIndex))
                {
                    exportIndex++;
                    isRetarget = true;
                }

                AnimationBegin(exportEntity, numberOfKeys);

                // The HumanoidComponent must sit on the export root itself. The source entity is
                // passed, so samples and retarget data are keyed by the source.
                if (ExportTask.Options.ExtractRootMotion && exportEntity.TryGetComponent(out HumanoidComponent humanoid))
                {
                    ExtractRootMotionBegin(entity, humanoid, startFrame, endFrame, frameRate, isRetarget);
                }
            }

            return true;
        }

        /// <summary>
        /// Plays every frame of the range once and records, for each frame, the hips' world
        /// position and rotation plus a grounded centre point, then stores them in _rootMotionMap.
        /// It needs the hips and both upper legs; if any is missing, nothing is stored and
        /// AddWorldFrame leaves that character's hips parent alone.
        /// </summary>
        private void ExtractRootMotionBegin(
            Entity rootEntity,
            HumanoidComponent humanoid,
            int startFrame,
            int endFrame,
            TimeFrameRate frameRate,
            bool isRetarget)
        {
            // Setup source root motion
            var hipsTransformComponent = humanoid.GetBoneEntity(HumanBodyBone.Hips)?.transform;
            var rightUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg)?.transform;
            var leftUpperLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg)?.transform;

            if (hipsTransformComponent != null && rightUpperLeg != null && leftUpperLeg != null)
            {
                var numKeys = endFrame - startFrame + 1;
                // Computed once from the pose before the first playback pass; each sample's
                // rotation is that frame's hips rotation multiplied by this fixed offset.
                var fixParentRot = hipsTransformComponent.parent.rotation * hipsTransformComponent.rotation.Invert();

                var rootMotionData = new (Vector3 originalPosition, Quaternion originalRot, Vector3 smoothedPosition,
                    Quaternion smoothedRot)[numKeys];
                var rootMotionKeyIndex = 0;

                for (var i = startFrame; i <= endFrame; i++)
                {
                    var worldTime = new TimeLong(i, frameRate);

                    // Find root motion from the current position.
                    currentExportClip.PlaybackAnimationPass(worldTime);
                    worldToExport.UpdateAllRetargetedCustomCharacters();

                    // For retargeted characters the constraint runs first, so the export root's
                    // hips follow the just-played source before they are sampled.
                    if (isRetarget)
                        _exportRetargetData[rootEntity].Execute();

                    // The hips and both upper leg positions are summed and scaled by 0.33, roughly
                    // their mean; X values of 0, 0.1 and -0.1 give 0. Y is then set to 0 to keep
                    // the point on the ground plane.
                    var centerPos = (hipsTransformComponent.position +
                                     rightUpperLeg.position +
                                     leftUpperLeg.position) * 0.33f;
                    centerPos.Y = 0.0f;

                    var rotationFromForward = hipsTransformComponent.rotation * fixParentRot;

                    // The slot index runs from 0 alongside the frame loop, so slot k holds frame
                    // startFrame + k.
                    rootMotionData[rootMotionKeyIndex] = (hipsTransformComponent.position, hipsTransformComponent.rotation,
                        centerPos, rotationFromForward);
                    rootMotionKeyIndex++;
                }

                _rootMotionMap.Add(rootEntity.guid, new RootMotionData(rootMotionData));
            }
        }

        /// <summary>
        /// Writes one frame. It plays the clip at worldTime, updates retargeted characters, runs
        /// each character's retarget constraint, and optionally moves the hips' parent to the
        /// sampled root motion. It then calls AddFrame with the export time in milliseconds and
        /// restores the parent, so the moved transform only affects this frame's output.
        /// </summary>
        private void AddWorldFrame(
            List<Entity> entities,
            TimeLong worldTime,
            TimeLong exportTime,
            int exportFrameIndex)
        {
            // Make sure to run in all world hierachies with the current time.
            currentExportClip.PlaybackAnimationPass(worldTime);
            worldToExport.UpdateAllRetargetedCustomCharacters();

            var exportIndex = 0;

            foreach (var entity in entities)
            {
                // Uses the same running index as the other passes; the constraint is looked up by
                // source entity, the key SetupRetargetConstraints used.
                if (GetExportRootEntity(out Entity exportEntity, entity, exportIndex))
                {
                    _exportRetargetData[entity].Execute();
                    exportIndex++;
                }

                // Apply root motion.
                TransformComponent parentToRoot = null;
                var parentOriginalPos = Vector3.Zero;
                var parentOriginalRot = Quaternion.Identity;

                if (ExportTask.Options.ExtractRootMotion)
                {
                    // Only characters sampled by ExtractRootMotionBegin have an entry; the others
                    // are written without root motion.
                    if ((_rootMotionMap?.ContainsKey(entity.guid) ?? false) &&
                        exportEntity.TryGetComponent(out HumanoidComponent humanoid))
                    {
                        var root = humanoid.GetBoneEntity(HumanBodyBone.Hips)?.transform;

                        if (root != null)
                        {
                            // Store original transform of the root's parent.
                            parentToRoot = root.parent;
                            var parentToRootPos = parentToRoot.position;
                            parentOriginalRot = parentToRoot.rotation;
                            parentOriginalPos = parentToRootPos;

                            // exportFrameIndex matches the sample slot because both count from the
                            // range start.
                            var (originalPosition, originalRot, smoothedPosition, smoothedRot) =
                                _rootMotionMap[entity.guid].RootMotion[exportFrameIndex];

                            // Apply root motion transformation.
                            var rootPos = originalPosition;
                            var rootRot = originalRot;
                            var prntPos = smoothedPosition;
                            var prntRot = smoothedRot.ToEulerRad();

                            Quaternion parentRotation;

                            // The parent keeps only the yaw of the sampled rotation; for the two
                            // targets tested here, that yaw is also combined with a fixed yaw of
                            // -π/2 radians, which is -90 degrees.
                            if (ExportTask.Options.SkeletonTarget == ExportSkeletonTarget.MannequinUE4 ||
                                ExportTask.Options.SkeletonTarget == ExportSkeletonTarget.MannyUE5)
                            {
                                parentRotation = Quaternion.CreateFromYawPitchRoll(prntRot.Y, 0, 0);
                                parentRotation = Quaternion.CreateFromYawPitchRoll(-MathF.PI / 2f, 0, 0) * parentRotation;
                            }
                            else
                            {
                                parentRotation = Quaternion.CreateFromYawPitchRoll(prntRot.Y, 0, 0);
                            }

                            // The parent moves to the grounded centre with yaw only. The hips are
                            // then set back to their played world pose, so the body stays where
                            // the clip put it while the parent carries the motion.
                            parentToRoot.position = prntPos;
                            parentToRoot.rotation = parentRotation;
                            root.position = rootPos;
                            root.rotation = rootRot;
                        }
                    }
                }

                // Time comes from GetMillisecondsDouble of the export time, so frame 15 at 30 fps
                // gives 500 ms.
                AddFrame(exportEntity, exportTime.GetMillisecondsDouble(), exportFrameIndex);

                if (parentToRoot != null)
                {
                    parentToRoot.position = parentOriginalPos;
                    parentToRoot.rotation = parentOriginalRot;
                }
            }
        }

        /// <summary>
        /// Ends animation for each export root, drops the root motion samples and clears the
        /// retarget constraints. Writing frames again needs a new AddWorldFrameBegin and
        /// HandleMeshesInWorld.
        /// </summary>
        private void AddWorldFrameEnd(List<Entity> entities)
        {
            var exportIndex = 0;
            foreach (var entity in entities)
            {
                if (GetExportRootEntity(out var exportEntity, entity, exportIndex))
                    exportIndex++;

                _rootMotionMap = null;
                AnimationEnd(exportEntity);
            }

            _exportRetargetData.Clear();
        }

        /// <summary>
        /// For each root it zeroes the local placement, reverts Newton transforms, restores the
        /// reference pose and adds or drops each mesh in the export hierarchy. It then poses and
        /// sizes the Newton skeleton, and for replaced characters builds retarget constraints.
        /// Finally it restores the saved placement onto both source and export root, and optionally
        /// writes the reference pose at zeroTime.
        /// </summary>
        private void HandleMeshesInWorld(List<Entity> entities, Time zeroTime)
        {
            var charIndex = 0;
            foreach (var rootEntity in entities)
            {
                // Remove and store transform while exporting
                MapRootTransform(out var holdTransform, rootEntity);

                // Revert Newton components
                var newtonComponent = rootEntity.GetComponentInChildren<NewtonComponent>();
                ActorProfileComponent.RevertNewtonTransforms(newtonComponent);

                // Revert Entity Humanoid to reference pose
                var humanoidComponent = rootEntity.GetComponentInChildren<HumanoidComponent>();
                humanoidComponent?.RestoreToReferencePose();

                // Add meshes and their skeletons
                var meshComponentEntities = new List<Entity>();

                // Also picks the export root whose hierarchy is scanned for meshes; the result
                // later gates constraint setup and the charIndex advance.
                var setupCharacterConstraints = GetExportRootEntity(out var exportRootEntity, rootEntity, charIndex);

                // Mesh entities are collected first and handled afterwards, so AddMesh and
                // RemoveNode never run while the hierarchy is being enumerated.
                foreach (var entity in new AllEntitiesInHierarchyEnumerable(exportRootEntity))
                {
                    if (entity.GetComponentWithInterface<IMeshComponent>() != null)
                        meshComponentEntities.Add(entity);
                }

                foreach (var meshComponentEntity in meshComponentEntities)
                {
                    // Called for hidden meshes too; its result is passed to AddMesh as
                    // exportSkeleton.
                    var exportSkeleton = AddMeshSkeletonNodes(meshComponentEntity);

                    // Visibility was set earlier in Export by FilterNewtonMeshVisibility.
                    if (meshComponentEntity.GetComponentWithInterface<IMeshComponent>().Visible)
                    {
                        AddMesh(meshComponentEntity, exportSkeleton);
                    }
                    else
                    {
                        RemoveNode(meshComponentEntity);
                    }
                }

                // After the target pose, the hips are placed at leg length above their parent with
                // no rotation; a leg length of 0.9 puts them at (0, 0.9, 0).
                if (newtonComponent != null && newtonComponent.actorProfileComponent != null)
                {
                    newtonComponent.actorProfileComponent.ApplyProfileToSkeleton();
                    PutSkeletonInATargetPose(newtonComponent.humanoidComponent, ExportTask.Options.ReferencePose);

                    newtonComponent.humanoidComponent?.hip.entity.transform.SetLocalPosition(new Vector3(0f,
                        newtonComponent.actorProfileComponent.LegLength(), 0f));
                    newtonComponent.humanoidComponent?.hip.entity.transform.SetLocalRotation(Quaternion.Identity);
                }

                if (setupCharacterConstraints)
                {
                    // For stretchable targets, CopySkeletonSizeOf is called with the export root's
                    // humanoid and the Newton humanoid. The export root's reference hip X and the
                    // local Z of its spine and both shoulders are then set to zero.
                    if (ExportOptionsHelper.IsStretchable(ExportTask.Options.SkeletonTarget))
                    {
                        // Copy skeleton size from the source character to stretch hierarchy
                        var sourceHumanoid = exportRootEntity.GetComponent<HumanoidComponent>();

                        HumanoidExtensions.CopySkeletonSizeOf(sourceHumanoid, newtonComponent.humanoidComponent,
                            true);

                        // Reset root X because it should remain at center of shape
                        var tempSourcePos = sourceHumanoid.referencePose.HipPosition;
                        tempSourcePos.X = 0;
                        sourceHumanoid.referencePose.HipPosition = tempSourcePos;

                        // Reset z for orientation bones since can have different center of shape and still be aligned
                        var bonesToSnapToRoot = new[]
                        {
                            sourceHumanoid.spine.entity.transform,
                            sourceHumanoid.leftshoulder.entity.transform,
                            sourceHumanoid.rightshoulder.entity.transform,
                        };

                        foreach (var bone in bonesToSnapToRoot)
                        {
                            var localPosition = bone.localPosition;
                            localPosition.Z = 0;
                            bone.SetLocalPosition(localPosition);
                        }
                    }

                    // Constraints are built after the skeleton has been posed and sized; charIndex
                    // advances only here, for replaced characters.
                    SetupRetargetConstraints(rootEntity, exportRootEntity, ExportTask.Options.UseAimForThumb,
                        ExportTask.Options.SkeletonTarget);
                    charIndex++;
                }

                // Pop transform
                UnMapRootTransform(rootEntity, holdTransform, exportRootEntity);

                // The reference pose is written only after the saved root placement has been
                // restored.
                if (ExportTask.Options.ExportReferencePose)
                {
                    AddTransformReferencePose(exportRootEntity, zeroTime);
                }
            }
        }

        /// <summary>
        /// Saves the root's local position, rotation and scale, then zeroes the position and sets
        /// an identity rotation, so meshes and skeletons are added with the root at the origin.
        /// Scale is saved but not changed.
        /// </summary>
        private void MapRootTransform(out TransformData holdTransform, Entity rootEntity)
        {
            var exportTransform = rootEntity.transform;

            // Store transform.
            holdTransform = new TransformData(exportTransform.localPosition,
                exportTransform.localRotation,
                exportTransform.localScale);

            // Reset all transform...
            {
                // Reset Position
                var position = exportTransform.localPosition;
                position = Vector3.Zero;
                exportTransform.SetLocalPosition(position);

                // Reset Rotation
                var rotation = exportTransform.localRotation;
                rotation = Quaternion.Identity;
                exportTransform.SetLocalRotation(rotation);
            }
        }

        /// <summary>
        /// Puts the saved local transform, scale included, back on the source root and, when given,
        /// copies the same values onto the export root; for ordinary characters both are the same
        /// entity.
        /// </summary>
        private void UnMapRootTransform(Entity rootEntity, TransformData holdTransform, Entity exportRoot = null)
        {
            var sourceTransform = rootEntity.transform;

            // Restore transform...
            {
                // Position
                var sourcePos = sourceTransform.localPosition;
                sourcePos = holdTransform.LocalPosition;
                sourceTransform.SetLocalPosition(sourcePos);

                // Rotation
                var sourceRot = sourceTransform.localRotation;
                sourceRot = holdTransform.LocalRotation;
                sourceTransform.SetLocalRotation(sourceRot);

                // Scale
                var sourceScale = sourceTransform.localScale;
                sourceScale = holdTransform.LocalScale;
                sourceTransform.SetLocalScale(sourceScale);
            }

            if (exportRoot != null)
            {
                var exportTransform = exportRoot.transform;

                // Position
                var exportPos = exportTransform.localPosition;
                exportPos = holdTransform.LocalPosition;
                exportTransform.SetLocalPosition(exportPos);

                // Rotation
                var exportRot = exportTransform.localRotation;
                exportRot = holdTransform.LocalRotation;
                exportTransform.SetLocalRotation(exportRot);

                // Scale
                var exportScale = exportTransform.localScale;
                exportScale = holdTransform.LocalScale;
                exportTransform.SetLocalScale(exportScale);
            }
        }

        /// <summary>
        /// Holds a local transform saved by MapRootTransform until UnMapRootTransform puts it back.
        /// </summary>
        private class TransformData
        {
            public Vector3 LocalPosition { get; set; }
            public Quaternion LocalRotation { get; set; }
            public Vector3 LocalScale { get; set; }

            public TransformData(Vector3 position, Quaternion rotation, Vector3 scale)
            {
                LocalPosition = position;
                LocalRotation = rotation;
                LocalScale = scale;
            }
        }

        /// <summary>
        /// Pairs one character's retarget constraints with the animatable references that resolve
        /// their "*MainTarget*" and "SourceChar" paths.
        /// </summary>
        private class ExportRetargetData
        {
            private readonly HumanoidRetargetingConstraint _humanoidConstraint;
            private readonly FaceRetargetingConstraint _faceConstraint;
            private readonly BaseAnimatableReference[] _animatables;

            public ExportRetargetData(
                HumanoidRetargetingConstraint humanoidConstraint,
                FaceRetargetingConstraint faceConstraint,
                BaseAnimatableReference[] animatables)
            {
                _humanoidConstraint = humanoidConstraint;
                _faceConstraint = faceConstraint;
                _animatables = animatables;
            }

            public void Execute()
            {
                // The body constraint always runs; the optional face constraint runs after it.
                _humanoidConstraint.Execute(_animatables, null);
                _faceConstraint?.Execute(_animatables, null);
            }
        }

        /// <summary>
        /// Builds the body retarget constraint from the source character to the export root, plus a
        /// face constraint when both sides have a face, and registers them under the source root.
        /// The target hips get the source hips' local position and rotation. Each path is made
        /// relative to that side's AnimatableComponent, labelled to match its AnimatableReference.
        /// </summary>
        private void SetupRetargetConstraints(
            Entity rootEntity,
            Entity exportRoot,
            bool useAimForThumb,
            ExportSkeletonTarget skeletonTarget)
        {
            var humanoidRetargetingConstraint = new HumanoidRetargetingConstraint();
            // Adds the skin configuration only if it is missing, then turns on roll extraction and
            // sets the thumb option on it.
            var skinConfigurationsComponent = exportRoot.AddComponentIfNotExist<RetargetedSkinConfigurationsComponent>();
            skinConfigurationsComponent.configurations.UseRollExtraction = true;
            skinConfigurationsComponent.configurations.UseAimForThumb = useAimForThumb;
            humanoidRetargetingConstraint.OptimizedEvaluation = false;

            var sourceHumanoidComponent = rootEntity.GetComponentInChildren<HumanoidComponent>();
            var targetHumanoidComponent = exportRoot.GetComponentInChildren<HumanoidComponent>();

            targetHumanoidComponent.hip.entity.transform.SetLocalPosition(
                     sourceHumanoidComponent.hip.entity.transform.localPosition);
                        targetHumanoidComponent.hip.entity.transform.SetLocalRotation(
                            sourceHumanoidComponent.hip.entity.transform.localRotation);

            var exportParentAnimatableComponent = exportRoot.GetComponentInChildren<AnimatableComponent>();
            var sourceParentAnimatableComponent = rootEntity.GetComponentInChildren<AnimatableComponent>();

            humanoidRetargetingConstraint.constrainedComponent.SetPath("*MainTarget*",
                exportParentAnimatableComponent.GetPathForComponent(targetHumanoidComponent));
            humanoidRetargetingConstraint.sourceComponent.SetPath("SourceChar",
                sourceParentAnimatableComponent.GetPathForComponent(sourceHumanoidComponent));

            var animatables = new List<BaseAnimatableReference>
            {
                new AnimatableReference("*MainTarget*", exportParentAnimatableComponent),
                new AnimatableReference("SourceChar", sourceParentAnimatableComponent)
            };

            // Picks the export root's face mesh by skeleton target; any other target throws
            // ArgumentOutOfRangeException, even when the source has no face.
            var headFaceComponent = skeletonTarget switch
            {
                ExportSkeletonTarget.Newton => (MeshBaseComponent)exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(),
                ExportSkeletonTarget.Stickton3Spines => (MeshBaseComponent)exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(),
                ExportSkeletonTarget.Stickton4Spines => (MeshBaseComponent)exportRoot.GetComponentInChildren<SticktonHeadFaceMeshComponent>(),
                ExportSkeletonTarget.MannequinUE4 => (MeshBaseComponent)exportRoot.GetComponentInChildren<MannequinHeadFaceMeshComponent>(),
                ExportSkeletonTarget.MannyUE5 => (MeshBaseComponent)exportRoot.GetComponentInChildren<MannyHeadFaceMeshComponent>(),
                _ => throw new ArgumentOutOfRangeException(skeletonTarget.ToString()),
            };

            // The face is retargeted only when the source hierarchy contains "Newton_HeadFace";
            // without it the body alone is retargeted.
            FaceRetargetingConstraint faceRetargetingConstraint = null;
            if (rootEntity.TryFindEntityInHierarchy("Newton_HeadFace", out var newtonFace))
            {
                var facialSourceComponent = newtonFace.GetComponent<NewtonHeadMeshComponent>();

                if (headFaceComponent != null)
                {
                    faceRetargetingConstraint = new FaceRetargetingConstraint();
                    faceRetargetingConstraint.constrainedComponent.SetPath("*MainTarget*",
                        exportParentAnimatableComponent.GetPathForComponent(headFaceComponent));
                    faceRetargetingConstraint.sourceComponent.SetPath("SourceChar",
                        sourceParentAnimatableComponent.GetPathForComponent(facialSourceComponent));
                }
            }

            // Dictionary.Add throws if the same source root is registered twice before
            // AddWorldFrameEnd clears the map.
            _exportRetargetData.Add(rootEntity,
                new ExportRetargetData(humanoidRetargetingConstraint, faceRetargetingConstraint,
                    animatables.ToArray()));
        }

        /// <summary>
        /// True when target is entity itself or one of its ancestors, following parent links until
        /// a root is reached.
        /// </summary>
        private static bool IsChildOfInHierarchy(Entity entity, Entity target)
        {
            if (entity == target)
                return true;

            if (entity.parent == null)
                return false;

            return IsChildOfInHierarchy(entity.parent, target);
        }

        /// <summary>
        /// Replaces each rule's key character with its value in turn; characters without a rule
        /// stay as they are.
        /// </summary>
        private static string ApplyFilenameRules(
            Dictionary<char, char> filenameReplacementRules,
            string dirtyName)
        {
            foreach (var rule in filenameReplacementRules)
            {
                dirtyName = dirtyName.Replace(rule.Key, rule.Value);
            }

            return dirtyName;
        }

        /// <summary>
        /// Puts the preset postfix between the name and the extension and keeps any directory part.
        /// With no directory, Path.Combine gets an empty first part and returns the name alone, so
        /// "Walk.fbx" with the "_biped" postfix becomes "Walk_biped.fbx".
        /// </summary>
        private static string AddSkeletonTargetPostfix(string fileName,
            ExportSkeletonPreset preset)
        {
            var extension = Path.GetExtension(fileName);
            var noExt = Path.GetFileNameWithoutExtension(fileName);

            return Path.Combine(Path.GetDirectoryName(fileName), $"{noExt}{GetPresetPostfix(preset)}{extension}");
        }

        /// <summary>
        /// Maps the post-process progress 0..1 into its band: 0.5 gives Lerp(0.05, 0.3, 0.5) =
        /// 0.175.
        /// </summary>
        private void PostProcessProgressor_onProgressChanged(object sender, float e)
        {
            progressor?.Report(Mathf.Lerp(_postProcessProgressStart, _postProcessProgressEnd, e));
        }

        /// <summary>
        /// Called once per export root with its namespace, after names are mapped and the root has
        /// been detached and put in its reference pose.
        /// </summary>
        protected virtual void CreateNodes(Entity rootEntity, string namespaceName)
        {
        }

        /// <summary>
        /// Called once per export root after AnimationPrepare, with the same key count.
        /// </summary>
        protected abstract void AnimationBegin(Entity rootEntity, int numberOfKeys);

        /// <summary>
        /// Called once before any AnimationBegin, with the range's first frame and its frame count.
        /// </summary>
        protected virtual void AnimationPrepare(int startFrame, int numberOfFrames, TimeFrameRate frameRate)
        {
        }

        /// <summary>
        /// time is in milliseconds and is relative to the range start when StartAnimationAtTimeZero
        /// is set. frameIndex counts from 0 at the range start, and 0 is skipped when the reference
        /// pose is exported.
        /// </summary>
        protected abstract void AddFrame(Entity rootEntity, double time, int frameIndex);

        /// <summary>
        /// Called once per export root after the last frame, and only when the frame loop ran.
        /// </summary>
        protected abstract void AnimationEnd(Entity rootEntity);

        /// <summary>
        /// Called for each mesh entity before AddMesh or RemoveNode; its result becomes AddMesh's
        /// exportSkeleton argument.
        /// </summary>
        protected virtual bool AddMeshSkeletonNodes(Entity entity)
        {
            return false;
        }

        protected virtual void AddMesh(Entity entity, bool exportSkeleton)
        {
        }

        protected virtual void RemoveNode(Entity entity)
        {
        }

        /// <summary>
        /// Called per root when ExportReferencePose is set, after the root transform is restored,
        /// with the zero time computed in Export.
        /// </summary>
        protected virtual void AddTransformReferencePose(Entity rootEntity, Time zeroTime)
        {
        }

        /// <summary>
        /// Runs inside PrepareExportTask. Overrides must still create both maps, because
        /// CreateHierarchy clears _nameMapping and AddMappedEntityId writes to _idMapping.
        /// </summary>
        protected virtual void InitializeExport(Persistence.World world)
        {
            _nameMapping = new Dictionary<Guid, Dictionary<Guid, string>>();
            _idMapping = new Dictionary<Guid, ulong>();
        }

        /// <summary>
        /// Maps an entity guid to the numeric id a subclass registers through AddMappedEntityId.
        /// </summary>
        private Dictionary<Guid, ulong> _idMapping;

        /// <summary>
        /// For roots holding a NewtonComponent, adds identity bind-pose entries for finger tips,
        /// toe tips and the head tip to whichever Newton mesh components are present. Entities
        /// already in a snapshot are skipped, and bones missing from the hierarchy are ignored.
        /// </summary>
        protected virtual void ApplyHierachyChanges(List<Entity> allEntitiesToExport)
        {
            foreach (var root in allEntitiesToExport)
            {
                if (root.TryGetComponentInChildren(out NewtonComponent newtonComponent))
                {
                    if (root.TryGetComponentInChildren(out NewtonHeadlessMeshComponent headlessComponent))
                    {
                        string[] bindPoseComponentBonesList =
                        {
                            "RightFinger1Tip", "RightFinger2Tip", "RightFinger3Tip", "RightFinger4Tip",
                            "RightFinger5Tip",
                            "LeftFinger1Tip", "LeftFinger2Tip", "LeftFinger3Tip", "LeftFinger4Tip", "LeftFinger5Tip",
                            "RightToeTip", "LeftToeTip"
                        };

                        foreach (var bone in bindPoseComponentBonesList)
                        {
                            if (root.TryFindEntityInHierarchy(bone, out var entity))
                            {
                                if (!headlessComponent.BindPoseSnapshot.Contains(entity))
                                    headlessComponent.BindPoseSnapshot.Add(entity, Matrix4x4.Identity);
                            }
                        }
                    }

                    if (root.TryGetComponentInChildren(out NewtonHeadMeshComponent headComponent))
                    {
                        if (root.TryFindEntityInHierarchy("HeadTip", out var entity))
                        {
                            if (!headComponent.BindPoseSnapshot.Contains(entity))
                                headComponent.BindPoseSnapshot.Add(entity, Matrix4x4.Identity);
                        }
                    }

                    if (root.TryGetComponentInChildren(out NewtonHeadFacelessMeshComponent headFacelessComponent))
                    {
                        if (root.TryFindEntityInHierarchy("HeadTip", out var entity))
                        {
                            if (!headFacelessComponent.BindPoseSnapshot.Contains(entity))
                                headFacelessComponent.BindPoseSnapshot.Add(entity, Matrix4x4.Identity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// By default the name is returned unchanged.
        /// </summary>
        protected virtual string NodeNameConvension(string nodeName)
        {
            return nodeName;
        }

        /// <summary>
        /// Returns the renamed bone name when the entity's root has a mapping that contains it;
        /// otherwise it returns the entity's own name.
        /// </summary>
        protected string GetMappedEntityName(Entity entity)
        {
            if (_nameMapping != null && _nameMapping.TryGetValue(entity.root.guid, out var mapping))
            {
                var hasMappedName = mapping.TryGetValue(entity.guid, out var name);
                return !hasMappedName ? entity.name : name;
            }

            return entity.name;
        }

        /// <summary>
        /// When the root has a mapping, it succeeds only for a mapped, non-empty name, so an entity
        /// missing from that mapping gives false. Without a mapping for the root it returns
        /// defaultName and true. Requires _nameMapping to exist, since Count is read directly.
        /// </summary>
        protected bool TryGetEntityMappedNameOrDefault(Entity entity, string defaultName, out string name)
        {
            if (_nameMapping.Count > 0 && _nameMapping.TryGetValue(entity.root.guid, out var mapping))
            {
                return mapping.TryGetValue(entity.guid, out name) && name.Length > 0;
            }

            name = defaultName;
            return true;
        }

        /// <summary>
        /// Dictionary.Add throws when the same guid is registered twice in one export.
        /// </summary>
        protected void AddMappedEntityId(Entity entity, ulong id)
        {
            _idMapping.Add(entity.guid, id);
        }

        protected ulong GetMappedEntityId(Entity entity)
        {
            return GetMappedEntityId(entity.guid);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        protected ulong GetMappedEntityId(Guid entityId)
        {
            if (_idMapping != null)
            {
                if (!_idMapping.TryGetValue(entityId, out var id))
                    return 0;
                return id;
            }

            return 0;
        }

        /// <summary>
        /// A null humanoid is ignored; an unlisted pose falls back to the reference pose, the same
        /// as TPose.
        /// </summary>
        protected void PutSkeletonInATargetPose(HumanoidComponent humanoid, ExportSkeletonPose pose)
        {
            if (humanoid == null)
                return;

            switch (pose)
            {
                case ExportSkeletonPose.TPose:
                    humanoid.RestoreToReferencePose();
                    break;
                case ExportSkeletonPose.StraightPose:
                    humanoid.MakeAStraightPose();
                    break;
                case ExportSkeletonPose.APoseUE4:
                    humanoid.MakeAnAPose(false);
                    break;
                case ExportSkeletonPose.APoseUE5:
                    humanoid.MakeAnAPose(true);
                    break;
                case ExportSkeletonPose.RelaxTPose:
                    humanoid.MakeARelaxTPose();
                    break;
                default:
                    humanoid.RestoreToReferencePose();
                    break;
            }
        }

        /// <summary>
        /// Receives the final path chosen by the private SaveToFile, after the directory exists and
        /// any name collision is resolved.
        /// </summary>
        protected abstract void SaveToFile(string finalFilePath);
        /// <summary>
        /// Used to build the output path; a blank value leaves the extension of the task's path
        /// unchanged.
        /// </summary>
        protected abstract string GetFileExtension();
    }
}
