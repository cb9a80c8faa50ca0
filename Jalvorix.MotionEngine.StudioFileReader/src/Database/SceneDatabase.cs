/*
 * Writes an imported scene into a local SQLite file. It opens the file after creating its folder,
 * builds the schema from embedded DDL scripts, then fills the _Info table and the asset,
 * asset-change, asset-group and texture tables. Each insert method loads one embedded SQL script
 * chosen by file suffix and declares its parameters once. It binds the team, project and scene ids
 * and a per-call timestamp once, then rebinds only the per-row values and runs the same command
 * for each input item. Every method shares the one LocalDatabase created in the constructor and
 * released by DisposeAsync.
 */
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jalvorix.MotionEngine.Common;
using Jalvorix.MotionEngine.StudioFileReader.Model;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.StudioFileReader.Database;

/// <summary>
/// Holds the file path and the three ids that are stamped onto every asset, change, group and
/// texture row this instance inserts.
/// </summary>
public sealed class SceneDatabase : IAsyncDisposable
{
    private readonly string _databaseFilePath;
    private readonly Guid _teamId;
    private readonly Guid _projectId;
    private readonly Guid _sceneId;

    /// <summary>
    /// Single connection wrapper used by every method; the constructor only builds it from the
    /// path, and OpenAsync opens it.
    /// </summary>
    private readonly LocalDatabase _database;

    public SceneDatabase(string databaseFilePath, Guid teamId, Guid projectId, Guid sceneId)
    {
        _databaseFilePath = databaseFilePath;
        _teamId = teamId;
        _projectId = projectId;
        _sceneId = sceneId;
        _database = new LocalDatabase($"Data Source={_databaseFilePath};");
    }

    public async ValueTask OpenAsync(CancellationToken cancellationToken)
    {
        // Ensures the database file's folder exists before opening, since SQLite can create the
        // file but not missing folders; only a null directory result, such as for a root path,
        // reaches the throw.
        Directory.CreateDirectory(Path.GetDirectoryName(_databaseFilePath)
                                  ?? throw new InvalidOperationException($"Parent folder of '{_databaseFilePath}' is null"));

        await _database.OpenAsync(cancellationToken);
    }

    public async ValueTask CreateTables(CancellationToken cancellationToken)
    {
        // The LegacyModelReader type serves only to locate the assembly that embeds the SQL
        // scripts.
        var resourceAssembly = typeof(LegacyModelReader).Assembly;
        // Picks every embedded resource whose name contains "ddl" and ends in ".sql"; scripts run
        // in the order GetResourceNames returns them, and nothing here sorts them.
        var tables = resourceAssembly.GetResourceNames(resourcePath => resourcePath.Contains("ddl") && resourcePath.EndsWith(".sql"))
                                     .Select(resourcePath => resourceAssembly.GetResource(resourcePath));

        foreach (var sql in tables)
        {
            await _database.ExecuteNonQueryAsync(sql, cancellationToken);
        }
    }

    public async Task WriteInfoKeys(CancellationToken token)
    {
        // The command is built without a connection and is executed through _database for each of
        // the three keys below.
        var command = new SqliteCommand("INSERT INTO _Info (Key, Value, CreatedUtc, UpdatedUtc) VALUES (:Key, :Value, :CreatedUtc, :UpdatedUtc)");


        // One instant feeds CreatedUtc, UpdatedUtc and SYNC_TIMESTAMP, so all three rows agree,
        // though in different units.
        var now = DateTimeOffset.UtcNow;

        var p = command.Parameters;
        p.Add(":Key", SqliteType.Text);
        p.Add(":Value", SqliteType.Text);
        // Created and updated times are stored as .NET ticks (100-nanosecond units), not Unix
        // milliseconds.
        p.AddWithValue(":CreatedUtc", now.Ticks);
        p.AddWithValue(":UpdatedUtc", now.Ticks);


        p[":Key"].Value = "VERSION";
        p[":Value"].Value = "1.4";
        await _database.ExecuteNonQueryAsync(command, token);

        p[":Key"].Value = "SYNC_TIMESTAMP";
        // Same instant as the ticks above but in Unix milliseconds: one second later adds
        // 10,000,000 ticks to CreatedUtc but only 1,000 to this value.
        p[":Value"].Value = now.ToUnixTimeMilliseconds();
        await _database.ExecuteNonQueryAsync(command, token);

        p[":Key"].Value = "IS_NEW_SCENE";
        p[":Value"].Value = "FALSE";
        await _database.ExecuteNonQueryAsync(command, token);
    }

