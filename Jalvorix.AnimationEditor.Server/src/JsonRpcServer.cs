/*
 * Exposes an animation editor's scene, clip, curve, segment, smoothing and file-sync operations as
 * JSON-RPC methods over one stream, and hands each call on to a static handler. ServeRpcAsync
 * builds a header-delimited transport with camelCase JSON and creates one JsonRpcServer as the
 * call target. It keeps that same connection in _jsonRpcOut so that methods can push progress
 * notifications back to the client. The server holds the state of the connection: the world, its
 * item index, the scene overview and the active clip. Import and load methods replace the first
 * three together and clear the active clip, while curve and smoothing calls work on whatever clip
 * setActiveClip last chose. The JsonRpc subclass at the end times every request and logs every
 * error before it goes back to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalvorix.AnimationEditor.Server.JsonRpcHandlers;
using Jalvorix.AnimationEditor.Server.models;
using Jalvorix.AnimationEditor.Server.Models;
using Jalvorix.AnimationEditor.Server.RpcModels;
using Jalvorix.AnimationEditor.Server.dto;
using Serilog;
using StreamJsonRpc;
using Protocol = StreamJsonRpc.Protocol;
using CurveEdits_BatchDeleteCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.BatchDeleteCurveKey;
using CurveEdits_BatchInsertCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.BatchInsertCurveKey;
using CurveEdits_BatchUpdateCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.BatchUpdateCurveKey;
using CurveEdits_DeleteCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.DeleteCurveKey;
using CurveEdits_GetNextCurveKeyId = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.GetNextCurveKeyId;
using CurveEdits_InsertCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.InsertCurveKey;
using CurveEdits_UpdateCurveKey = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.UpdateCurveKey;
using CurveEdits_UpdateKeyForCurves = Jalvorix.AnimationEditor.Server.JsonRpcHandlers.CurveEdits.UpdateKeyForCurves;
using Jalvorix.MotionEngine.Common.Progress;
using Jalvorix.MotionEngine.MotionEngine;
using MotionEngineWorld = Jalvorix.MotionEngine.MotionEngine.MotionEngineWorld;

namespace Jalvorix.AnimationEditor.Server;

/// <summary>
/// One instance serves one connection. Methods read the public fields at call time, so each call
/// sees the world and clip that the latest load, import or setActiveClip left behind.
/// </summary>
public class JsonRpcServer
{
    private ILogger _logger;
    /// <summary>
    /// Each import and load method replaces this. The constructor starts it as an empty world, so
    /// calls made before any scene is loaded still have an object to work on.
    /// </summary>
    public MotionEngineWorld MotionEngineWorld;
    public ItemIndexer ItemIndexer;
    /// <summary>
    /// Null until setActiveClip runs. Each load and import, resetActiveClip and, in some cases,
    /// deleteAnimationClip set it back to null. Handlers that take it are passed it as it stands,
    /// including null.
    /// </summary>
    public ClipIndexer? ActiveClip;
    /// <summary>
    /// Null until a scene is imported or loaded. While it is null, getSceneManifest and saveScene
    /// throw InvalidOperationException.
    /// </summary>
    public SceneOverview? _sceneOverview;

    /// <summary>
    /// ServeRpcAsync sets this after construction, so it stays null for a server built any other
    /// way. The progress lambdas use ?. to skip notifications in that case.
    /// </summary>
    private JsonRpc? _jsonRpcOut; // for callbacks/notifications

    /// <summary>
    /// Only sets up state. Connection wiring happens in ServeRpcAsync.
    /// </summary>
    public JsonRpcServer(ILogger logger)
    {
        _logger = logger;

        MotionEngineWorld = new MotionEngineWorld();
        ItemIndexer = new ItemIndexer();
    }

    /// <summary>
    /// Property and dictionary keys are written in camelCase on the wire, and incoming names are
    /// matched with the same policy. A client sending PascalCase names would need a different
    /// policy. Each read makes a new formatter, as a formatter serves only one connection.
    /// </summary>
    public static SystemTextJsonFormatter DefaultFormatter => new ()
    {
        JsonSerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
        }
    };

    /// <summary>
    /// Serves one connection to its end. It builds the transport, the server and the connection,
    /// starts listening, then waits for the connection to finish and returns 0.
    /// </summary>
    public static async Task<int> ServeRpcAsync(Stream stream, ILogger parentLogger)
    {
        var logger = parentLogger.ForContext<JsonRpcServer>();
        var headerDelimitedMessageHandler = new HeaderDelimitedMessageHandler(stream, DefaultFormatter);
        var server = new JsonRpcServer(logger);
        // The server is passed as the target object, so its methods marked with JsonRpcMethod
        // become callable by their wire names. The using disposes the connection once the method
        // returns.
        using var jsonRpcIn = new MotionEngineServerJsonRpc(logger, headerDelimitedMessageHandler, server);

        // The same JsonRpc object carries incoming requests and outgoing notifications. It is set
        // before StartListening so that no request can run while it is still null.
        server._jsonRpcOut = jsonRpcIn;
        // When the stream closes, StreamJsonRpc signals the CancellationToken of methods still
        // running, for example the import, load and save calls that accept one.
        jsonRpcIn.CancelLocallyInvokedMethodsWhenConnectionIsClosed = true;

        // StreamJsonRpc locks its configuration once listening starts, so the option above has to
        // be set before this call.
        jsonRpcIn.StartListening();
        logger.Information("Listening...");

        await jsonRpcIn.Completion;
        return 0;
    }
    
    /// <summary>
    /// Returns the server name, its version and the progress targets, after it sets up and starts
    /// file syncing under appDataDir.
    /// </summary>
    [JsonRpcMethod("initialize")]
    public async Task<InitializeResult> InitializeAsync(string appDataDir, CancellationToken cancellationToken)
    {
        _logger.Information("Initialize method called");

        // GetAssembly may return null, so the executing assembly serves as a fallback. If the
        // attribute is missing, the version falls back to "Unknown".
        var attr = (Assembly.GetAssembly(typeof(JsonRpcServer)) ?? Assembly.GetExecutingAssembly())
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        
        var version = attr?.InformationalVersion ?? "Unknown";
        
        // Cut off the commit hash if present
        var plusIndex = version.IndexOf('+');
        // Example: "2.1.0+a1b2c3" has '+' at index 5, so the version becomes "2.1.0". A version
        // without '+' is kept as it is.
        if (plusIndex != -1)
        {
            version = version[..plusIndex];
        }

        // The token is checked only once, here. It is not passed to the sync setup, so a
        // cancellation during that setup is not observed.
        cancellationToken.ThrowIfCancellationRequested();
        // Throws ArgumentException if appDataDir is null or empty, so no result is returned in
        // that case.
        await SyncApiInitializeSyncProcessAsync(appDataDir);

        // The list of progress targets is fixed. "loadFileProgress" is the notification name that
        // importLocalStudioSceneFilesAsync sends.
        return new InitializeResult()
                {
                    Capabilities = new ServerCapabilities()
                    {
                        AvailableProgressTargets = new List<string>()
                        {
                            "loadFileProgress",
                            "loadAnimationProgress"
                        }
                    },
                    ServerInfo = new ServerInfo()
                    {
                        Name = "Jalvorix Motion Engine Server",
                        Version = version,
                    }
                }
            ;
    }

    /// <summary>
    /// Stops only the sync process. It does not close the connection itself.
    /// </summary>
    [JsonRpcMethod("shutdown")]
    public void ShutdownAsync()
    {
        _logger.Information("Shutdown method called");
        SyncApiHandlers.ShutdownSyncProcess();
    }


    [JsonRpcMethod("applyCurveFitting")]
    public ApplyFittingResultDto ApplyCurveFitting(JsonRpcHandlers.ApplyCurveFitting.Parameters parameters)
    {
        return JsonRpcHandlers.ApplyCurveFitting.Handle(ActiveClip, parameters);
    }

    /// <summary>
    /// This handler and the ones around it that take ActiveClip receive null when no clip has been
    /// set. How they respond to null is up to each handler.
    /// </summary>
    [JsonRpcMethod("evaluateCurve")]
    public EvaluatedCurveDto EvaluateCurve(JsonRpcHandlers.EvaluateCurve.Parameters parameters)
    {
        return JsonRpcHandlers.EvaluateCurve.Handle(ActiveClip, parameters);
    }
    
    [JsonRpcMethod("evaluateCurveAtTime")]
    public float EvaluateCurveAtTime(JsonRpcHandlers.EvaluateCurveAtTime.Parameters parameters)
    {
        return JsonRpcHandlers.EvaluateCurveAtTime.Handle(ActiveClip, parameters);
    }
    
    /// <summary>
    /// Static lookup that reads no server state.
    /// </summary>
    [JsonRpcMethod("getExportSkeletonOptions")]
    public SkeletonOption[] GetExportSkeletonOptions()
    {
        return JsonRpcHandlers.ExportAnimation.HandleGetExportSkeletonOptions();
    }

    [JsonRpcMethod("exportAnimation")]
    public void ExportAnimation(JsonRpcHandlers.ExportAnimation.Parameters parameters)
    {
        // Export works from the whole world and item index, not from the active clip.
        JsonRpcHandlers.ExportAnimation.Handle(_logger, ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("exportLoopSegment")]
    public void ExportLoopSegment(JsonRpcHandlers.ExportLoopSegment.Parameters parameters)
    {
        JsonRpcHandlers.ExportLoopSegment.Handle(_logger, ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("getCharacterData")]
    public CharacterDataDto GetCharacterData(JsonRpcHandlers.GetCharacterData.Parameters parameters)
    {
        return JsonRpcHandlers.GetCharacterData.Handle(ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("getCurveAnimationData")]
    public ClipAnimationDto GetCurveAnimationData()
    {
        // Progress<T> posts each report asynchronously, to the synchronization context present at
        // construction or otherwise to the thread pool. A progress notification can therefore
        // reach the client after the result.
        var progressHandler = new Progress<ProgressStatus>(status =>
        {
            _logger.Information("Reading animation {Status}", status);
            // Each report is logged and sent as a getCurveAnimationDataProgress notification when
            // a connection exists.
            _jsonRpcOut?.NotifyAsync("getCurveAnimationDataProgress", status);
        });

        return JsonRpcHandlers.GetCurveAnimationData.Handle(ActiveClip, ItemIndexer, MotionEngineWorld, progressHandler);
    }

    [JsonRpcMethod("getEvaluatedAnimationData")]
    public EvaluatedAnimationDto GetEvaluatedAnimationData(JsonRpcHandlers.GetEvaluatedAnimationData.Parameters parameters)
    {
        var progressHandler = new Progress<ProgressStatus>(status =>
        {
            // Logs the request parameters alongside each status, then forwards the status as a
            // getEvaluatedAnimationDataProgress notification.
            _logger.Information("Evaluating animation: {Params} / {Status}", parameters, status);
            _jsonRpcOut?.NotifyAsync("getEvaluatedAnimationDataProgress", status);
        });

        return JsonRpcHandlers.GetEvaluatedAnimationData.Handle(ActiveClip, ItemIndexer, MotionEngineWorld, parameters, progressHandler);
    }

    [JsonRpcMethod("getEvaluatedLoopSegment")]
    public EvaluatedAnimationDto GetEvaluatedLoopSegment(JsonRpcHandlers.GetEvaluatedLoopSegment.Parameters parameters)
    {
        return JsonRpcHandlers.GetEvaluatedLoopSegment.Handle(ActiveClip, ItemIndexer, MotionEngineWorld, parameters);
    }
    
    [JsonRpcMethod("getSceneManifest")]
    public SceneManifest GetSceneManifest()
    {
        if (_sceneOverview == null)
        {
            throw new InvalidOperationException("Scene overview is null. No scene loaded?");
        }
        // Builds the manifest from the current index, world and overview. Every import and load
        // method returns its result through this method.
        return JsonRpcHandlers.GetSceneManifest.Handle(ItemIndexer, MotionEngineWorld, _sceneOverview);
    }
    
    [JsonRpcMethod("importLocalStudioSceneFromJsonFolder")]
    public async Task<SceneManifest> ImportLocalStudioSceneFromJsonFolderAsync(ImportLocalStudioSceneFromJsonFolderParameters parameters, CancellationToken cancellationToken)
    {
        // The anonymous object is serialized with the camelCase policy, so the client receives
        // {percent, label}.
        var progressCallback = new Action<float, string>((percent, label) =>
        {
            _jsonRpcOut?.NotifyAsync("importLocalStudioSceneFromJsonFolderProgress", new { percent, label });
        });

        // The handler returns a tuple of the world, the item index and the clip count. The current
        // state is replaced only after the handler finishes.
        var result = await ImportLocalStudioSceneFromJsonFolder.HandleAsync(_logger, parameters.FolderPath, parameters.FPS, progressCallback, cancellationToken);

        MotionEngineWorld = result.Item1;
        ItemIndexer = result.Item2;
        // The old active clip belonged to the replaced world, so it is cleared.
        ResetActiveClip();
        var noOfClips = result.Item3;

        _sceneOverview = new SceneOverview
        {
            SceneId = (parameters.OldId == null ? Guid.NewGuid() : Guid.Parse(parameters.OldId)),
            SceneName = parameters.SceneName,
            NoOfClips = noOfClips,
            ImportSource = parameters.Source
        };

        // The scene is saved right after import. This must follow the assignment above, because
        // SaveSceneAsync throws while _sceneOverview is null.
        await SaveSceneAsync(new SaveScene.Parameters { UserId = parameters.UserId }, cancellationToken);

        return GetSceneManifest();
    }

    /// <summary>
    /// Unlike the folder import, this method takes no CancellationToken, does not save, and always
    /// creates a new scene id with a fixed name.
    /// </summary>
    [JsonRpcMethod("importLocalStudioSceneFilesAsync")]
    public async Task<SceneManifest> ImportLocalStudioSceneFilesAsync(
        string persistencePath,
        string? teamId,
        string? projectId,
        string sceneId,
        double fps)
    {
        var progressCallback = new Action<float, string>((percent, label) =>
        {
            _jsonRpcOut?.NotifyAsync("loadFileProgress", new { percent, label });
        });

        var result = await ImportLocalStudioSceneFiles.HandleAsync(_logger, persistencePath, teamId, projectId, sceneId, fps, progressCallback);

        MotionEngineWorld = result.Item1;
        this.ItemIndexer = result.Item2;
        ResetActiveClip();
        var noOfClips = result.Item3;

        _sceneOverview = new SceneOverview
        {
            SceneId = Guid.NewGuid(),
            SceneName = "Studio Scene",
            NoOfClips = noOfClips,
            ImportSource = new SceneImportSource
            {
                TeamId = Guid.Parse(teamId!),
                ProjectId = Guid.Parse(projectId!),
                SceneId = Guid.Parse(sceneId),
                ImportTime = DateTimeOffset.UtcNow
            }
        };

        return GetSceneManifest();
    }

    [JsonRpcMethod("loadScene")]
    public async Task<SceneManifest> LoadSceneAsync(LoadScene.LoadParameters parameters, CancellationToken cancellationToken)
    {
        // The handler supplies all three parts of the state at once, so the world, the index and
        // the overview always come from the same load.
        var (animationWorld, itemIndexer, sceneOverview) = await LoadScene.HandleAsync(parameters, cancellationToken);

        MotionEngineWorld = animationWorld;
        this.ItemIndexer = itemIndexer;
        _sceneOverview = sceneOverview;

        // Clears the clip selected in the previous scene.
        ResetActiveClip();

        return GetSceneManifest();
    }

    [JsonRpcMethod("downloadAndLoadScene")]
    public async Task<SceneManifest> DownloadAndLoadSceneAsync(LoadScene.DownloadAndLoadParameters parameters, CancellationToken cancellationToken)
    {
        // Same state swap as loadScene, but the handler first downloads the scene.
        var (animationWorld, itemIndexer, sceneOverview) = await LoadScene.DownloadAndLoadSceneAsync(parameters, cancellationToken);

        MotionEngineWorld = animationWorld;
        this.ItemIndexer = itemIndexer;
        _sceneOverview = sceneOverview;

        ResetActiveClip();
        return GetSceneManifest();
    }

    [JsonRpcMethod("loadSceneObsolete")]
    public async Task<SceneManifest> ObsoleteLoadSceneAsync(LoadScene.ObsoleteParameters parameters, CancellationToken cancellationToken)
    {
        // Same state swap as loadScene, but through the handler's older load path.
        var (animationWorld, itemIndexer, sceneOverview) = await LoadScene.ObsoleteHandleAsync(parameters, cancellationToken);

        MotionEngineWorld = animationWorld;
        this.ItemIndexer = itemIndexer;
        _sceneOverview = sceneOverview;

        ResetActiveClip();
        return GetSceneManifest();
    }

    /// <summary>
    /// Also called internally after every load and import, so the client rarely needs to call it
    /// directly.
    /// </summary>
    [JsonRpcMethod("resetActiveClip")]
    public void ResetActiveClip()
    {
        ActiveClip = null;
    }

    /// <summary>
    /// Not async, so the null check throws straight to the caller instead of returning a faulted
    /// task. Otherwise the handler's task is returned without being awaited here.
    /// </summary>
    [JsonRpcMethod("saveScene")]
    public Task<OperationResult> SaveSceneAsync(SaveScene.Parameters parameters, CancellationToken cancellationToken)
    {
        if (_sceneOverview == null)
        {
            throw new InvalidOperationException("sceneOverview is null, is a scene loaded?");
        }

        return SaveScene.HandleAsync(_logger, parameters, _sceneOverview, MotionEngineWorld, cancellationToken);
    }

    [JsonRpcMethod("saveSceneObsolete")]
    public Task<OperationResult> ObsoleteSaveSceneAsync(SaveScene.ObsoleteParameters parameters, CancellationToken cancellationToken)
    {
        // Unlike saveScene, this path needs no loaded scene overview.
        return SaveScene.ObsoleteHandleAsync(_logger, MotionEngineWorld, parameters, cancellationToken);
    }

    [JsonRpcMethod("setActiveClip")]
    public void SetActiveClip(JsonRpcHandlers.SetActiveClip.ClipParameters parameters)
    {
        // Replaces the active clip with whatever the handler returns for the current index and
        // world.
        ActiveClip = JsonRpcHandlers.SetActiveClip.Handle(ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("importGltfClip")]
    public async Task<ImportGltfClipResult> ImportGltfClipAsync(ImportGltfClip.Parameters parameters)
    {
        return await ImportGltfClip.HandleAsync(_logger, ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("renameAnimationClip")]
    public bool RenameAnimationClip(Guid clipId, string newName)
    {
        // Passes on the world's boolean result unchanged.
        return MotionEngineWorld.RenameAnimationClip(clipId, newName);
    }

    [JsonRpcMethod("deleteAnimationClip")]
    public DeleteClip.Result DeleteAnimationClip(DeleteClip.Parameters parameters)
    {
        // The handler reports NextClipId, which the check below compares against the active clip.
        var result = DeleteClip.Handle(ItemIndexer, MotionEngineWorld, parameters);

        // The active clip is kept only if its id equals NextClipId. Example: with active clip C,
        // deleting D with NextClipId E clears it, while NextClipId C keeps it.
        if (ActiveClip != null && ActiveClip.Clip.Id != result.NextClipId)
        {
            ActiveClip = null;
        }

        return result;
    }

    /// <summary>
    /// The curve key edits that follow each pass the active clip and return the handler's result
    /// unchanged.
    /// </summary>
    [JsonRpcMethod("batchDeleteCurveKey")]
    public EvaluatedCurveDto BatchDeleteCurveKey(CurveEdits_BatchDeleteCurveKey.Parameters parameters)
    {
        return CurveEdits_BatchDeleteCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("batchInsertCurveKey")]
    public EvaluatedCurveDto BatchInsertCurveKey(CurveEdits_BatchInsertCurveKey.Parameters parameters)
    {
        return CurveEdits_BatchInsertCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("batchUpdateCurveKey")]
    public EvaluatedCurveDto BatchUpdateCurveKey(CurveEdits_BatchUpdateCurveKey.Parameters parameters)
    {
        return CurveEdits_BatchUpdateCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("deleteCurveKey")]
    public EvaluatedCurveDto DeleteCurveKey(CurveEdits_DeleteCurveKey.Parameters parameters)
    {
        return CurveEdits_DeleteCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("getNextCurveKeyId")]
    public ReservedCurveKeyDto GetNextCurveKeyId(CurveEdits_GetNextCurveKeyId.Parameters parameters)
    {
        // Returns a reserved key id from the active clip rather than an evaluated curve.
        return CurveEdits_GetNextCurveKeyId.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("insertCurveKey")]
    public EvaluatedCurveDto InsertCurveKey(CurveEdits_InsertCurveKey.Parameters parameters)
    {
        return CurveEdits_InsertCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("updateCurveKey")]
    public EvaluatedCurveDto UpdateCurveKey(CurveEdits_UpdateCurveKey.Parameters parameters)
    {
        return CurveEdits_UpdateCurveKey.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("updateKeyForCurves")]
    public EvaluatedCurveDto UpdateKeyForCurves(CurveEdits_UpdateKeyForCurves.Parameters parameters)
    {
        return CurveEdits_UpdateKeyForCurves.Handle(ActiveClip, parameters);
    }

    [JsonRpcMethod("clipSegmentCreate")]
    public SegmentInfo ClipSegmentCreate(JsonRpcHandlers.ClipSegmentCreate.Parameters parameters)
    {
        // Only creation uses the active clip. Update, rename and range changes need just the
        // index, and delete also passes the world.
        return JsonRpcHandlers.ClipSegmentCreate.Handle(ActiveClip, ItemIndexer, MotionEngineWorld, parameters);
    }

    [JsonRpcMethod("clipSegmentUpdate")]
    public void ClipSegmentUpdate(JsonRpcHandlers.ClipSegmentUpdate.Parameters parameters)
    {
        JsonRpcHandlers.ClipSegmentUpdate.Handle(ItemIndexer, parameters);
    }

    [JsonRpcMethod("clipSegmentUpdateName")]
    public void ClipSegmentUpdateName(JsonRpcHandlers.ClipSegmentUpdateName.Parameters parameters)
    {
        JsonRpcHandlers.ClipSegmentUpdateName.Handle(ItemIndexer, parameters);
    }

    [JsonRpcMethod("clipSegmentUpdateRange")]
    public void ClipSegmentUpdateRange(JsonRpcHandlers.ClipSegmentUpdateRange.Parameters parameters)
    {
        JsonRpcHandlers.ClipSegmentUpdateRange.Handle(ItemIndexer, parameters);
    }

    [JsonRpcMethod("clipSegmentDelete")]
    public void ClipSegmentDelete(JsonRpcHandlers.ClipSegmentDelete.Parameters parameters)
    {
        JsonRpcHandlers.ClipSegmentDelete.Handle(ItemIndexer, MotionEngineWorld, parameters);
    }
    
    [JsonRpcMethod("setSmoothingSegment")]
    public void SetSmoothingSegment(JsonRpcHandlers.SetSmoothingSegment.Parameters parameters)
    {
        // Smoothing edits take both the active clip and the world.
        JsonRpcHandlers.SetSmoothingSegment.Handle(ActiveClip, MotionEngineWorld, parameters);
    }
    
    [JsonRpcMethod("deleteSmoothingSegment")]
    public void DeleteSmoothingSegment(JsonRpcHandlers.DeleteSmoothingSegment.Parameters parameters)
    {
        JsonRpcHandlers.DeleteSmoothingSegment.Handle(ActiveClip, MotionEngineWorld, parameters);
    }
    
    [JsonRpcMethod("getSmoothingSegments")]
    public List<JsonRpcHandlers.GetSmoothingSegments.SmoothingSegment> GetSmoothingSegments()
    {
        return JsonRpcHandlers.GetSmoothingSegments.Handle(ActiveClip);
    }
    
    [JsonRpcMethod("getSmoothingGroups")]
    public List<JsonRpcHandlers.GetSmoothingGroups.SmoothingGroupInfo> GetSmoothingGroups()
    {
        // Static lookup that needs no clip or scene.
        return JsonRpcHandlers.GetSmoothingGroups.Handle();
    }
    
    [JsonRpcMethod("getFileInfos")]
    public async Task<List<JsonRpcHandlers.FileSyncing.FileInfo>> GetFileInfosAsync(string userId)
    {
        // A blank or whitespace userId passes null to the handler.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return await SyncApiHandlers.GetFileInfosAsync(null);
        }

        // Any other value must parse as a GUID, otherwise the client receives an
        // ArgumentException.
        if (!Guid.TryParse(userId, out var id))
        {
            throw new ArgumentException("Not a valid guid");
        }
        
        return await SyncApiHandlers.GetFileInfosAsync(id);
    }
    
    /// <summary>
    /// Validates its inputs, makes sure the Scenes directory exists, initializes syncing with a
    /// database file inside it, and only then starts the sync process.
    /// </summary>
    private async Task SyncApiInitializeSyncProcessAsync(string appDataDir)
    {
        ArgumentNullException.ThrowIfNull(_logger, "logger");
        ArgumentException.ThrowIfNullOrEmpty(appDataDir, "appDataDir");

        var scenesPath = GetScenesPath(appDataDir);

        // The scenes database lives inside the Scenes directory, next to the scene files.
        var dbFilePath = Path.Combine(scenesPath, "scenes.db");
        // ApplicationService receives _jsonRpcOut with !, which is null for a server not started
        // by ServeRpcAsync. Each call creates a new HttpClient with a 10-minute timeout for
        // uploads.
        await SyncApiHandlers.InitializeSyncProcessAsync(
            _logger,
            new ApplicationService(_jsonRpcOut!),
            new JsonRpcHandlers.FileSyncing.HttpFileUploader(new HttpClient { Timeout = TimeSpan.FromMinutes(10) }),
            dbFilePath,
            scenesPath
        );

        // Started only after initialization has completed.
        SyncApiHandlers.StartSyncProcess();
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing when the directory already exists. A failure is
    /// logged together with appDataDir and rethrown with its original stack.
    /// </summary>
    private string GetScenesPath(string appDataDir)
    {
        try {
            var scenesPath = Path.Combine(appDataDir, "Scenes");

            Directory.CreateDirectory(scenesPath);

            _logger.Information("Scenes directory is '{ScenesDir}'", scenesPath);

            return scenesPath;
        } catch (Exception ex)
        {
            _logger.Error(ex, "Failed to create 'Scenes' directory in {AppDataDir}", appDataDir);
            throw;
        }
    }
}

/// <summary>
/// JsonRpc subclass that times each request and logs each error. Its four constructors mirror the
/// base class; ServeRpcAsync uses the one with a message handler and a target.
/// </summary>
internal class MotionEngineServerJsonRpc : JsonRpc
{
    private readonly ILogger _logger;

    public MotionEngineServerJsonRpc(ILogger parentLogger, System.IO.Stream stream) : base(stream)
    {
        _logger = parentLogger.ForContext<MotionEngineServerJsonRpc>();
    }

    public
        MotionEngineServerJsonRpc(ILogger parentLogger, System.IO.Stream sendingStream,
            System.IO.Stream receivingStream, object? target = null) : base(sendingStream, receivingStream, target)
    {
        _logger = parentLogger.ForContext<MotionEngineServerJsonRpc>();
    }

    public MotionEngineServerJsonRpc(
        ILogger parentLogger,
        IJsonRpcMessageHandler messageHandler,
        object? target)
        : base(messageHandler, target)
    {
        _logger = parentLogger.ForContext<MotionEngineServerJsonRpc>();
    }

    public MotionEngineServerJsonRpc(ILogger parentLogger, IJsonRpcMessageHandler messageHandler)
        : base(messageHandler)
    {
        _logger = parentLogger.ForContext<MotionEngineServerJsonRpc>();
    }

    protected override async ValueTask<Protocol.JsonRpcMessage> DispatchRequestAsync(Protocol.JsonRpcRequest request,
        TargetMethod? targetMethod, CancellationToken cancellationToken)
    {
        // Stopwatch timestamps give high-resolution elapsed time that system clock changes do not
        // affect.
        var timestampStart = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            return await base.DispatchRequestAsync(request, targetMethod, cancellationToken);
        }
        finally
        {
            var timestampEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            // Ticks are converted to milliseconds. Example: a difference of 5,000,000 ticks at a
            // Frequency of 10,000,000 gives 0.5 s × 1000 = 500 ms, logged at Debug level with four
            // decimals.
            var timeElapsed = (double)(timestampEnd - timestampStart) / System.Diagnostics.Stopwatch.Frequency * 1000.0;
            _logger.Debug("Finished {Request} in {ElapsedMilliseconds:F4}ms", request, timeElapsed);
        }
    }

    /// <summary>
    /// StreamJsonRpc calls this when a method throws, to build the error sent to the client. The
    /// full exception is logged here, and the base class then builds the error detail.
    /// </summary>
    protected override Protocol.JsonRpcError.ErrorDetail CreateErrorDetails(Protocol.JsonRpcRequest request,
        Exception exception)
    {
        _logger.Error(exception, "Error in request {Request}", request);
        return base.CreateErrorDetails(request, exception);
    }
}

/// <summary>
/// Attribute that holds a name and a description, both read-only and set from its primary
/// constructor.
/// </summary>
public class OptionAttribute(string name, string description) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
}
