/*
 * Tests SQLiteScenePersistence, which keeps one SQLite database per scene. The first test creates
 * a scene, writes an asset with its data and a group holding it, closes the store, reopens it, and
 * checks the stored version, the asset, the group and the asset's data. The second test writes a
 * database with raw SQL in the tables and version of 1.0, opens it through Create, and checks that
 * the opening migrates it to 1.4. The migration gives the change rows their status and index
 * columns, moves the sync timestamp into _Info, and makes a change id unique per asset. Execute
 * and Query are the raw-SQL helpers that reach the same database file directly.
 */
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Microsoft.Data.Sqlite;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace Program.Tests.StudioRuntimesScenePersistence;

/// <summary>
/// The local scene store: one SQLite database per scene under persistencePath/team/project/scene.
/// </summary>
public class ScenePersistenceTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance gives each test its own folder under the temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "h11-scene-" + Guid.NewGuid().ToString("N"));
    private readonly TeamId _team = TeamId.New();
    private readonly ProjectId _project = ProjectId.New();
    private readonly SceneId _scene = SceneId.New();

    public void Dispose()
    {
        // Pooled connections can keep the database files open; clearing the pools first lets the
        // folder be deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public async Task CreatedScene_GivenAnAssetAndAGroup_HoldsThemWhenReopened()
    {
        var asset = new RmpAsset
        {
            team_id = _team, project_id = _project, scene_id = _scene, asset_id = AssetId.New(), name = "walk",
            asset_type = RmpAsset.GetRmpAssetTypeString(RmpAssetType.TAKE), folder_id = FolderId.EmptyFolderId,
            last_modified = 1000, created_at = 1000,
        };
        // The using block disposes the first store before the second Create opens the same
        // database.
        using (var persistence = await SQLiteScenePersistence.Create(_root, _team, _project, _scene))
        {
            await persistence.CreateSceneAsset("clip data", _team, _project, _scene, FolderId.EmptyFolderId, asset);
            await persistence.CreateSceneAssetGroup(_team, _project, _scene, "group-1", "Takes", new[] { asset.asset_id }, 2000);
        }

        await using var reopened = await SQLiteScenePersistence.Create(_root, _team, _project, _scene);
        Assert.Equal(new Version(1, 4), await reopened.GetVersionInfo());
        SceneData data = await reopened.LoadSceneData(_team, _project, _scene);
        var stored = Assert.Single(data.sceneAssets);
        Assert.Equal(asset.asset_id, stored.asset_id);
        Assert.Equal(("walk", RmpAssetType.TAKE, 1000L), (stored.name, stored.AssetType, stored.last_modified));
        var group = Assert.Single(data.sceneAssetGroups);
        Assert.Equal(("group-1", "Takes"), (group.group_id, group.name));
        // The group's asset is the same object as the scene's stored asset, not a separate copy.
        Assert.Same(stored, Assert.Single(group.assets));
        Assert.Equal("clip data", await reopened.LoadSceneAsset<string>(_team, _project, _scene, asset.asset_id));
    }

    [Fact]
    public async Task Version10Database_IsMigratedTo14_KeepingItsChanges()
    {
        // Folder layout the store expects: root, then team, project and scene ids.
        string sceneFolder = Path.Combine(_root, _team.Value, _project.Value, _scene.Value);
        Directory.CreateDirectory(sceneFolder);
        // SQL value list shared by the inserts below; the ids are new GUID-based values, not user
        // input.
        string ids = $"'{_team.Value}', '{_project.Value}', '{_scene.Value}', 'asset-1'";
        // The tables as version 1.0 wrote them (AssetChanges without Status and Index).
        Execute(sceneFolder,
            "CREATE TABLE [_Info] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Key] TEXT UNIQUE, [Value] TEXT, [CreatedUtc] INTEGER, [UpdatedUtc] INTEGER);" +
            "CREATE TABLE [RmpAssets] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, [TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, [Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT, [LocalSyncTimestamp] INTEGER, [asset_reference] TEXT, [scene_asset_reference] TEXT, [file_last_modified] INTEGER, [thumb_size_jpg] INTEGER, [thumb_size_png] INTEGER, [thumb_size_entities] INTEGER, [fbx_size] INTEGER, [asset_type] TEXT, [asset_subtype] TEXT, [team_tags] TEXT, [take_metadata] TEXT, [clip_subtype] TEXT, [folder_id] TEXT, [folder_path] TEXT, [temp_id] TEXT, [server_sync_ts] INTEGER, [localLastModified] INTEGER);" +
            "CREATE TABLE [AssetChanges] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, [TeamID] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, [ChangeUId] TEXT, [LocalTimestamp] INTEGER, [SyncTimestamp] INTEGER, [messageId] TEXT, [path] TEXT, [serializedProperties] TEXT, [property_change_base64] TEXT);" +
            "INSERT INTO [_Info] ([Key], [Value]) VALUES ('VERSION', '1.0');" +
            $"INSERT INTO [RmpAssets] ([TeamId], [ProjectId], [SceneId], [AssetId], [Name], [server_sync_ts]) VALUES ({ids}, 'actor', 500);" +
            $"INSERT INTO [AssetChanges] ([TeamID], [ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [SyncTimestamp]) VALUES ({ids}, 'synced', 100, 200), ({ids}, 'pending', 300, 0);");

        await using var persistence = await SQLiteScenePersistence.Create(_root, _team, _project, _scene);

        Assert.Equal(new Version(1, 4), await persistence.GetVersionInfo());
        // The migration sets Status from whether a change was synced: the change with
        // SyncTimestamp 200 gets 1000 and the one with 0 gets 0, and both get Index 0.
        Assert.Equal(new[] { "pending:0:0", "synced:1000:0" },
            Query(sceneFolder, "SELECT [ChangeUId] || ':' || [Status] || ':' || [Index] FROM [AssetChanges] ORDER BY [ChangeUId]"));
        // The sync timestamp comes from the asset's server_sync_ts of 500.
        Assert.Equal(new[] { "500" }, Query(sceneFolder, "SELECT [Value] FROM [_Info] WHERE [Key] = 'SYNC_TIMESTAMP'"));
        // 1.2 made a change id unique per asset.
        Assert.Throws<SqliteException>(() => Execute(sceneFolder,
            $"INSERT INTO [AssetChanges] ([TeamID], [ProjectId], [SceneId], [AssetId], [ChangeUId]) VALUES ({ids}, 'synced')"));
    }

    /// <summary>
    /// Pooling is turned off here so that each helper connection releases the file when it is
    /// disposed.
    /// </summary>
    private string DatabaseOf(string sceneFolder) => $"Data Source={Path.Combine(sceneFolder, _scene.Value + ".db3")};Pooling=false";

    private void Execute(string sceneFolder, string sql)
    {
        using var connection = new SqliteConnection(DatabaseOf(sceneFolder));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private List<string> Query(string sceneFolder, string sql)
    {
        using var connection = new SqliteConnection(DatabaseOf(sceneFolder));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }
}