    public async Task InsertAssets(IEnumerable<ImportAsset> assets, CancellationToken token)
    {
        var resourceAssembly = typeof(LegacyModelReader).Assembly;
        // Single throws if no embedded resource, or more than one, ends with this suffix, so
        // exactly one insert script must be embedded.
        var insert = resourceAssembly.GetResourceNames(resourcePath => resourcePath.EndsWith(".insert-asset.sql"))
                                     .Select(sql => new SqliteCommand(resourceAssembly.GetResource(sql)))
                                     .Single();


        // Parameters are declared once and only their values change per row; a name used by the
        // script but missing here would make execution fail.
        var p = insert.Parameters;
        p.Add(":AssetId", SqliteType.Text);
        p.Add(":Name", SqliteType.Text);
        p.Add(":CreatedBy", SqliteType.Text);
        p.Add(":LastModified", SqliteType.Integer);
        p.Add(":IsDeleted", SqliteType.Integer);
        p.Add(":CreatedAt", SqliteType.Integer);
        p.Add(":Operation", SqliteType.Text);
        p.Add(":LocalSyncTimestamp", SqliteType.Integer);
        p.Add(":asset_reference", SqliteType.Text);
        p.Add(":scene_asset_reference", SqliteType.Text);
        p.Add(":file_last_modified", SqliteType.Integer);
        p.Add(":thumb_size_jpg", SqliteType.Integer);
        p.Add(":thumb_size_png", SqliteType.Integer);
        p.Add(":thumb_size_entities", SqliteType.Integer);
        p.Add(":fbx_size", SqliteType.Integer);
        p.Add(":asset_type", SqliteType.Text);
        p.Add(":asset_subtype", SqliteType.Text);
        p.Add(":take_metadata", SqliteType.Text);
        p.Add(":clip_subtype", SqliteType.Text);
        p.Add(":folder_id", SqliteType.Text);
        p.Add(":folder_path", SqliteType.Text);
        p.Add(":temp_id", SqliteType.Text);
        p.Add(":server_sync_ts", SqliteType.Integer);
        // Timestamp is captured once per call in ticks and is shared by every row, unlike the
        // per-row Unix-millisecond values below.
        p.AddWithValue(":Timestamp", DateTimeOffset.UtcNow.Ticks);
        // Ids are bound as strings here, once for the whole batch.
        p.AddWithValue(":TeamId", _teamId.ToString());
        p.AddWithValue(":ProjectId", _projectId.ToString());
        p.AddWithValue(":SceneId", _sceneId.ToString());

        foreach (var asset in assets)
        {
            p[":AssetId"].Value = asset.AssetId.ToString();
            p[":Name"].Value = asset.Name ?? (object)DBNull.Value;
            p[":CreatedBy"].Value = asset.CreatedBy.ToString();
            p[":LastModified"].Value = asset.LastModified.ToUnixTimeMilliseconds();
            // A missing IsDeleted flag is written as false rather than NULL.
            p[":IsDeleted"].Value = asset.IsDeleted ?? false;
            p[":CreatedAt"].Value = asset.CreatedAt.ToUnixTimeMilliseconds();
            p[":Operation"].Value = asset.Operation ?? (object)DBNull.Value;
            // Read per row, so rows in one call can carry slightly different sync times.
            p[":LocalSyncTimestamp"].Value = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Both reference columns are always written as NULL for imported assets.
            p[":asset_reference"].Value = DBNull.Value;
            p[":scene_asset_reference"].Value = DBNull.Value;
            p[":file_last_modified"].Value = asset.FileLastModified.ToUnixTimeMilliseconds();
            p[":thumb_size_jpg"].Value = asset.ThumbSizeJpg;
            p[":thumb_size_png"].Value = asset.ThumbSizePng;
            p[":thumb_size_entities"].Value = asset.ThumbSizeEntities;
            p[":fbx_size"].Value = asset.FbxSize;
            p[":asset_type"].Value = asset.AssetType ?? (object)DBNull.Value;
            p[":asset_subtype"].Value = asset.AssetSubtype ?? (object)DBNull.Value;
            // TakeMetadata is stored as its ToString text, or NULL when absent.
            p[":take_metadata"].Value = asset.TakeMetadata?.ToString() ?? (object)DBNull.Value;
            p[":clip_subtype"].Value = asset.ClipSubtype ?? (object)DBNull.Value;
            // A missing folder id is written as Guid.Empty rather than SQL NULL, unlike the other
            // optional columns.
            p[":folder_id"].Value = asset.FolderId ?? Guid.Empty;
            p[":folder_path"].Value = asset.FolderPath ?? (object)DBNull.Value;
            p[":temp_id"].Value = asset.TempId ?? (object)DBNull.Value;
            p[":server_sync_ts"].Value = asset.ServerSyncTs.ToUnixTimeMilliseconds();

            // Re-executes the same command object; every per-row parameter is overwritten above on
            // each pass, so no value leaks from the previous asset.
            await _database.ExecuteNonQueryAsync(insert, token);
        }
    }

