/*
 * Reads scenes into StudioModel.IWorld through LegacyModelReader from two sources: a SQLite scene
 * database written by SQLiteScenePersistence, and a folder holding a raw JSON export with
 * serialized asset files. It checks that both give the same actor, humanoid map and playable clip.
 * Both read tests build their content with ActorWithClip and check it with AssertActorAndClip, so
 * the two paths are held to one standard. A further test writes a database with SceneDatabase and
 * opens it read-only with SQLiteScenePersistence to show the written rows load. Each test instance
 * has its own temp root and ids, removed in Dispose.
 */
using System.Numerics;
using System.Text.Json;
using Entities;
using Entities.Animation;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.Animation;
using Jalvorix.MotionEngine.StudioFileReader;
using Jalvorix.MotionEngine.StudioFileReader.Database;
using Jalvorix.MotionEngine.StudioFileReader.Model;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Microsoft.Data.Sqlite;
using Serilog;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioModel = Jalvorix.MotionEngine.StudioModel;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Program.Tests.StudioFileReader;

/// <summary>
/// Reading a Studio scene (its SQLite database, or a folder of the scene's raw JSON export) into the
/// StudioModel interfaces the motion engine works on.
/// </summary>
public class StudioFileReaderTests : IDisposable
{
    /// <summary>
    /// Key values for the hips at 0 s and 1 s; AssertActorAndClip expects their midpoint at 0.5 s.
    /// </summary>
    private static readonly Vector3 HipsAtStart = new(0, 1, 0), HipsAtEnd = new(0, 1, 2);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and ids.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "h11-reader-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A logger with no sinks configured, so reader log output goes nowhere.
    /// </summary>
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();
    private readonly Guid _team = Guid.NewGuid(), _project = Guid.NewGuid(), _scene = Guid.NewGuid();

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    private sealed class StudioTime(long ticks) : StudioModel.ITime
    {
        public long Ticks { get; } = ticks;
    }

