/*
 * Stores one team's dashboard projects and scenes in a SQLite file at
 * dataPath/teamId/Dashboard.db3, and keeps scene thumbnails as files in folders beside it. Create
 * builds an instance, makes sure the tables exist and then runs any migrations newer than the
 * VERSION value kept in _Info. Each database method opens its own connection and transaction, and
 * commits only after all of its statements succeed. Writes use the ticks Timestamp column for
 * optimistic concurrency, throwing SQLiteOptimisticConcurrencyException when exactly one row does
 * not match. In-memory entities are changed only after the commit.
 */
using System.Data;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Jalvorix.Configuration;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Syncing;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence;

public sealed partial class SQLiteDashboardPersistence : IDashboardPersistence, IDisposable
{
    /// <summary>
    /// Key of the _Info row whose Value holds the schema version as text, for example "1.0", which
    /// Version.Parse reads back.
    /// </summary>
    private const string VERSION_KEY = "VERSION";

    /// <summary>
    /// Root folder. The database, the legacy JSON file and the thumbnails all sit under
    /// dataPath/teamId.
    /// </summary>
    private readonly string _dataPath;
    /// <summary>
    /// Team checked by the rename and mark methods, which take no teamId argument of their own.
    /// </summary>
    private readonly TeamId _teamId;
    private readonly string _connectionString;

    /// <summary>
    /// The only way to get an instance, since the constructor is private; the returned object
    /// already has its schema created and migrated.
    /// </summary>
    public static async Task<SQLiteDashboardPersistence> Create(string dataPath, TeamId teamId, bool useConnectionPooling = true)
    {
        // The team folder must exist before SQLite can create Dashboard.db3 inside it.
        var appDataPath = Path.Combine(dataPath, teamId.Value).SanitizePath();
        if (!Directory.Exists(appDataPath))
        {
            Directory.CreateDirectory(appDataPath);
        }
        // Pooling stays on only when both the "Debug.useConnectionPooling" setting (default true)
        // and the useConnectionPooling argument are true; either one being false disables it.
        SQLiteDashboardPersistence instance = new(dataPath, teamId, useConnectionPooling: SettingsManager.Current.GetValue("Debug.useConnectionPooling", true) && useConnectionPooling);
        // Tables come first because the migration step reads _Info and inserts into Projects and
        // Scenes.
        await instance.CreateTablesIfNotExists();
        await instance.MigrateIfApplicable();
        return instance;
    }

    /// <summary>
    /// Fixes the connection string for the instance. An empty or whitespace dataPath throws before
    /// any path is built.
    /// </summary>
    private SQLiteDashboardPersistence(string dataPath, TeamId teamId, bool useConnectionPooling = true)
    {
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            throw new ArgumentException("Data path should not be empty or null", nameof(dataPath));
        }

        _dataPath = dataPath;
        _teamId = teamId;

        // The database path is dataPath/teamId/Dashboard.db3, run through SanitizePath.
        string databasePath = Path.Combine(dataPath, teamId.Value, "Dashboard.db3").SanitizePath();
        _connectionString = "Data Source=" + databasePath;