    /// <summary>
    /// Same load-script, declare-once, rebind-per-row pattern as InsertAssets, for property change
    /// records.
    /// </summary>
    public async ValueTask InsertAssetChanges(IEnumerable<ImportAssetChange> assetChanges, CancellationToken token)
    {
        var resourceAssembly = typeof(LegacyModelReader).Assembly;
        var insert = resourceAssembly.GetResourceNames(resourcePath => resourcePath.EndsWith(".insert-asset-change.sql"))
                                     .Select(sql => new SqliteCommand(resourceAssembly.GetResource(sql)))
                                     .Single();

        var p = insert.Parameters;
        p.Add(":AssetId", SqliteType.Text);
        p.Add(":ChangeUId", SqliteType.Text);
        p.Add(":LocalTimestamp", SqliteType.Integer);
        p.Add(":SyncTimestamp", SqliteType.Integer);
        p.Add(":path", SqliteType.Text);
        p.Add(":property_change_base64", SqliteType.Text);
        p.Add(":Index", SqliteType.Integer);
        p.AddWithValue(":Timestamp", DateTimeOffset.UtcNow.Ticks);
        p.AddWithValue(":TeamId", _teamId.ToString());
        p.AddWithValue(":ProjectId", _projectId.ToString());
        p.AddWithValue(":SceneId", _sceneId.ToString());

        foreach (var assetChange in assetChanges)
        {
            p[":AssetId"].Value = assetChange.AssetId.ToString();
            p[":ChangeUId"].Value = assetChange.Id;
            p[":LocalTimestamp"].Value = assetChange.ClientTimestamp.ToUnixTimeMilliseconds();
            p[":SyncTimestamp"].Value = assetChange.ServerTimestamp.ToUnixTimeMilliseconds();
            p[":path"].Value = assetChange.PropertyPath;
            p[":property_change_base64"].Value = assetChange.PropertyData;
            // A missing Index is stored as 0.
            p[":Index"].Value = assetChange.Index ?? 0;

            await _database.ExecuteNonQueryAsync(insert, token);
        }
    }

