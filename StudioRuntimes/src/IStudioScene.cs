/*
 * Declares an open scene by combining the edit commands of IStudioSceneCommands with the undo/redo
 * stack of IStudioCommandStack. It adds folder management, asset and clip creation, FBX and
 * custom-character import, export scheduling and access to an IStudioLiveStreamer. Events report
 * command-API calibration, recording and live-stream inputs, folder and element changes, and
 * applied remote changes. The scene also exposes its World, its animator controllers, its team,
 * project and scene ids, isSyncing and an unsynced data count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.Animator;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Connection;
using Entities.ExposedDetails.DetailContainers;
using Entities.ExposedDetails.Methods;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Persistence.Texture;
using Entities.Abstractions.Generics;
using EntitiesExporters.Export;
using EntitiesExporters.Importers.FBX;
using EntityTypes.Folders;
using EntityTypes.CommandApiTypes;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.TransformHandles;
using StudioRuntimes.Utilities;
using TaskManagement;
using Entities.Animation.AnimXCurves;
using Studio.LiveStreamFrames;

namespace StudioRuntimes {
    public interface IStudioScene: IStudioSceneCommands, IStudioCommandStack, IDisposable {
        event EventHandler<CommandAPICalibrationInput> onCalibrateCommand;
        event EventHandler<CommandAPIRecordingInput> onStartRecordingCommand;
        event EventHandler<CommandAPIRecordingInput> onStopRecordingCommand;
        event EventHandler<CommandAPILiveStreamInput> OnLiveStreamCommand;
        event EventHandler<SceneElementFolderChangeArgs> onSceneElementFolderChangeArgs;
        event EventHandler<SceneElementUpdatedArgs> onSceneElementUpdated;
        event EventHandler<SerializedPropertyChange> onRemoteChangesApplied;

        EventList<StudioFolder> ClipFolders { get; }
        World world { get; }
        IWorld.LiveActionStatePoller LiveActionStatePoller { get; }
        SceneAPI sceneAPI { get; }
        WorldAnimatorController worldAnimatorController { get; }
        PostProcessAnimatorController postProcessController { get; }
        TeamId teamId { get; }
        ProjectId projectId { get; }
        SceneId sceneId { get; }
        bool isSyncing { get; }

        int GetUnsyncedDataCount();
        Task<bool> ImportFBXFile(string fbxFilePath, FbxImporterOptions fbxImporterOptions, RmpAssetType assetType);
        /// <summary>
        /// Returns a type nested in the concrete StudioScene class, so callers of this interface
        /// still depend on that class.
        /// </summary>
        public Task<StudioScene.ImportCustomCharacterResult> ImportCustomCharacter(string filePath, CancellationToken cancellationToken);

        /// <summary>
        /// Returns TaskManagement's ITask rather than a System.Threading.Tasks.Task.
        /// </summary>
        ITask ScheduleExportTask(IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary, ExportTask task);
        /// <summary>
        /// progress and awaitFullUpload are optional here and in CreateSceneElement, defaulting to
        /// null and false.
        /// </summary>
        Task<Entity> CreateDefaultAsset(RmpAssetType assetType, StudioFolder folder = null, IProgress<float> progress = null, bool awaitFullUpload = false);
        SceneElementMetadata GetSceneElementMetadata(ISceneElement sceneElement);
        /// <summary>
        /// The defaults differ: CreateFolder uses CLIP_FOLDER, while FindFolderById and
        /// FindFolderByName use FOLDER. A folder made with defaults and then looked up with
        /// defaults is therefore given two different categories.
        /// </summary>
        Task<FolderId> CreateFolder(string folderName, string folderPath, FolderCategory folderCategory = FolderCategory.CLIP_FOLDER);
        /// <summary>
        /// deleteContents defaults to false; EmptyFolderContents is a separate call.
        /// </summary>
        Task DeleteFolder(StudioFolder folder, bool deleteContents = false);
        Task EmptyFolderContents(StudioFolder folder);
        FolderId GetFolderIdForAsset(ISceneElement sceneElement);
        Task UpdateAssetToFolder(ISceneElement sceneElement, StudioFolder folder);
        Task RenameFolder(string newName, StudioFolder folder, IProgress<float> progress = null);
        StudioFolder FindFolderById(FolderId folderId, FolderCategory category = FolderCategory.FOLDER);
        StudioFolder FindFolderByName(string folderName, FolderCategory category = FolderCategory.FOLDER);
        bool IsInFolder(ISceneElement sceneElement, out FolderId folderId);
        Task<bool> DeleteSceneElement(ISceneElement sceneElement);
        /// <summary>
        /// The new() constraint means ClipType needs a public parameterless constructor; takeName
        /// is the only required argument.
        /// </summary>
        Task<ClipType> CreateAnimationClip<ClipType>(string takeName, StudioFolder folder = null, bool markActiveTake = false, IProgress<float> progress = null) where ClipType : AnimationClip, new();
        Task<bool> CreateSceneElement<T>(T sceneElement, RmpAssetType assetType, StudioFolder folder = null, IProgress<float> progress = null, bool awaitFullUpload = false) where T : ISceneElement;
        IStudioLiveStreamer GetStudioLiveStreamer();
    }
}