        if (!useConnectionPooling)
        {
            // With Pooling=false, disposing a connection closes the database file instead of
            // returning it to the pool.
            _connectionString += ";Pooling=false";
        }
    }

    /// <summary>
    /// Reads both tables on one connection inside one transaction, so projects and scenes come from
    /// the same state. LoadProjects and LoadScenes share and reset the single command.
    /// </summary>
    public async Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress)
    {
        var result = new DashboardData();

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();
        dbCommand.Transaction = dbTransaction;


        result.projects.AddRange(await LoadProjects(dbCommand));
        result.projectScenesSerialized.AddRange(await LoadScenes(dbCommand));

        // Groups scenes by matching project_id into a new EventList per loaded project. A scene
        // whose project_id matches no loaded project stays only in projectScenesSerialized.
        foreach (var project in result.projects)
        {
            result.projectScenes.Add(project.project_id, new EventList<RmpScene>(result.projectScenesSerialized.Where(x => x.project_id == project.project_id)));
        }

        return result;
    }

    /// <summary>
    /// Inserts a new project row and returns an entity for it. Updating or deleting the project
    /// later needs that returned entity, not the object that was passed in.
    /// </summary>
    public async Task<RmpProject> CreateProject(TeamId teamId, RmpProject project)
    {
        // A null project_id is rejected before any team check or database work.
        if (project.project_id == null)
        {
            throw new ArgumentNullException(nameof(project.project_id));
        }

        if (teamId != project.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        // Initial concurrency stamp. It goes into both the row and the returned entity, so the
        // first update compares equal values.
        var timestamp = DateTime.UtcNow.Ticks;

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        // last_insert_rowid runs on the same connection right after the insert, so it yields the
        // Id of this row.
        dbCommand.CommandText = @"INSERT INTO [Projects]
                                      ([Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                      VALUES (@timestamp, @teamId, @projectId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp);
                                      SELECT last_insert_rowid();";
        dbCommand.Parameters.AddWithValue("@timestamp", timestamp);
        dbCommand.Parameters.AddWithValue("@teamId", project.team_id.Value);
        dbCommand.Parameters.AddWithValue("@projectId", project.project_id.Value);
        dbCommand.Parameters.AddWithValue("@name", project.name);
        dbCommand.Parameters.AddWithValue("@createdAt", project.created_at);
        dbCommand.Parameters.AddWithValue("@createdBy", project.created_by.Value);
        dbCommand.Parameters.AddWithValue("@isDeleted", project.is_deleted);
        // A null operation is stored as SQL NULL through DBNull.Value.
        dbCommand.Parameters.AddWithValue("@operation", (object) project.operation ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@thumbnailLastModified", project.thumbnail_last_modified);
        dbCommand.Parameters.AddWithValue("@lastModified", project.last_modified);
        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", project.localSyncTimestamp);

        // ExecuteScalarAsync returns the result of the trailing SELECT, the new Id. If the insert
        // fails, for example on a duplicate TeamId and ProjectId pair, the exception leaves the
        // method before Commit and the transaction is disposed uncommitted.
        var id = (long) await dbCommand.ExecuteScalarAsync();
        dbTransaction.Commit();
        return ProjectEntity.FromRmpProject(id, timestamp, project);
    }

    /// <summary>
    /// Rewrites all stored project fields except TeamId and ProjectId. The write succeeds only if
    /// the row still has the Timestamp this entity was loaded or last saved with.
    /// </summary>
    public async Task UpdateProject(TeamId teamId, RmpProject rmpProject)
    {
        if (teamId != rmpProject.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (rmpProject is not ProjectEntity projectEntity)
        {
            throw new ArgumentException("Argument must be of type ProjectEntity", nameof(rmpProject));
        }

        // New stamp, written to the row and then copied to the entity after the commit.
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        // Example: the entity holds Timestamp 100 and another writer has already set the row to
        // 150. The WHERE clause matches 0 rows, the exception below is thrown, and nothing is
        // committed.
        dbCommand.CommandText = @"UPDATE [Projects] SET
                                      [name] = @name, [created_at] = @createdAt, [created_by] = @createdBy, [is_deleted] = @isDeleted, [operation] = @operation,
                                      [thumbnail_last_modified] = @thumbnailLastModified, [last_modified] = @lastModified, [localSyncTimestamp] = @localSyncTimestamp,
                                      [Timestamp] = @new_timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @old_timestamp;";
        dbCommand.Parameters.AddWithValue("@name", projectEntity.name);
        dbCommand.Parameters.AddWithValue("@createdAt", projectEntity.created_at);
        dbCommand.Parameters.AddWithValue("@createdBy", projectEntity.created_by.Value);
        dbCommand.Parameters.AddWithValue("@isDeleted", projectEntity.is_deleted);
        dbCommand.Parameters.AddWithValue("@operation", (object) projectEntity.operation ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@thumbnailLastModified", projectEntity.thumbnail_last_modified);
        dbCommand.Parameters.AddWithValue("@lastModified", projectEntity.last_modified);
        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", projectEntity.localSyncTimestamp);
        dbCommand.Parameters.AddWithValue("@new_timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
        dbCommand.Parameters.AddWithValue("@old_timestamp", projectEntity.Timestamp);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        // The entity takes the new stamp only after the commit, so a failed update leaves it
        // holding the value still stored in the row.
        projectEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Removes the project row outright. The row must still carry the entity's Timestamp; a changed
    /// or missing row throws the concurrency exception.
    /// </summary>
    public async Task DeleteProject(TeamId teamId, RmpProject rmpProject)
    {
        if (teamId != rmpProject.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (rmpProject is not ProjectEntity projectEntity)
        {
            throw new ArgumentException("Argument must be of type ProjectEntity", nameof(rmpProject));
        }

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"DELETE FROM [Projects] WHERE [Id] = @id AND [Timestamp] = @timestamp";
        dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
        dbCommand.Parameters.AddWithValue("@timestamp", projectEntity.Timestamp);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
    }

    /// <summary>
    /// Inserts a scene row and returns a SceneEntity holding the new Id and stamp. The team must
    /// match; the stored ProjectId comes from the scene itself.
    /// </summary>
    public async Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
    {
        if (teamId != rmpScene.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        // Initial concurrency stamp, shared by the row and the returned entity.
        var timestamp = DateTime.UtcNow.Ticks;

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"INSERT INTO [Scenes]
                                      ([Timestamp], [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                      VALUES (@timestamp, @teamId, @projectId, @sceneId, @sourceTeamId, @sourceProjectId, @sourceSceneId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp);
                                      SELECT last_insert_rowid();";
        dbCommand.Parameters.AddWithValue("@timestamp", timestamp);
        dbCommand.Parameters.AddWithValue("@teamId", rmpScene.team_id.Value);
        dbCommand.Parameters.AddWithValue("@projectId", rmpScene.project_id.Value);
        dbCommand.Parameters.AddWithValue("@sceneId", rmpScene.scene_id.Value);
        // Source ids are optional. A missing id becomes SQL NULL, and CreateFromDataReader reads
        // that back as null.
        dbCommand.Parameters.AddWithValue("@sourceTeamId", (object) rmpScene.source_team_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@sourceProjectId", (object) rmpScene.source_project_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@sourceSceneId", (object) rmpScene.source_scene_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@name", rmpScene.name);
        dbCommand.Parameters.AddWithValue("@createdAt", rmpScene.created_at);
        dbCommand.Parameters.AddWithValue("@createdBy", rmpScene.created_by.Value);
        dbCommand.Parameters.AddWithValue("@isDeleted", rmpScene.is_deleted);
        dbCommand.Parameters.AddWithValue("@operation", (object) rmpScene.operation ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@thumbnailLastModified", rmpScene.thumbnail_last_modified);
        dbCommand.Parameters.AddWithValue("@lastModified", rmpScene.last_modified);
        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", rmpScene.localSyncTimestamp);

        // The trailing SELECT returns the new row Id. A duplicate team, project and scene triple
        // fails the UNIQUE constraint, and the transaction is left uncommitted.
        var id = (long) await dbCommand.ExecuteScalarAsync();
        dbTransaction.Commit();
        return SceneEntity.FromRmpScene(id, timestamp, rmpScene);
    }

    /// <summary>
    /// Rewrites every stored scene field except the three key ids, guarded by Id and the entity's
    /// current Timestamp like UpdateProject.
    /// </summary>
    public async Task UpdateScene(RmpScene rmpScene)
    {
        if (rmpScene is not SceneEntity sceneEntity)
        {
            throw new ArgumentException("Argument must be of type SceneEntity", nameof(rmpScene));
        }

        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"UPDATE [Scenes] SET
                                      [SourceTeamId] = @sourceTeamId, [SourceProjectId] = @sourceProjectId, [SourceSceneId] = @sourceSceneId,
                                      [name] = @name, [created_at] = @createdAt, [created_by] = @createdBy, [is_deleted] = @isDeleted, [operation] = @operation,
                                      [thumbnail_last_modified] = @thumbnailLastModified, [last_modified] = @lastModified, [localSyncTimestamp] = @localSyncTimestamp,
                                      [Timestamp] = @new_timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @old_timestamp";
        dbCommand.Parameters.AddWithValue("@name", sceneEntity.name);
        dbCommand.Parameters.AddWithValue("@sourceTeamId", (object) sceneEntity.source_team_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@sourceProjectId", (object) sceneEntity.source_project_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@sourceSceneId", (object) sceneEntity.source_scene_id?.Value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@createdAt", sceneEntity.created_at);
        dbCommand.Parameters.AddWithValue("@createdBy", sceneEntity.created_by.Value);
        dbCommand.Parameters.AddWithValue("@isDeleted", sceneEntity.is_deleted);
        dbCommand.Parameters.AddWithValue("@operation", (object) sceneEntity.operation ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@thumbnailLastModified", sceneEntity.thumbnail_last_modified);
        dbCommand.Parameters.AddWithValue("@lastModified", sceneEntity.last_modified);
        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", sceneEntity.localSyncTimestamp);
        dbCommand.Parameters.AddWithValue("@new_timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
        dbCommand.Parameters.AddWithValue("@old_timestamp", sceneEntity.Timestamp);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        // The entity gets the new stamp only after the commit.
        sceneEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Hard delete of the scene row, matched on Id and the entity's Timestamp.
    /// </summary>
    public async Task DeleteScene(TeamId teamId, RmpScene rmpScene)
    {
        if (teamId != rmpScene.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (rmpScene is not SceneEntity sceneEntity)
        {
            throw new ArgumentException("Argument must be of type SceneEntity", nameof(rmpScene));
        }

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"DELETE FROM [Scenes] WHERE [Id] = @id AND [Timestamp] = @timestamp";
        dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
        dbCommand.Parameters.AddWithValue("@timestamp", sceneEntity.Timestamp);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
    }

    /// <summary>
    /// Copying samples is not available in this store; both copy methods throw
    /// NotSupportedException.
    /// </summary>
    public Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene)
    {
        throw new NotSupportedException();
    }

    public Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns a local file path, the same dataPath/team/project/scene/thumbnail.jpg that
    /// UploadSceneThumbnailAsync writes, not a web address.
    /// </summary>
    public string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
    {
        return Path.Combine(_dataPath, teamId.Value, projectId.Value, sceneId.Value, "thumbnail.jpg");
    }

    /// <summary>
    /// Reads a thumbnail file. A missing file yields a completed task holding null. Otherwise the
    /// result is the Base64 text of the file encoded as UTF-8 bytes, so 3 file bytes become 4
    /// Base64 characters and 4 returned bytes. The work runs synchronously.
    /// </summary>
    public Task<byte[]> DownloadFileFromUrlAsync(string thumbnailUrl, CancellationToken cancellationToken)
    {
        if (!File.Exists(thumbnailUrl))
        {
            return Task.FromResult<byte[]>(null);
        }

        byte[] fileBytes = File.ReadAllBytes(thumbnailUrl);

        return Task.FromResult(System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(fileBytes)));
    }

    /// <summary>
    /// Writes the buffer to the scene's thumbnail.jpg and returns that path in the result object. A
    /// null buffer throws before any folder is created.
    /// </summary>
    public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }

        string dirPath = Path.Combine(_dataPath, teamId.Value, projectId.Value, sceneId.Value);
        string downloadUri = Path.Combine(dirPath, "thumbnail.jpg");
        // Creates any missing folders in the chain; existing ones are left as they are.
        Directory.CreateDirectory(dirPath);
        // WriteAllBytes replaces any earlier thumbnail at the same path.
        File.WriteAllBytes(downloadUri, buffer);

        return Task.FromResult(new RmpProjectSceneThumbnail(projectId, sceneId, downloadUri));
    }

    /// <summary>
    /// Changes only name, last_modified and Timestamp. The match is on Id alone, so a concurrent
    /// change does not block the rename; the exception fires only when no row has this Id.
    /// </summary>
    public async Task RenameProject(RmpProject project, string projectName)
    {
        if (_teamId != project.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (project is not ProjectEntity projectEntity)
        {
            throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));
        }

        // last_modified comes from TimestampHelper.GetUnixNow. The concurrency Timestamp is a
        // separate value in DateTime ticks.
        var lastModified = TimestampHelper.GetUnixNow();
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"UPDATE [Projects] SET [name] = @name, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters.AddWithValue("@name", projectName);
        dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
        dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        // Name, last_modified and stamp are copied to the entity only once the commit has
        // succeeded.
        projectEntity.name = projectName;
        projectEntity.last_modified = lastModified;
        projectEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Soft delete: the row stays in the table with is_deleted set to true and a fresh
    /// last_modified, unlike DeleteProject, which removes it.
    /// </summary>
    public async Task MarkProjectDeleted(RmpProject project)
    {
        if (_teamId != project.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (project is not ProjectEntity projectEntity)
        {
            throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));
        }

        var lastModified = TimestampHelper.GetUnixNow();
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"UPDATE [Projects] SET [is_deleted] = @isDeleted, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters.AddWithValue("@isDeleted", true);
        dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
        dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        // The in-memory flag is set through SetDeleted after the commit, matching the stored row.
        projectEntity.SetDeleted(true);
        projectEntity.last_modified = lastModified;
        projectEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Same pattern as RenameProject, applied to the Scenes table and matched on the scene's Id
    /// only.
    /// </summary>
    public async Task RenameScene(RmpScene scene, string sceneName)
    {
        if (_teamId != scene.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (scene is not SceneEntity sceneEntity)
        {
            throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));
        }

        var lastModified = TimestampHelper.GetUnixNow();
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"UPDATE [Scenes] SET [name] = @name, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters.AddWithValue("@name", sceneName);
        dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
        dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        sceneEntity.name = sceneName;
        sceneEntity.last_modified = lastModified;
        sceneEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Touches the project and the scene with the same last_modified and stamp inside one
    /// transaction. The team check reads the scene's team only.
    /// </summary>
    public async Task MarkProjectAndSceneAsModified(RmpProject project, RmpScene scene)
    {
        if (_teamId != scene.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (project is not ProjectEntity projectEntity)
        {
            throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));
        }

        if (scene is not SceneEntity sceneEntity)
        {
            throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));
        }

        var lastModified = TimestampHelper.GetUnixNow();
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        // Parameters are bound once and reused by both statements. Only @id changes between them,
        // and it is typed as an integer up front so its value can be set later.
        dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
        dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
        dbCommand.Parameters.Add("@id", SqliteType.Integer);

        dbCommand.CommandText = @"UPDATE [Projects] SET [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters["@id"].Value = projectEntity.Id;
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        // Same command, new text. If this second update matches no row, the exception skips the
        // commit, so the project update above is rolled back as well.
        dbCommand.CommandText = @"UPDATE [Scenes] SET [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters["@id"].Value = sceneEntity.Id;
        rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        // Both entities are updated in memory only after the two statements are committed
        // together.
        dbTransaction.Commit();
        projectEntity.last_modified = lastModified;
        projectEntity.Timestamp = concurrencyTimestamp;
        sceneEntity.last_modified = lastModified;
        sceneEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Soft delete of a scene: the row is kept and flagged, and the entity is updated only after
    /// the commit.
    /// </summary>
    public async Task MarkSceneDeleted(RmpScene scene)
    {
        if (_teamId != scene.team_id)
        {
            throw new InvalidOperationException("Team mismatch");
        }

        if (scene is not SceneEntity sceneEntity)
        {
            throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));
        }

        var lastModified = TimestampHelper.GetUnixNow();
        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var dbTransaction = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = dbTransaction;
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"UPDATE [Scenes] SET [is_deleted] = @isDeleted, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
        dbCommand.Parameters.AddWithValue("@isDeleted", true);
        dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
        dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
        dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
        int rowsAffected = await dbCommand.ExecuteNonQueryAsync();
        if (rowsAffected != 1)
        {
            throw new SQLiteOptimisticConcurrencyException();
        }

        dbTransaction.Commit();
        sceneEntity.SetDeleted(true);
        sceneEntity.last_modified = lastModified;
        sceneEntity.Timestamp = concurrencyTimestamp;
    }

    /// <summary>
    /// Returns the stored schema version. With no VERSION row it returns new Version(), which is
    /// 0.0.
    /// </summary>
    public async Task<Version> GetVersionInfo()
    {
        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var tx = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;
        string info = await GetInfoWithKey(dbCommand, VERSION_KEY);
        return string.IsNullOrWhiteSpace(info) ? new Version() : Version.Parse(info);
    }

    /// <summary>
    /// Every method opens and disposes its own connection, so the instance holds nothing open
    /// between calls.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Uses the command handed in by LoadData. Parameters are cleared first because the same
    /// command object runs several queries.
    /// </summary>
    private async Task<List<ProjectEntity>> LoadProjects(SqliteCommand dbCommand)
    {
        var result = new List<ProjectEntity>();

        dbCommand.Parameters.Clear();
        dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Projects]";
        // The reader is disposed when this method returns, so LoadScenes can reuse the command
        // afterwards.
        await using var dbReader = await dbCommand.ExecuteReaderAsync();
        while (await dbReader.ReadAsync())
        {
            result.Add(ProjectEntity.CreateFromDataReader(dbReader));
        }

        return result;
    }

    /// <summary>
    /// Same pattern as LoadProjects for the Scenes table. The query text must keep the column order
    /// that SceneEntity.CreateFromDataReader reads by offset.
    /// </summary>
    private async Task<List<SceneEntity>> LoadScenes(SqliteCommand dbCommand)
    {
        var result = new List<SceneEntity>();

        dbCommand.Parameters.Clear();
        dbCommand.CommandText = @"SELECT [Id], [Timestamp],
                  [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId],
                  [name], [created_at], [created_by], [is_deleted], [operation],
                  [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Scenes]";
        await using var dbReader = await dbCommand.ExecuteReaderAsync();
        while (await dbReader.ReadAsync())
        {
            result.Add(SceneEntity.CreateFromDataReader(dbReader));
        }

        return result;
    }

    /// <summary>
    /// Returns null for a NULL column and the string otherwise; the entity readers use it for
    /// nullable text columns.
    /// </summary>
    private static string GetSafeString(IDataRecord @this, int ordinal) => @this.IsDBNull(ordinal) ? null : @this.GetString(ordinal);

    /// <summary>
    /// Adds one history row per applied migration. Type.ToString gives the full type name, with '+'
    /// before a nested class name such as Version_1_0.
    /// </summary>
    private async Task InsertMigrationLog(SqliteCommand dbCommand, Type type, string comments)
    {
        dbCommand.CommandText = @"INSERT INTO [_MigrationsHistory]
                                      ([Type], [Comments], [CreatedUtc])
                                      VALUES(@type, @comments, @timestamp);";
        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@type", type.ToString());
        dbCommand.Parameters.AddWithValue("@comments", (object) comments ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
        await dbCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Upsert on the UNIQUE Key column. A new key gets equal CreatedUtc and UpdatedUtc; an existing
    /// key keeps its CreatedUtc and has Value and UpdatedUtc replaced.
    /// </summary>
    private async Task AddOrUpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
    {
        dbCommand.CommandText = @"INSERT INTO [_Info]
                                     ([Key], [Value], [CreatedUtc], [UpdatedUtc])
                                     VALUES(@key, @value, @timestamp, @timestamp)
                                     ON CONFLICT ([Key]) DO UPDATE SET
                                     [Value] = @value, [UpdatedUtc] = @timestamp;";
        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@key", key);
        dbCommand.Parameters.AddWithValue("@value", (object) value ?? DBNull.Value);
        dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
        await dbCommand.ExecuteNonQueryAsync();
    }

    #region Migrations

    /// <summary>
    /// Runs all four CREATE TABLE IF NOT EXISTS statements in one transaction, so on an existing
    /// database every one of them has no effect.
    /// </summary>
    private async Task CreateTablesIfNotExists()
    {
        await using SqliteConnection dbConnection = new(_connectionString);
        await dbConnection.OpenAsync();
        await using var tx = dbConnection.BeginTransaction();
        await using var dbCommand = dbConnection.CreateCommand();

        dbCommand.Transaction = tx;
        dbCommand.CommandType = CommandType.Text;

        // The _Info and _MigrationsHistory tables are created here too; MigrateIfApplicable reads
        // _Info right after this commit.
        await CreateDbInfoTableIfNotExists(dbCommand);
        await CreateDbMigrationsHistoryTableIfNotExists(dbCommand);

        await CreateProjectsTableIfNotExists(dbCommand);
        await CreateScenesTableIfNotExists(dbCommand);

        tx.Commit();
    }

    /// <summary>
    /// The text is the same as ProjectEntity.CREATE_TABLE_COMMAND_TEXT, so a schema change applies
    /// to both. The task is returned without awaiting, and the caller awaits it before reusing the
    /// command.
    /// </summary>
    private Task CreateProjectsTableIfNotExists(SqliteCommand dbCommand)
    {
        dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [Projects] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId]));";
        return dbCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The text is the same as SceneEntity.CREATE_TABLE_COMMAND_TEXT, and this method is awaited by
    /// its caller in the same way.
    /// </summary>
    private Task CreateScenesTableIfNotExists(SqliteCommand dbCommand)
    {
        dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [Scenes] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [SceneId] TEXT NOT NULL,
                  [SourceTeamId] TEXT,
                  [SourceProjectId] TEXT,
                  [SourceSceneId] TEXT,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId], [SceneId]));";
        return dbCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The UNIQUE constraint on Key is what the ON CONFLICT clause in AddOrUpdateInfoWithKey relies
    /// on.
    /// </summary>
    private async Task CreateDbInfoTableIfNotExists(SqliteCommand dbCommand)
    {
        dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_Info] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Key] TEXT UNIQUE,
                  [Value] TEXT,
                  [CreatedUtc] INTEGER,
                  [UpdatedUtc] INTEGER);";
        await dbCommand.ExecuteNonQueryAsync();
    }

    private async Task CreateDbMigrationsHistoryTableIfNotExists(SqliteCommand dbCommand)
    {
        dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_MigrationsHistory] (
                 [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                 [Type] TEXT,
                 [Comments] TEXT,
                 [CreatedUtc] INTEGER);";
        await dbCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Base for schema steps. Migrate opens its own connection and transaction, runs OnMigrate,
    /// writes a history row and sets VERSION to this step's Version, then commits once.
    /// BeforeMigration and AfterMigration run outside that transaction.
    /// </summary>
    private abstract class Migration : IMigration
    {
        public abstract Version Version { get; }
        public virtual string Info { get; }

        public virtual Task BeforeMigration(SQLiteDashboardPersistence dataContext) => Task.CompletedTask;

        public async Task Migrate(SQLiteDashboardPersistence dataContext)
        {
            await using SqliteConnection dbConnection = new(dataContext._connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            // OnMigrate receives the connection and transaction so the commands it creates join
            // the same transaction.
            await OnMigrate(dataContext, dbConnection, dbTransaction);
            await dataContext.InsertMigrationLog(dbCommand, GetType(), Info);
            await dataContext.AddOrUpdateInfoWithKey(dbCommand, VERSION_KEY, Version.ToString());
            // The commit comes after the version write. If any step throws, neither the data nor
            // the new version is stored, and the migration runs again on the next Create.
            dbTransaction.Commit();
        }

        public virtual Task AfterMigration(SQLiteDashboardPersistence dataContext) => Task.CompletedTask;

        protected abstract Task OnMigrate(SQLiteDashboardPersistence dataContext, SqliteConnection dbConnection, SqliteTransaction dbTransaction);
    }

    private interface IMigration
    {
        public Version Version { get; }
        public Task BeforeMigration(SQLiteDashboardPersistence dataContext);
        public Task Migrate(SQLiteDashboardPersistence dataContext);
        public Task AfterMigration(SQLiteDashboardPersistence dataContext);
    }

    /// <summary>
    /// Version 1.0 step: imports projects and scenes from DashboardData.json in the team folder
    /// into the new tables.
    /// </summary>
    private sealed class Version_1_0 : Migration
    {
        public override Version Version { get; } = new(1, 0);

        protected override async Task OnMigrate(SQLiteDashboardPersistence dataContext, SqliteConnection dbConnection, SqliteTransaction dbTransaction)
        {
            string filePath = Path.Combine(dataContext._dataPath, dataContext._teamId.Value, "DashboardData.json").SanitizePath();
            if (!File.Exists(filePath))
            {
                // Without the JSON file no rows are added, but Migrate still logs the step and
                // records version 1.0.
                return;
            }

            JsonDataSerializer dataSerializer = new(Formatting.Indented, false);
            byte[] buffer = await filePath.ReadFileBytesAsync();
            DashboardData dashboardData = dataSerializer.Deserialize<DashboardData>(buffer);
            // One stamp is shared by every imported project and scene row.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await AddProjects(dbConnection, dbTransaction, dashboardData.projects, concurrencyTimestamp);
            await AddScenes(dbConnection, dbTransaction, dashboardData.projectScenesSerialized, concurrencyTimestamp);
        }

        /// <summary>
        /// Removes the JSON file. It runs after Migrate has committed, so the file is deleted only
        /// once its rows are stored.
        /// </summary>
        public override Task AfterMigration(SQLiteDashboardPersistence dataContext)
        {
            string filePath = Path.Combine(dataContext._dataPath, dataContext._teamId.Value, "DashboardData.json").SanitizePath();
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            return base.AfterMigration(dataContext);
        }

        /// <summary>
        /// Inserts each project with one prepared command: the typed parameters are declared once
        /// and only their values change per row.
        /// </summary>
        private static async Task AddProjects(SqliteConnection dbConnection, SqliteTransaction dbTransaction, List<RmpProject> projects, long timestamp)
        {
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"INSERT INTO [Projects]
                                          ([Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                          VALUES (@timestamp, @teamId, @projectId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp)";
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text);
            dbCommand.Parameters.Add("@projectId", SqliteType.Text);
            dbCommand.Parameters.Add("@name", SqliteType.Text);
            dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
            dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
            dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
            dbCommand.Parameters.Add("@operation", SqliteType.Text);
            dbCommand.Parameters.Add("@thumbnailLastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
            // Prepare is called after the parameters are declared, before the loop binds values.
            dbCommand.Prepare();

            foreach (RmpProject project in projects)
            {
                dbCommand.Parameters["@timestamp"].Value = timestamp;
                dbCommand.Parameters["@teamId"].Value = project.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = project.project_id.Value;
                dbCommand.Parameters["@name"].Value = project.name;
                dbCommand.Parameters["@createdAt"].Value = project.created_at;
                dbCommand.Parameters["@createdBy"].Value = project.created_by.Value;
                dbCommand.Parameters["@isDeleted"].Value = project.is_deleted;
                // A null operation is bound as DBNull.Value.
                dbCommand.Parameters["@operation"].Value = (object) project.operation ?? DBNull.Value;
                dbCommand.Parameters["@thumbnailLastModified"].Value = project.thumbnail_last_modified;
                dbCommand.Parameters["@lastModified"].Value = project.last_modified;
                dbCommand.Parameters["@localSyncTimestamp"].Value = project.localSyncTimestamp;
                await dbCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Same prepared-command pattern as AddProjects, for scenes with their optional source ids.
        /// </summary>
        private static async Task AddScenes(SqliteConnection dbConnection, SqliteTransaction dbTransaction, List<RmpScene> scenes, long timestamp)
        {
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"INSERT INTO [Scenes]
                                          ([Timestamp],
                                           [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId],
                                           [name], [created_at], [created_by], [is_deleted], [operation],
                                           [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                          VALUES (@timestamp,
                                          @teamId, @projectId, @sceneId, @sourceTeamId, @sourceProjectId, @sourceSceneId,
                                          @name, @createdAt, @createdBy, @isDeleted, @operation,
                                          @thumbnailLastModified, @lastModified, @localSyncTimestamp)";

            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text);
            dbCommand.Parameters.Add("@projectId", SqliteType.Text);
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@sourceTeamId", SqliteType.Text);
            dbCommand.Parameters.Add("@sourceProjectId", SqliteType.Text);
            dbCommand.Parameters.Add("@sourceSceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@name", SqliteType.Text);
            dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
            dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
            dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
            dbCommand.Parameters.Add("@operation", SqliteType.Text);
            dbCommand.Parameters.Add("@thumbnailLastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
            dbCommand.Prepare();

            foreach (RmpScene scene in scenes)
            {
                dbCommand.Parameters["@timestamp"].Value = timestamp;
                dbCommand.Parameters["@teamId"].Value = scene.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = scene.project_id.Value;
                dbCommand.Parameters["@sceneId"].Value = scene.scene_id.Value;
                dbCommand.Parameters["@name"].Value = scene.name;
                dbCommand.Parameters["@createdAt"].Value = scene.created_at;
                dbCommand.Parameters["@createdBy"].Value = scene.created_by.Value;
                dbCommand.Parameters["@isDeleted"].Value = scene.is_deleted;
                dbCommand.Parameters["@thumbnailLastModified"].Value = scene.thumbnail_last_modified;
                dbCommand.Parameters["@lastModified"].Value = scene.last_modified;
                dbCommand.Parameters["@localSyncTimestamp"].Value = scene.localSyncTimestamp;
                // The three source ids and operation, the values here that may be null, are set
                // through chained SafeSetValue calls rather than direct assignment.
                dbCommand.Parameters.SafeSetValue("@sourceTeamId", scene.source_team_id?.Value)
                    .SafeSetValue("@sourceProjectId", scene.source_project_id?.Value)
                    .SafeSetValue("@sourceSceneId", scene.source_scene_id?.Value)
                    .SafeSetValue("@operation", scene.operation);
                await dbCommand.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Registered schema steps. MigrateIfApplicable picks the ones whose Version is higher than the
    /// stored one, so a new step needs a higher Version here.
    /// </summary>
    private static readonly List<IMigration> s_migrations = new()
    {
        new Version_1_0()
    };

    /// <summary>
    /// Reads the stored version on a plain connection with no transaction, then applies the pending
    /// migrations one after another.
    /// </summary>
    private async Task MigrateIfApplicable()
    {
        // Starting value for a database with no VERSION row, so every registered migration counts
        // as newer.
        Version dbVersion = new(0, 0);

        await using (SqliteConnection dbConnection = new(_connectionString))
        {
            await dbConnection.OpenAsync();
            await using var dbCommand = dbConnection.CreateCommand();

            string info = await GetInfoWithKey(dbCommand, VERSION_KEY);
            if (!string.IsNullOrWhiteSpace(info))
            {
                dbVersion = Version.Parse(info);
            }
        }

        // Example: a stored value of "1.0" or no row at all. No row gives 0.0, so Version_1_0
        // (1.0) applies. A stored 1.0 makes the filter empty and no migration runs. Ordering by
        // Version applies steps from lowest to highest.
        IEnumerable<IMigration> migrationsToApply = s_migrations.Where(migration => migration.Version > dbVersion)
            .OrderBy(x => x.Version);

        // For each migration, BeforeMigration, Migrate and AfterMigration run in turn. An
        // exception stops the loop, and later migrations are not attempted.
        foreach (IMigration migration in migrationsToApply)
        {
            await migration.BeforeMigration(this);
            await migration.Migrate(this);
            await migration.AfterMigration(this);
        }
    }

    /// <summary>
    /// Returns the Value for the key. With no matching row, ExecuteScalarAsync returns null, and
    /// the cast keeps it null. Callers treat null or whitespace as having no version.
    /// </summary>
    private async Task<string> GetInfoWithKey(SqliteCommand dbCommand, string key)
    {
        dbCommand.CommandType = CommandType.Text;
        dbCommand.CommandText = @"SELECT [Value] FROM [_Info] WHERE [Key] = @key";
        dbCommand.Parameters.Clear();
        dbCommand.Parameters.AddWithValue("@key", key);
        return (string) await dbCommand.ExecuteScalarAsync();
    }

    #endregion
}