    /// <summary>A humanoid actor and a clip moving its hips from HipsAtStart (0 s) to HipsAtEnd (1 s).</summary>
    private static (Entity actor, CharacterClip clip) ActorWithClip()
    {
        World world = EntityFactory.CreateVisionSkeletonWorld("actor");
        // The actor is taken as the world's first root entity, and the hips transform is found
        // through its humanoid bone map.
        Entity actor = world.RootEntities[0];
        var animatable = actor.GetComponent<AnimatableComponent>();
        TransformComponent hips = actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.Hips).transform;
        var clip = new CharacterClip { name = "walk" };
        // The clip is registered with the world and aimed at the actor's AnimatableComponent
        // before a layer is added for that component.
        world.AddClipPlayer(clip);
        clip.mainTarget.component = animatable;
        var action = clip.AddTimeActionLayerWithTarget("", animatable).timeAction;
        foreach (var (seconds, position) in new[] { (0.0, HipsAtStart), (1.0, HipsAtEnd) })
        {
            // KeyProperty is given the transform and property name but no value, so the hips are
            // moved first and each key is taken afterwards.
            hips.SetLocalPosition(position);
            action.KeyProperty(TimeLong.Seconds(seconds), null, hips, "*MainTarget*", nameof(TransformComponent.localPosition));
        }
        return (actor, clip);
    }

    /// <summary>The world holds the actor, its humanoid map and the clip, and the clip drives the hips.</summary>
    private static void AssertActorAndClip(StudioModel.IWorld world, string actorName, Entity actor, CharacterClip clip)
    {
        var entity = Assert.Single(world.Entities);
        Assert.Equal((actorName, actor.guid), (entity.Name, entity.Guid));
        // The humanoid map's Hips bone must resolve to a bone named hip that also reports IsHip.
        var hips = Assert.Single(world.HumanoidComponents).BodyBones[HumanBodyBone.Hips];
        Assert.Equal("hip", hips.Name);
        Assert.True(hips.IsHip());

        var actorClip = Assert.Single(world.Clips);
        Assert.Equal(("walk", clip.guid), (actorClip.Name, actorClip.Guid));
        // The clip's main actor must come back as the actor's guid, which links clip and entity
        // across the read.
        Assert.True(actorClip.TryGetMainActor(out Guid mainActor));
        Assert.Equal(actor.guid, mainActor);
        // Half a second is passed in StudioTime's tick scale; halfway between the keys the hips
        // must sit at the Lerp of (0,1,0) and (0,1,2), which is (0,1,1).
        actorClip.Playback(new StudioTime(TimeLong.Seconds(0.5).ticks / 100000));
        Assert.True(Vector3.Distance(Vector3.Lerp(HipsAtStart, HipsAtEnd, 0.5f), hips.TransformComponent.LocalPosition) < 1e-4f,
            $"hips at {hips.TransformComponent.LocalPosition}");
    }

    [Fact]
    public async Task SceneDatabase_IsReadIntoTheStudioModel()
    {
        var (actor, clip) = ActorWithClip();
        var team = TeamId.FromGuid(_team);
        var project = ProjectId.FromGuid(_project);
        var scene = SceneId.FromGuid(_scene);
        // Builds the record for one scene asset; team, project and scene match the database the
        // persistence creates.
        RmpAsset Asset(string name, RmpAssetType type) => new()
        {
            team_id = team, project_id = project, scene_id = scene, asset_id = AssetId.New(), name = name,
            asset_type = RmpAsset.GetRmpAssetTypeString(type), folder_id = FolderId.EmptyFolderId, last_modified = 1000, created_at = 1000,
        };
        // The persistence is disposed before the reader opens the database under the same root.
        using (var persistence = await SQLiteScenePersistence.Create(_root, team, project, scene))
        {
            await persistence.CreateSceneAsset(actor, team, project, scene, FolderId.EmptyFolderId, Asset("actor", RmpAssetType.ENTITY_ACTOR));
            await persistence.CreateSceneAsset<BaseClip>(clip, team, project, scene, FolderId.EmptyFolderId, Asset("walk", RmpAssetType.TAKE));
        }

        using var world = await LegacyModelReader.ReadWorldFromDatabase(_logger, _root, team.Value, project.Value, scene.Value);

        AssertActorAndClip(world, "actor", actor, clip);
    }

    [Fact]
    public void An_entity_below_the_top_level_is_found_by_its_guid()
    {
        using var world = LegacyModelReader.LoadStickton3(_logger);

        // The first entity's first child is below the top level, so GetEntity must search children
        // and not only Entities.
        var child = world.Entities[0].Children[0];

        Assert.Same(child, world.GetEntity(child.Guid));
    }

    [Fact]
    public async Task JsonExportFolder_IsReadIntoTheStudioModel_WithItsChangesApplied()
    {
        var (actor, clip) = ActorWithClip();
        Guid actorAsset = Guid.NewGuid(), clipAsset = Guid.NewGuid();
        // Each asset is written as one .data file named by its asset id, using the same serializer
        // that packs the change data below.
        var serializer = new HeaderLZ4MessagePackDataSerializer();
        Directory.CreateDirectory(_root);
        File.WriteAllBytes(Path.Combine(_root, $"{actorAsset}.data"), serializer.Serialize<Entity>(actor));
        File.WriteAllBytes(Path.Combine(_root, $"{clipAsset}.data"), serializer.Serialize<BaseClip>(clip));
        // A change from the server renaming the actor, packed as the export packs it.
        var rename = new SerializedPropertyChange(SerializedPropertyChange.BuildPath(actor.TotalPath, Entity.NAME_SYNC_KEY), "renamed actor");

        WriteJson("scene.json", new { teamId = _team, projectId = _project, sceneId = _scene, exported = DateTimeOffset.UtcNow });
        WriteJson("assets.json", new[] { ExportedAsset(actorAsset, "actor", "ENTITY_ACTOR"), ExportedAsset(clipAsset, "walk", "TAKE") });
        // Changes are grouped under the id of the asset they apply to; propertyData holds the
        // serialized change as Base64.
        WriteJson("asset-changes.json", new Dictionary<string, object[]>
        {
            [actorAsset.ToString()] = new object[]
            {
                new
                {
                    sceneId = _scene, assetId = actorAsset, id = "change-1", clientTimestamp = DateTimeOffset.UtcNow,
                    serverTimestamp = DateTimeOffset.UtcNow, propertyPath = rename.path, index = 0,
                    propertyData = Convert.ToBase64String(serializer.Serialize(rename)),
                },
            },
        });
        // A group with no assets and a texture entry, which the read accepts alongside the assets.
        WriteJson("asset-groups.json", new[] { new { groupId = "group-1", name = "Empty group", createdAt = DateTimeOffset.UtcNow, lastModified = DateTimeOffset.UtcNow, createdBy = Guid.NewGuid().ToString(), assetIds = Array.Empty<string>() } });
        WriteJson("textures.json", new[] { new { assetId = actorAsset.ToString(), textureId = "texture-1", name = "skin.png", md5 = "0123456789abcdef", fileSize = 3, createdBy = Guid.NewGuid().ToString(), createdAt = DateTimeOffset.UtcNow, lastModified = DateTimeOffset.UtcNow, fileLastModified = DateTimeOffset.UtcNow } });

        using var world = await LegacyModelReader.ReadWorldFromJson(_logger, _root, CancellationToken.None);

        // The expected name is the renamed one, so the change file was applied on top of the
        // serialized actor.
        AssertActorAndClip(world, "renamed actor", actor, clip);
    }

    [Fact]
    public async Task SceneDatabaseWriter_WritesAVersion14DatabaseTheStudioReadsAsItIs()
    {
        var change = new SerializedPropertyChange("Entity/x/entityRename", "name");
        Guid assetId = Guid.NewGuid();
        // Placed under the root, team, project and scene folders in a file named after the scene,
        // so SQLiteScenePersistence.Create finds it from the same root and ids.
        string sceneFolder = Path.Combine(_root, _team.ToString(), _project.ToString(), _scene.ToString());
        await using (var database = new SceneDatabase(Path.Combine(sceneFolder, $"{_scene}.db3"), _team, _project, _scene))
        {
            await database.OpenAsync(CancellationToken.None);
            await database.CreateTables(CancellationToken.None);
            await database.WriteInfoKeys(CancellationToken.None);
            // The asset takes the export's JSON shape and is converted to ImportAsset by a JSON
            // round trip.
            await database.InsertAssets(new[] { Read<ImportAsset>(ExportedAsset(assetId, "actor", "ENTITY_ACTOR")) }, CancellationToken.None);
            // This change is packed with MessagePackDataSerializer, not the header serializer the
            // export test uses.
            await database.InsertAssetChanges(new[] { new ImportAssetChange { AssetId = assetId, Id = "change-1", ClientTimestamp = DateTimeOffset.UtcNow, ServerTimestamp = DateTimeOffset.UtcNow, PropertyPath = change.path, PropertyData = Convert.ToBase64String(new MessagePackDataSerializer().Serialize(change)) } }, CancellationToken.None);
            await database.InsertAssetGroups(new[] { new ImportAssetGroup { GroupId = "group-1", Name = "Takes", CreatedBy = "user", LastModified = DateTimeOffset.UtcNow } }, CancellationToken.None);
            await database.InsertTextures(new[] { new ImportTexture { AssetId = "asset-1", TextureId = "texture-1", Name = "skin.png", Md5 = "0123", CreatedBy = "user", LastModified = DateTimeOffset.UtcNow, FileLastModified = DateTimeOffset.UtcNow, FileSize = 4 } }, CancellationToken.None);
        }

        var (team, project, scene) = (TeamId.FromGuid(_team), ProjectId.FromGuid(_project), SceneId.FromGuid(_scene));
        // Opened read-only after the writer is disposed, so the file is checked as it was written.
        await using var persistence = await SQLiteScenePersistence.Create(_root, team, project, scene, readOnly: true);

        Assert.Equal(new Version(1, 4), await persistence.GetVersionInfo());
        var data = await persistence.LoadSceneData(team, project, scene);
        Assert.Equal("actor", Assert.Single(data.sceneAssets).name);
        Assert.Equal("group-1", Assert.Single(data.sceneAssetGroups).group_id);
        Assert.Equal("0123", Assert.Single(data.sceneTextures).md5);
        var changes = await persistence.LoadAllApplicablePropertyChanges(team, project, scene, -1);
        Assert.Equal(change.path, Assert.Single(changes.assetChanges).propertyChange.path);
    }

    /// <summary>One asset of the raw export's assets.json (camelCase, with the take metadata as an object).</summary>
    private object ExportedAsset(Guid assetId, string name, string assetType) => new
    {
        teamId = _team, projectId = _project, sceneId = _scene, assetId, name, createdBy = Guid.NewGuid(),
        lastModified = DateTimeOffset.UtcNow, createdAt = DateTimeOffset.UtcNow, fileLastModified = DateTimeOffset.UtcNow,
        serverSyncTs = DateTimeOffset.UtcNow, assetType, assetSubtype = "INTERNAL", takeMetadata = new { frameRate = 60 },
    };

    /// <summary>
    /// Converts between types through JSON text with default options; the result is assumed
    /// non-null.
    /// </summary>
    private static T Read<T>(object value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Default options keep member names as written, so the anonymous camelCase names land in the
    /// file unchanged.
    /// </summary>
    private void WriteJson(string fileName, object value) =>
        File.WriteAllText(Path.Combine(_root, fileName), JsonSerializer.Serialize(value));
}