    public async ValueTask InsertAssetGroups(IEnumerable<ImportAssetGroup> assetGroups, CancellationToken token)
    {
        var resourceAssembly = typeof(LegacyModelReader).Assembly;
        var insert = resourceAssembly.GetResourceNames(resourcePath => resourcePath.EndsWith(".insert-asset-group.sql"))
                                     .Select(sql => new SqliteCommand(resourceAssembly.GetResource(sql)))
                                     .Single();

        var p = insert.Parameters;
        p.Add(":Name", SqliteType.Text);
        p.Add(":CreatedBy", SqliteType.Text);
        p.Add(":LastModified", SqliteType.Integer);
        p.Add(":IsDeleted", SqliteType.Integer);
        p.Add(":CreatedAt", SqliteType.Integer);
        p.Add(":Operation", SqliteType.Text);
        p.Add(":LocalSyncTimestamp", SqliteType.Integer);
        p.Add(":GroupId", SqliteType.Text);
        p.Add(":asset_ids", SqliteType.Text);
        p.Add(":localLastModified", SqliteType.Integer);
        // One instant serves both Timestamp (ticks) and every row's localLastModified (Unix
        // milliseconds).
        var now = DateTimeOffset.UtcNow;
        p.AddWithValue(":Timestamp", now.Ticks);
        // These ids are bound as Guid values rather than the strings used by the asset and change
        // inserts.
        p.AddWithValue(":TeamId", _teamId);
        p.AddWithValue(":ProjectId", _projectId);
        p.AddWithValue(":SceneId", _sceneId);

        var jsonOptions = new JsonSerializerOptions { WriteIndented = false };

        foreach (var assetGroup in assetGroups)
        {
            p[":Name"].Value = assetGroup.Name;
            p[":CreatedBy"].Value = assetGroup.CreatedBy;
            // The cast to object? lets a null LastModified fall through to DBNull instead of
            // binding a null nullable long.
            p[":LastModified"].Value = (object?)assetGroup.LastModified?.ToUnixTimeMilliseconds() ?? DBNull.Value;
            p[":IsDeleted"].Value = assetGroup.IsDeleted ?? false;
            p[":CreatedAt"].Value = assetGroup.CreatedAt.ToUnixTimeMilliseconds();
            // A missing Operation becomes an empty string here, whereas InsertAssets writes NULL.
            p[":Operation"].Value = assetGroup.Operation ?? "";
            // Groups always get a local sync timestamp of 0 instead of the current time.
            p[":LocalSyncTimestamp"].Value = 0;
            p[":GroupId"].Value = assetGroup.GroupId;
            // AssetIds is stored as a single-line JSON array text, so a group with two ids yields
            // one bracketed, comma-separated string.
            p[":asset_ids"].Value = JsonSerializer.Serialize(assetGroup.AssetIds, jsonOptions);
            p[":localLastModified"].Value = now.ToUnixTimeMilliseconds();

            await _database.ExecuteNonQueryAsync(insert, token);
        }
    }

    public async ValueTask InsertTextures(IEnumerable<ImportTexture> textures, CancellationToken token)
    {
        var resourceAssembly = typeof(LegacyModelReader).Assembly;
        var insert = resourceAssembly.GetResourceNames(resourcePath => resourcePath.EndsWith(".insert-texture.sql"))
                                     .Select(sql => new SqliteCommand(resourceAssembly.GetResource(sql)))
                                     .Single();

        // CreatedBy is declared as an integer column here, unlike the text CreatedBy of assets and
        // groups.
        var p = insert.Parameters;
        p.Add(":AssetId", SqliteType.Text);
        p.Add(":Name", SqliteType.Text);
        p.Add(":CreatedBy", SqliteType.Integer);
        p.Add(":LastModified", SqliteType.Integer);
        p.Add(":IsDeleted", SqliteType.Integer);
        p.Add(":CreatedAt", SqliteType.Integer);
        p.Add(":LocalSyncTimestamp", SqliteType.Integer);
        p.Add(":texture_id", SqliteType.Text);
        p.Add(":md5", SqliteType.Text);
        p.Add(":file_last_modified", SqliteType.Integer);
        p.Add(":file_size", SqliteType.Integer);
        p.AddWithValue(":Timestamp", DateTimeOffset.UtcNow.Ticks);
        p.AddWithValue(":TeamId", _teamId);
        p.AddWithValue(":ProjectId", _projectId);
        p.AddWithValue(":SceneId", _sceneId);

        foreach (var texture in textures)
        {
            p[":AssetId"].Value = texture.AssetId;
            p[":Name"].Value = texture.Name;
            p[":CreatedBy"].Value = texture.CreatedBy;
            p[":LastModified"].Value = (object?)texture.LastModified?.ToUnixTimeMilliseconds() ?? DBNull.Value;
            p[":IsDeleted"].Value = texture.IsDeleted ?? false;
            p[":CreatedAt"].Value = texture.CreatedAt.ToUnixTimeMilliseconds();
            // Read per row, as in InsertAssets.
            p[":LocalSyncTimestamp"].Value = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            p[":texture_id"].Value = texture.TextureId;
            p[":md5"].Value = texture.Md5;
            // Optional file time and size fall back to NULL when absent.
            p[":file_last_modified"].Value = (object?)texture.FileLastModified?.ToUnixTimeMilliseconds() ?? DBNull.Value;
            p[":file_size"].Value = texture.FileSize ?? (object)DBNull.Value;

            // Same command reused per texture with all row parameters rebound above.
            await _database.ExecuteNonQueryAsync(insert, token);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Releases the shared connection; no method of this instance should be called afterwards.
        await _database.DisposeAsync();
    }
}
