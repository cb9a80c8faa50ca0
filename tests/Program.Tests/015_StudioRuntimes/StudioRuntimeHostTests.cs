using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using Entities;
using Entities.Animation;
using EntitiesExporters.Export;
using EntitiesExporters.Importers.FBX;
using Entities.Persistence.Texture;
using EntityTypes;
using EntityTypes.CommandApiTypes;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.TriggerMessages;

namespace Program.Tests.StudioRuntimesHost;

/// <summary>
/// How a host program starts 015: it builds the runtime through StudioRuntimeFactory, signs in,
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

    /// <summary>Signs in to the local runtime and creates a scene in a new project of the one team.</summary>
    private static async Task<(TeamId team, ProjectId project, SceneId scene)> CreateScene(StudioRuntimeCore runtime)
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

    [Fact]
    public async Task LocalRuntime_CreatesAScene_AndARenamedClipIsThereWhenTheSceneIsReopened()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await CreateScene(runtime);

        var scene = await runtime.OpenScene(team, project, sceneId, sync: false);
        var clip = await scene.CreateAnimationClip<MotionClip>("Take 1");
        scene.RenameClip(clip, "Take 1 renamed");
        Assert.True(runtime.UnloadScene(sceneId));

        var reopened = await runtime.OpenScene(team, project, sceneId, sync: false);
        var stored = Assert.Single(reopened.world.animation.sceneAnimationClips, c => c.guid == clip.guid);
        Assert.Equal("Take 1 renamed", stored.name);
    }

    /// <summary>
    /// The Studio's FBX export of a scene clip (the task the scene hands the runtime's scheduler) and
    /// its FBX import: the imported actor has the same bones, and its clip the same keys.
    /// </summary>
    [Fact]
    public async Task LocalRuntime_ExportsASceneClipToFbx_AndImportsItBackWithItsBonesAndKeys()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await CreateScene(runtime);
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

    /// <summary>A file the FBX library cannot read leaves an error in its log; the import then reads an empty model.</summary>
    [Fact]
    public async Task LocalRuntime_ImportingACustomCharacterFromAFileThatIsNoFbxScene_AnswersThatTheModelIsEmpty()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);
        var (team, project, sceneId) = await CreateScene(runtime);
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
