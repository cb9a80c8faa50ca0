using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Persistence.Texture;
using EntitiesExporters.Export;
using EntitiesExporters.Importers;
using EntitiesExporters.Importers.FBX;
using EntitiesUserFunctions.Commands;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Serilog;
using SharpGLTF.Schema2;
using StudioRuntimes;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Managers;
using StudioRuntimes.TriggerMessages;

namespace Program.Tests.StudioRuntimesHost;

/// <summary>
/// How a host program starts StudioRuntimes: it builds the runtime through StudioRuntimeFactory, signs in,
/// loads teams and dashboards itself (the purely local setup does not load them on login), and
/// then works on a local SQLite scene through the runtime's own entry points.
/// </summary>
public class StudioRuntimeHostTests : IDisposable
{
    private readonly string _persistentPath = Path.Combine(Path.GetTempPath(), "h19-host-" + Guid.NewGuid().ToString("N"));
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_persistentPath))
            Directory.Delete(_persistentPath, true);
    }

    [Fact]
    public async Task LocalRuntime_CreatesAScene_AndARenamedRekeyedClipAndAnAddedActorAreThereWhenTheSceneIsReopened()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);

        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        // The clip is stored with a layer whose action has a float curve keyed 2 at 1 s.
        var clip = new MotionClip { name = "Take 1" };
        var action = clip.AddTimeActionLayerWithTarget("body", null).timeAction;
        var curve = FloatCurve.Small();
        curve.AddKey(TimeLong.Seconds(1), 2f);
        action.AddFCurve("weight", curve);
        Assert.True(await scene.CreateSceneElement(clip, RmpAssetType.CLIP_ANIMXC));
        scene.RenameClip(clip, "Take 1 renamed");
        // Keying over the existing key records a change of its value (MoveKey_FCURVE).
        scene.AddKey(action, curve, TimeLong.Seconds(1), 9f);
        // The actor comes from EntitiesResources' Newton world (a placeholder skeleton whose meshes are one triangle skinned to Hips).
        var actor = await scene.CreateDefaultAsset(RmpAssetType.ENTITY_ACTOR);
        Assert.True(runtime.UnloadScene(sceneId));

        var reopened = await runtime.OpenScene(team, project, sceneId, sync: false);
        var stored = Assert.IsType<MotionClip>(Assert.Single(reopened.world.animation.sceneAnimationClips, c => c.guid == clip.guid));
        Assert.Equal("Take 1 renamed", stored.name);
        var storedCurve = (FloatCurve)((TimeAction)Assert.Single(stored.GetLayers()).action).fCurves.GetCurve("weight");
        Assert.Equal((1, TimeLong.Seconds(1), 9f), (storedCurve.keyCount, storedCurve.GetKeyTime(0), storedCurve.GetKeyValue(0)));
        var storedActor = Assert.IsType<Entity>(reopened.world.GetSceneElementByID(actor.guid));
        var humanoid = storedActor.GetComponent<NewtonComponent>().humanoidComponent;
        Assert.Equal("LeftHand", humanoid.GetBoneEntity(HumanBodyBone.LeftHand).name);
        Assert.Same(storedActor, humanoid.GetBoneEntity(HumanBodyBone.LeftHand).root);

        // A take keying the actor's position over 0–1 s exports to FBX and glb with the actor's meshes.
        var take = await reopened.CreateAnimationClip<MotionClip>("Take 2");
        var animatable = storedActor.GetComponent<AnimatableComponent>();
        reopened.SetClipMainTarget(take, animatable);
        reopened.CreateLayer(take, typeof(TimeActionInstanceLayer), "keys", animatable);
        foreach (var seconds in new[] { 0, 1 })
            ((TimeAction)take.GetLayers()[0].action).KeyProperty(TimeLong.Seconds(seconds), new Vector3(0, 0, seconds), storedActor.transform, "*MainTarget*", nameof(TransformComponent.localPosition));
        reopened.PlayRangeChangeCommand(take, new TimeRangeLong(TimeLong.zero, TimeLong.Seconds(1)));
        var folder = Path.Combine(_persistentPath, "export");
        using (var textures = new LocalTextureLibrary(_persistentPath, _logger))
        await using (var store = await SQLiteScenePersistence.Create(_persistentPath, team, project, sceneId))
            foreach (var format in new[] { ExportFormats.FBX, ExportFormats.GLTF })
                reopened.ScheduleExportTask(store, textures, new ExportTask { Options = new ExportOptions { Format = format }, ExportDirectory = folder, FileName = "take", ClipGuidsToExport = new[] { take.guid } }).ExecuteTask(null, CancellationToken.None);
        Assert.Single(Directory.GetFiles(folder, "*.fbx"));
        var skins = ModelRoot.Load(Assert.Single(Directory.GetFiles(folder, "*.glb"))).LogicalSkins;
        Assert.NotEmpty(skins);
        Assert.All(skins, skin => Assert.Equal((1, "Hips"), (skin.JointsCount, skin.GetJoint(0).Joint.Name)));
    }

    /// <summary>A scene imported on behalf of another user is recorded as created by that user.</summary>
    [Fact]
    public async Task LocalRuntime_ImportsASceneForAnotherUser_AsCreatedByThatUser()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        (await SQLiteScenePersistence.Create(_persistentPath, team, project, sceneId)).Dispose();
        var creator = UserId.New();

        await runtime.dashboardAPI.ImportScene(_persistentPath, Path.Combine(_persistentPath, team.Value, project.Value, sceneId.Value), team, project, creator);

        var imported = Assert.Single(runtime.dashboardAPI.dashboardData.projectScenes[project], s => s.name == "Imported Scene");
        Assert.Equal(creator, imported.created_by);
    }

    /// <summary>A clip moved from one clip folder to another leaves the first folder.</summary>
    [Fact]
    public async Task LocalRuntime_MovesAClipFromOneFolderToAnother()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var from = scene.FindFolderById(await scene.CreateFolder("From", "From"));
        var to = scene.FindFolderById(await scene.CreateFolder("To", "To"));
        var clip = await scene.CreateAnimationClip<MotionClip>("Take 1", from);

        await scene.UpdateAssetsToFolder(new List<ISceneElement> { clip }, to);

        Assert.Equal((false, true), (from.Contains(clip), to.Contains(clip)));
    }

    /// <summary>The inspector's "Make An A Pose" on an added actor, run as the scene runs exposed methods.</summary>
    [Fact]
    public async Task LocalRuntime_MakesAnAPoseOnAnAddedActor_ThroughItsExposedMethod()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var actor = (Entity)await scene.CreateDefaultAsset(RmpAssetType.ENTITY_ACTOR);
        var humanoid = actor.GetComponent<NewtonComponent>().humanoidComponent;
        var arm = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperArm).transform;
        var before = arm.rotation;

        scene.ExecuteExposedMethod(Entities.ExposedDetails.Methods.ExposedMethodFactory.GetMethods(humanoid).Single(m => m.name == "MakeAnAPose"));

        Assert.True(MathF.Abs(Quaternion.Dot(before, arm.rotation)) < 0.999f, $"{before} vs {arm.rotation}");
    }

    /// <summary>
    /// A character imported from glTF and characterized (its names are the motion-library map's, which
    /// characterization falls back to) goes into a scene with its clip; the scene's BVH export with the
    /// UE4 preset writes its bones under the UE4 template's names (the preset also loads the Mannequin
    /// world and, for the reference pose, its A-pose).
    /// </summary>
    [Fact]
    public async Task LocalRuntime_ExportsACharacterWithTheUE4Preset_UnderUENames()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var character = ImportedCharacter();
        new CharacterizeCommand(character.RootEntities[0]).Do();
        var clip = (AnimationClip)character.animation.sceneAnimationClips[0];
        Assert.True(await scene.CreateSceneElement(character.RootEntities[0], RmpAssetType.ENTITY));
        Assert.True(await scene.CreateSceneElement(clip, RmpAssetType.CLIP_ANIMXC));

        var exportDirectory = Path.Combine(_persistentPath, "export");
        var task = new ExportTask
        {
            Options = new ExportOptions { Format = ExportFormats.BVH, SkeletonPreset = ExportSkeletonPreset.UE4, ExportReferencePose = true },
            ExportDirectory = exportDirectory, FileName = "walk", ClipGuidsToExport = new[] { clip.guid },
        };
        await using (var persistence = await SQLiteScenePersistence.Create(_persistentPath, team, project, sceneId))
        using (var textures = new LocalTextureLibrary(_persistentPath, _logger))
            scene.ScheduleExportTask(persistence, textures, task).ExecuteTask(null, CancellationToken.None);

        var bvh = File.ReadAllText(Directory.GetFiles(exportDirectory).Single());
        Assert.Contains("ROOT pelvis", bvh);
        Assert.Contains("JOINT spine_01", bvh);
        Assert.Contains("JOINT thigh_l", bvh);
        Assert.DoesNotContain("LeftUpLeg", bvh);
    }

    /// <summary>Signs in offline, loads the dummy team's dashboard and creates a project with one scene.</summary>
    private static async Task<(TeamId, ProjectId, SceneId)> SignInAndCreateScene(StudioRuntimeCore runtime)
    {
        Assert.True(await runtime.loginAPI.SignIn("host", "offline"));
        var team = Assert.Single(await runtime.teamAPI.LoadTeams());
        await runtime.teamAPI.SelectTeam(team.team_id);
        // The dummy team lists no members, so the runtime's own team switch stops (logged) before
        // the dashboard load; the host loads the team's dashboard itself.
        await runtime.dashboardAPI.LoadData(team.team_id);
        var project = await runtime.dashboardAPI.CreateProject(team.team_id, "Host project");
        var rmpScene = await runtime.dashboardAPI.CreateScene(team.team_id, project.project_id, "Host scene");
        return (team.team_id, project.project_id, rmpScene.scene_id);
    }

    /// <summary>Character > Hips > (Spine > Spine1, LeftUpLeg > LeftLeg, RightUpLeg > RightLeg), the spine turning over a second.</summary>
    private static Entities.Persistence.World ImportedCharacter()
    {
        static Node Bone(Node parent, string name, float x, float y)
        {
            var node = parent.CreateNode(name);
            node.LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(x, y, 0));
            return node;
        }

        var model = ModelRoot.CreateModel();
        var hips = Bone(model.UseScene("Default").CreateNode("Character"), "Hips", 0, 1);
        var spine = Bone(hips, "Spine", 0, 0.1f);
        Bone(spine, "Spine1", 0, 0.2f);
        foreach (var (side, x) in new[] { ("Left", -0.1f), ("Right", 0.1f) })
            Bone(Bone(hips, side + "UpLeg", x, 0), side + "Leg", 0, -0.45f);
        model.CreateAnimation("walk").CreateRotationChannel(spine, new Dictionary<float, Quaternion> { [0f] = Quaternion.Identity, [1f] = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.5f) }, true);
        var glb = new MemoryStream();
        model.WriteGLB(glb);
        return new GLTFImporter().ReadWorldSync(new MemoryStream(glb.ToArray()), new ImportOptions());
    }

    /// <summary>
    /// The Studio's FBX export of a scene clip (the task the scene hands the runtime's scheduler) and
    /// its FBX import: the imported actor has the same bones, and its clip the same keys.
    /// </summary>
    [Fact]
    public async Task LocalRuntime_ExportsASceneClipToFbx_AndImportsItBackWithItsBonesAndKeys()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var source = Program.Tests.EntitiesExporters.ExportersTests.ActorWithClip();
        var sourceClip = source.animation.sceneAnimationClips[0];
        Assert.True(await scene.CreateSceneElement(source.RootEntities[0], RmpAssetType.ENTITY));
        Assert.True(await scene.CreateSceneElement((SceneElement)sourceClip, RmpAssetType.CLIP_ANIMXC));

        // The task reads the scene's assets from its store; it runs on a worker, as the scheduler runs it.
        var folder = Path.Combine(_persistentPath, "export");
        var task = new ExportTask
        {
            Options = new ExportOptions { Format = ExportFormats.FBX }, ExportDirectory = folder, FileName = "walk",
            ClipGuidsToExport = new[] { sourceClip.guid },
        };
        using (var textures = new LocalTextureLibrary(_persistentPath, _logger))
        {
            var store = await SQLiteScenePersistence.Create(_persistentPath, team, project, sceneId);
            var export = scene.ScheduleExportTask(store, textures, task);
            await Task.Run(() => export.ExecuteTask(null, CancellationToken.None));
        }

        var file = Assert.Single(Directory.GetFiles(folder, "*.fbx"));
        Assert.True(await scene.ImportFBXFile(file, new FbxImporterOptions(), RmpAssetType.ENTITY));
        var imported = Assert.Single(scene.world.RootEntities, e => e.name == "RootNode");
        var hips = imported.GetChild(0).GetChild(0);
        Assert.Equal(("Actor", "Hips", "Spine"), (hips.parent.name, hips.name, hips.GetChild(0).name));
        var clip = Assert.Single(scene.world.animation.sceneAnimationClips, c => c != sourceClip);
        clip.PlaybackAnimationPass(new TimeLong(1.0));
        Assert.True(Vector3.Distance(new Vector3(0, 1, 2), hips.transform.localPosition) < 1e-3f, $"{hips.transform.localPosition}");
        Assert.True(Math.Abs(Quaternion.Dot(Program.Tests.EntitiesExporters.ExportersTests.Turned, hips.GetChild(0).transform.localRotation)) > 0.9999f);
    }

    /// <summary>
    /// A skinned actor whose bones carry HumanIK names (Hips, Spine, Spine1, Neck, Head, and arms
    /// held out level: a T-pose, which needs no A-pose conversion), exported to FBX through EntitiesExporters,
    /// imports as a custom character: the file's root, taken out of the file's world, with a
    /// HumanoidComponent mapping its bones, and the skinned body.
    /// </summary>
    [Fact]
    public async Task LocalRuntime_ImportsACustomCharacterFromAnFbxExportOfASkinnedActor()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        static Entity Bone(Entity parent, string name, float x, float y)
        {
            var bone = new Entity(name);
            bone.AddComponent<TransformComponent>().SetLocalPosition(new Vector3(x, y, 0));
            bone.SetParent(parent, false);
            return bone;
        }
        var source = Program.Tests.EntitiesExporters.ExportersTests.ActorWithSkinnedBody();
        var chest = Bone(source.RootEntities[0].GetChild(0).GetChild(0), "Spine1", 0, 0.2f);
        Bone(Bone(chest, "Neck", 0, 0.2f), "Head", 0, 0.1f);
        foreach (var (side, x) in new[] { ("Left", 0.1f), ("Right", -0.1f) })
            Bone(Bone(Bone(Bone(chest, side + "Shoulder", x, 0.1f), side + "Arm", x, 0), side + "ForeArm", 3 * x, 0), side + "Hand", 3 * x, 0);
        var file = Program.Tests.EntitiesExporters.ExportersTests.Export(source, ExportFormats.FBX, Path.Combine(_persistentPath, "export"));

        var result = await scene.ImportCustomCharacter(file, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal(("walk", "HumanIKCharacter"), (result.Entity.name, result.BoneMapName));
        var humanoid = result.Entity.GetComponent<HumanoidComponent>();
        Assert.Equal(("Hips", "Spine1", "Head", "LeftHand"), (humanoid.GetBoneEntity(HumanBodyBone.Hips).name,
            humanoid.GetBoneEntity(HumanBodyBone.Chest).name, humanoid.GetBoneEntity(HumanBodyBone.Head).name, humanoid.GetBoneEntity(HumanBodyBone.LeftHand).name));
        Assert.Same(result.Entity, humanoid.GetBoneEntity(HumanBodyBone.Hips).root);
        Assert.True(result.Entity.GetComponentInChildren<MeshComponent>().IsSkinnedMesh);
        Assert.Null(result.Entity.world);
    }

    /// <summary>A file the FBX library cannot read leaves an error in its log; the import then reads an empty model.</summary>
    [Fact]
    public async Task LocalRuntime_ImportingACustomCharacterFromAFileThatIsNoFbxScene_AnswersThatTheModelIsEmpty()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await SignInAndCreateScene(runtime);
        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var file = Path.Combine(_persistentPath, "notes.fbx");
        await File.WriteAllTextAsync(file, "not a scene");

        var result = await scene.ImportCustomCharacter(file, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("Model is empty", result.Message);
    }

    /// <summary>
    /// The full runtime as the default factory builds it, started offline: sign-in is refused (no
    /// stored session), the HTTP command API answers on 127.0.0.1 at the port the host passes in,
    /// but no scene command is there (they are added when a scene opens), and the UDP trigger
    /// messages stay off because no plan allowing them is loaded.
    /// </summary>
    [Fact]
    public async Task FullRuntime_Offline_AnswersOnTheCommandApi_AndRefusesTriggerMessages()
    {
        using var runtime = StudioRuntimeFactory.CreateStudioRuntime(_logger, AuthEnvironment.Development, _persistentPath);
        Assert.False(await runtime.loginAPI.SignInWithRefreshToken());

        var port = FreePort();
        runtime.StartCommandApi("host-key", port);
        Assert.Equal((HttpStatusCode.OK, CommandApiResponseCodes.Success), await Post(port, "/v2/host-key"));
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Post(port, "/v2/host-key/info")).status);

        runtime.StartTriggerMessages(sendMessages: true, receiveMessages: true, FreePort());
        Assert.Equal(TriggerMessagesServer.DEFAULT_TRIGGER_PORT, runtime.triggerMessages.triggerPort);
        Assert.False(runtime.triggerMessages.sendTriggerMessages);
    }

    /// <summary>
    /// Going back online while signed in, when the token refresh fails: the failure is logged and
    /// nothing is thrown from the connectivity handler (an async void handler would crash the process).
    /// </summary>
    [Fact]
    public async Task FullRuntime_Reconnecting_WhenTheTokenRefreshFails_ThrowsNothing()
    {
        var connectivity = new OfflineConnectivity();
        using var runtime = new StudioRuntime(_logger, AuthEnvironment.Development, _persistentPath, internetConnectivityManager: connectivity);
        runtime.InitializeLoginManager(DispatchProxy.Create<ILoginAPI, RefreshFailingLogin>());
        runtime.InitializeAPIs(new TeamAPI(_logger, new DummyTeamPersistence()), new DashboardAPI(_logger, null), null);
        await runtime.teamAPI.SelectTeam(Assert.Single(await runtime.teamAPI.LoadTeams()).team_id);

        var context = new RecordingContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try { connectivity.Raise(true); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }

        Assert.Null(context.Thrown);
    }

    /// <summary>A signed-in login whose token refresh fails.</summary>
    public class RefreshFailingLogin : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "get_isSignedIn" => true,
            nameof(ILoginAPI.SignInWithRefreshToken) => Task.FromException<bool>(new InvalidOperationException("refresh failed")),
            _ => null,
        };
    }

    private sealed class OfflineConnectivity : IInternetConnectivityManager
    {
        public event EventHandler<bool> onInternetConnectivityChanged;
        public bool hasInternetConnectivity => false;
        public void Raise(bool hasInternet) => onInternetConnectivityChanged?.Invoke(this, hasInternet);
        public void Dispose() { }
    }

    /// <summary>Runs what is posted at once and keeps what it throws, as an async void method throws on its context.</summary>
    private sealed class RecordingContext : SynchronizationContext
    {
        public Exception Thrown;

        public override void Post(SendOrPostCallback d, object state)
        {
            try { d(state); }
            catch (Exception e) { Thrown = e; }
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Posts to the command API (its listener starts on the thread pool, so the first tries may be refused).</summary>
    private static async Task<(HttpStatusCode status, CommandApiResponseCodes? responseCode)> Post(int port, string path)
    {
        using var client = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var response = await client.PostAsync($"http://127.0.0.1:{port}{path}", new StringContent("{}"));
                var code = (string)JToken.Parse(await response.Content.ReadAsStringAsync()).SelectToken("response_code");
                return (response.StatusCode, code == null ? null : Enum.Parse<CommandApiResponseCodes>(code));
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                await Task.Delay(100);
            }
        }
    }
}
