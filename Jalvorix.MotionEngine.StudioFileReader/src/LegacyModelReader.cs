using System.IO.Compression;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Entities.Persistence.Serializer;
using Entities.Persistence.Texture;
using EntitiesResources;
using JalvorixTeams.models.ValueObjects;
using Jalvorix.MotionEngine.StudioFileReader.Database;
using Jalvorix.MotionEngine.StudioFileReader.Model;
using Jalvorix.MotionEngine.StudioModel;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace Jalvorix.MotionEngine.StudioFileReader;

/// <summary>
/// Reads entity data from a Studio database file (.db3) or scene export into an <see cref="IWorld"/>
/// which is suitable as a motion source for the <see cref="ModelMotionSource"/> class.
/// </summary>
public class LegacyModelReader
{
    /// <summary>
    /// Builds a world from the embedded Stickton3 resource rather than from a database or export,
    /// so no persistence path or scene ids are needed.
    /// </summary>
    public static IWorld LoadStickton3(ILogger logger)
    {
        var world = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton3World(), false);
        return new Model.LegacyWorld(logger, world);
    }
    
    /// <summary>
    /// Same as LoadStickton3, but for the embedded Stickton4 world resource.
    /// </summary>
    public static IWorld LoadStickton4(ILogger logger)
    {
        var world = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton4World(), false);
        return new Model.LegacyWorld(logger, world);
    }

    /// <summary>
    /// Read scene from a local database
    /// </summary>
    /// <param name="parentLogger">Serilog parent logger </param>
    /// <param name="persistencePath">Path where all assets are kept</param>
    public static async Task<IWorld> ReadWorldFromDatabase(ILogger parentLogger, string persistencePath,
        string teamId, string projectId, string sceneId)
    {
        // All log lines from this load are tagged with LegacyModelReader as their source context.
        ILogger logger = parentLogger.ForContext<LegacyModelReader>();
        // We load the scene in the same way we do when Studio runs, with some minor adaptions.
            
        // The difference between Studio and this application is code that depends
        // on on UI-events and effects, partly through logging

        // Load the scene from disk
        await using SQLiteScenePersistence scenePersistence =
            await SQLiteScenePersistence.Create(
                persistencePath: persistencePath,
                TeamId.FromString(teamId),
                ProjectId.FromString(projectId),
                SceneId.FromString(sceneId),
                readOnly: false);
        
        using LocalTextureLibrary textureLibrary = new(persistencePath, logger);
        // The scene API is built from the same three ids as the persistence; they must name the
        // same scene or the load reads the wrong data.
        using var sceneApi = new SceneAPI(
            logger,
            TeamId.FromString(teamId),
            ProjectId.FromString(projectId),
            SceneId.FromString(sceneId), scenePersistence,
            textureLibrary);

        // The scene, API, texture library and persistence are all disposed when this method
        // returns, so the returned world must hold everything it needs in memory.
        using var scene = new StudioScene(logger, sceneApi);
        // The progress reporter is a placeholder because nothing here reports load progress.
        await scene.LoadWorld(new Progress<float>());
        return new LegacyWorld(logger, scene.world);
    }

    /// <summary>
    /// Read all data from a local path, where the files are layed out as returned by scene raw export.
    /// </summary>
    /// <param name="parentLogger">Serilog parent logger</param>
    /// <param name="jsonPath">Path pointing to scene raw export files</param>
    /// <returns>The scene loaded as a <see cref="IWorld"/> object</returns>
    public static async Task<IWorld> ReadWorldFromJson(ILogger parentLogger, string jsonPath,
        CancellationToken token)
    {
        // The scene file is read first, because its team, project and scene ids decide where the
        // database is written.
        ILogger logger = parentLogger.ForContext<LegacyModelReader>();
        ImportScene scene = await ReadJsonFile<ImportScene>(Path.Combine(jsonPath, "scene.json"), token);
        logger.Information("Reading scene {SceneId} from {JsonPath}", scene.SceneId, jsonPath);

        // Create a temporary directory to save the files
        DirectoryInfo destRoot = Directory.CreateTempSubdirectory("telridex-scene-");

        // In StudioRuntimes, the scene is loaded from a local db3 file
        // That file is stored in a directory designated by [team id]/[project id]/[scene id]/*.db3
        DirectoryInfo dbDir = scene.GetPersistenceFolderPath(root: destRoot, createIfNeeded: true);
        // The file name must be the scene id plus ".db3", because the database loader looks for it
        // under that name in the scene folder.
        string databasePath =
            Path.Combine(dbDir.FullName, scene.SceneId + ".db3");
        
        // Connect and create a database on a pristine file
        await using SceneDatabase database =
            new SceneDatabase(databaseFilePath: databasePath,
                teamId: scene.TeamId,
                projectId: scene.ProjectId,
                sceneId: scene.SceneId);
        
        // Order matters here: the tables must exist before the info keys and any rows are written.
        await database.OpenAsync(token);
        await database.CreateTables(token);
        await database.WriteInfoKeys(token);

        // Read and insert into database, assets.json
        IEnumerable<ImportAsset> assets =
            await ReadJsonFile<IEnumerable<ImportAsset>>(Path.Combine(jsonPath, "assets.json"), token);
        // An empty assets array is valid and inserts nothing, but a JSON null makes ReadJsonFile
        // throw.
        await database.InsertAssets(assets, token);

        // Read and insert into database, asset-changes.json
        IEnumerable<ImportAssetChange> assetChanges =
            (await ReadJsonFile<Dictionary<string, List<ImportAssetChange>>>(
                Path.Combine(jsonPath, "asset-changes.json"), token)).Values.SelectMany(c => c);
        // Changes from every key of the dictionary are flattened into one sequence; the keys
        // themselves are thrown away.
        await database.InsertAssetChanges(
            assetChanges.Select(
                // Data is compressed twice, once using LZ and once using LZ4
                // We do nothing with it from now on, so we just strip away the LZ4 compression
                // Such that we can leave the LZ compression to the StudioRuntimes code
                UnpackAssetChangeData),
            token);

        // Finally, for each binary .data file, check if we need to move it
        // This can be entity mesh data, or binary clip data missing from the above assets.
        foreach (string src in Directory.EnumerateFiles(path: jsonPath, searchPattern: "*.data"))
        {
            // The file keeps its name and goes next to the .db3 file, overwriting any existing
            // file with the same name.
            string dest = Path.Combine(path1: dbDir.FullName, path2: Path.GetFileName(src));
            File.Copy(src, dest, overwrite: true);
        }
        
        // Also read and insert asset groups.
        // NOTE: This is erroneously assumed to not be needed or filled by the API call,
        //       such that the below additional code is necessary.
        IEnumerable<ImportAssetGroup> assetGroups =
            await ReadJsonFile<IEnumerable<ImportAssetGroup>>(
                Path.Combine(jsonPath, "asset-groups.json"), token);
        await database.InsertAssetGroups(assetGroups, token);
        
        // Read textures and insert them into the database
        IEnumerable<ImportTexture> textures = await ReadJsonFile<IEnumerable<ImportTexture>>(
            Path.Combine(jsonPath, "textures.json"), token);
        await database.InsertTextures(textures, token);
        
        // The database is disposed only after this call returns, so the load runs while this
        // method still holds it open. The temporary directory is left on disk afterwards.
        IWorld world = await ReadWorldFromDatabase(parentLogger: logger, persistencePath: destRoot.FullName,
            teamId: scene.TeamId.ToString(),
            projectId: scene.ProjectId.ToString(),
            sceneId: scene.SceneId.ToString());
        return world;
    }

    /// <summary>
    /// Changes the object in place and returns the same instance so it can be used in Select.
    /// </summary>
    private static ImportAssetChange UnpackAssetChangeData(ImportAssetChange assetChange)
    {
        // Entirely omit our own "pickle header" with "LZ\x00\x04"
        byte[] data = Convert.FromBase64String(assetChange.PropertyData)[4..];
        // Throws if PropertyData is null, is not Base64, or is shorter than 4 bytes.
        var decompressedData = LZ4MessagePackDataSerializer.Unpickle(data);
        assetChange.PropertyData = Convert.ToBase64String(decompressedData);
        return assetChange;
    }
    
    /// <summary>
    /// Read and deserialize a JSON file.
    /// </summary>
    /// <param name="path">Path to JSON file</param>
    /// <typeparam name="T">The type used for deserialization</typeparam>
    private static async ValueTask<T> ReadJsonFile<T>(string path, CancellationToken token)
    {
        string jsonString = await File.ReadAllTextAsync(path, token);
        
        // Deserialization uses the default options, so names match only through the
        // JsonPropertyName attributes and are case-sensitive.
        T? result = JsonSerializer.Deserialize<T>(jsonString);
        // A file that holds the JSON literal null deserializes to null and is rejected here rather
        // than passed on to the caller.
        if (result is null)
            throw new InvalidOperationException(
                $"Content of JSON file '{path}' could not be deserialized to type '{typeof(T).Name}'");
        
        return result;
    }

}
