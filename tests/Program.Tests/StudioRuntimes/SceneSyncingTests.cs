/*
 * Tests SceneSyncing between two local SQLite scene stores, "local" and "remote", opened through
 * SceneAPI. The SceneSyncing under test gets a delegate that hands back the remote SceneAPI as the
 * store to sync with. The first test syncs a new folder asset, then a rename of it, and reads each
 * result back from a fresh SceneAPI over the remote store. The second test runs syncs through
 * RequestSync, with DashboardSyncing listening to data changes, and checks that the returned job
 * completes, and faults with the store error once the delegate throws.
 */
using Entities.Persistence.Texture;
using EntityTypes.Folders;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing;

namespace Program.Tests.StudioRuntimesSyncing;

/// <summary>
/// Scene syncing between two local SQLite scene stores in two folders, the second one standing
/// where the cloud's scene store would be.
/// </summary>
public class SceneSyncingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, under which the local and remote stores sit in
    /// their own folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "h17-sync-" + Guid.NewGuid().ToString("N"));
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();
    private readonly TeamId _team = TeamId.New();
    private readonly ProjectId _project = ProjectId.New();
    private readonly SceneId _scene = SceneId.New();

    public void Dispose()
    {
        // Pools are cleared so the SQLite files are released before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    /// <summary>
    /// The scene's data is loaded before the SceneAPI is returned, since the tests create and read
    /// assets through it straight away.
    /// </summary>
    private async Task<SceneAPI> OpenScene(string folder, LocalTextureLibrary textures)
    {
        var persistence = await SQLiteScenePersistence.Create(Path.Combine(_root, folder), _team, _project, _scene);
        var sceneAPI = new SceneAPI(_logger, _team, _project, _scene, persistence, textures);
        await sceneAPI.LoadSceneData(_team, _project, _scene);
        return sceneAPI;
    }

    /// <summary>Reads an asset back from the store on disk (not from a SceneAPI's cache).</summary>
    private async Task<RmpAsset> ReadFromStore(string folder, LocalTextureLibrary textures, AssetId assetId)
    {
        // A new SceneAPI is opened and disposed for each read, so the result comes from disk and
        // not from a cached SceneAPI.
        using var sceneAPI = await OpenScene(folder, textures);
        return (await sceneAPI.LoadSceneData(_team, _project, _scene)).GetAllSceneAssets().Single(x => x.asset_id == assetId);
    }

    [Fact]
    public async Task Sync_CopiesANewAndThenAChangedLocalAsset_ToTheOtherStore()
    {
        var textures = new LocalTextureLibrary(_root, _logger);
        var local = await OpenScene("local", textures);
        var remote = await OpenScene("remote", textures);
        // The delegate always hands back the remote SceneAPI as the other side of the sync.
        var syncing = new SceneSyncing(_logger, (_, _, _) => Task.FromResult(remote), null, null, null, textures,
            new CommercialManager(_logger, null, isPublicTestEnvironment: false));

        var folder = await CreateFolder(local, "Takes");

        await syncing.SyncSceneData(_team, _project, _scene, local);

        var copied = await ReadFromStore("remote", textures, folder.asset_id);
        // The copied folder's path is its category and name joined by a slash.
        Assert.Equal("CLIP_FOLDER/Takes", copied.folder_path);

        folder.name = "Renamed takes";
        // last_modified is set one past now, so the local change is newer than the remote copy.
        folder.last_modified = TimestampHelper.GetUnixNow() + 1;
        // raiseSync false keeps the update from starting a sync of its own; only the next explicit
        // SyncSceneData sends it.
        await local.UpdateRmpAsset(folder, raiseSync: false);

        await syncing.SyncSceneData(_team, _project, _scene, local);

        Assert.Equal("Renamed takes", (await ReadFromStore("remote", textures, folder.asset_id)).name);
    }

    private async Task<RmpAsset> CreateFolder(SceneAPI sceneAPI, string name)
    {
        var now = TimestampHelper.GetUnixNow();
        return await sceneAPI.CreateFolderAsset(name, name, FolderCategory.CLIP_FOLDER, new RmpAsset
        {
            team_id = _team, project_id = _project, scene_id = _scene, asset_id = AssetId.New(),
            folder_id = FolderId.EmptyFolderId, last_modified = now, created_at = now,
        }, raiseSync: false);
    }

    /// <summary>
    /// A requested sync is queued and run by the dashboard's sync timer; the job it hands back
    /// completes when the scene is synced, or fails with the sync's error.
    /// </summary>
    [Fact]
    public async Task RequestedSync_RunsFromTheQueue_AndCompletesOrFailsItsJob()
    {
        var textures = new LocalTextureLibrary(_root, _logger);
        var local = await OpenScene("local", textures);
        var remote = await OpenScene("remote", textures);
        // Flipping this flag makes the delegate throw IOException instead of handing back the
        // remote store.
        var remoteReachable = true;
        var syncing = new SceneSyncing(_logger,
            (_, _, _) => remoteReachable ? Task.FromResult(remote) : throw new IOException("store unreachable"),
            null, null, null, textures, new CommercialManager(_logger, null, isPublicTestEnvironment: false));
        var dashboardSyncing = new DashboardSyncing(_logger, syncing, () => null, () => null, (_, _, _) => Task.FromResult(local), null,
            new CommercialManager(_logger, null, isPublicTestEnvironment: false));
        // Listening to the dashboard's data changes starts the sync timer that runs queued syncs.
        dashboardSyncing.StartListenToDataChanges(new DashboardAPI(_logger, null));

        var folder = await CreateFolder(local, "Takes");
        // The wait is capped at 30 s, so a job that never completes fails the test instead of
        // hanging it.
        await syncing.RequestSync(local, _team, _project, _scene, syncNow: true, stopOnRemoteChanges: false).EnqueuedTask.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Takes", (await ReadFromStore("remote", textures, folder.asset_id)).name);

        remoteReachable = false;
        await CreateFolder(local, "Poses");
        var failed = syncing.RequestSync(local, _team, _project, _scene, syncNow: true, stopOnRemoteChanges: false);
        // With the store unreachable, the sync fails and the job's task faults with the same
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => failed.EnqueuedTask.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
