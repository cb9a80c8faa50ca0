using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Entities;
using Entities.Animation;
using Entities.Components;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.auth;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Serilog;
using StudioRuntimes;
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

    [Fact]
    public async Task LocalRuntime_CreatesAScene_AndARenamedClipAndAnAddedActorAreThereWhenTheSceneIsReopened()
    {
        using var runtime = StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(_logger, AuthEnvironment.Development, _persistentPath, null, null);

        Assert.True(await runtime.loginAPI.SignIn("host", "offline"));
        var team = Assert.Single(await runtime.teamAPI.LoadTeams());
        await runtime.teamAPI.SelectTeam(team.team_id);
        // The dummy team lists no members, so the runtime's own team switch stops (logged) before
        // the dashboard load; the host loads the team's dashboard itself.
        await runtime.dashboardAPI.LoadData(team.team_id);
        var project = await runtime.dashboardAPI.CreateProject(team.team_id, "Host project");
        var rmpScene = await runtime.dashboardAPI.CreateScene(team.team_id, project.project_id, "Host scene");

        var scene = await runtime.OpenScene(team.team_id, project.project_id, rmpScene.scene_id, sync: false);
        var clip = await scene.CreateAnimationClip<MotionClip>("Take 1");
        scene.RenameClip(clip, "Take 1 renamed");
        // The actor comes from 007's Newton world (a placeholder skeleton with blank meshes).
        var actor = await scene.CreateDefaultAsset(RmpAssetType.ENTITY_ACTOR);
        Assert.True(runtime.UnloadScene(rmpScene.scene_id));

        var reopened = await runtime.OpenScene(team.team_id, project.project_id, rmpScene.scene_id, sync: false);
        var stored = Assert.Single(reopened.world.animation.sceneAnimationClips, c => c.guid == clip.guid);
        Assert.Equal("Take 1 renamed", stored.name);
        var storedActor = Assert.IsType<Entity>(reopened.world.GetSceneElementByID(actor.guid));
        var humanoid = storedActor.GetComponent<NewtonComponent>().humanoidComponent;
        Assert.Equal("LeftHand", humanoid.GetBoneEntity(HumanBodyBone.LeftHand).name);
        Assert.Same(storedActor, humanoid.GetBoneEntity(HumanBodyBone.LeftHand).root);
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
