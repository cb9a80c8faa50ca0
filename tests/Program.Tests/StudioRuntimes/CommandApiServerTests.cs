/*
 * Drives the HTTP command API end to end. Each test reserves a free loopback port, starts a
 * CommandAPIServer with the test key, registers one command, posts a JSON body, and reads both the
 * HTTP status and the response_code field of the JSON reply. The tests cover routing by version,
 * key and command name, a malformed body, a tracker command with no world and one answering
 * directly over a built world, and an advanced command held back by the entitlement wrapper. Every
 * server is disposed by a using declaration when its test ends.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Persistence;
using Entities.Persistence.Notifications;
using Entities.Pipeline;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using Newtonsoft.Json.Linq;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.CommandAPI;
using StudioRuntimes.CommandAPI.Commands;
using StudioRuntimes.Managers;

namespace Program.Tests.StudioRuntimesCommandApi;

/// <summary>
/// The HTTP command API, served on 127.0.0.1 with a free port: a request for /{version}/{key}/{command}
/// reaches the command and is answered with its response code.
/// </summary>
public class CommandApiServerTests
{
    /// <summary>
    /// Request paths must carry this key after the version segment, or the request is answered as
    /// an unknown command.
    /// </summary>
    private const string ApiKey = "test-key";

    private static int FreePort()
    {
        // Port 0 lets the operating system choose an unused port. The listener is stopped at once,
        // which releases the port for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Posts to the server (its listener starts on the thread pool, so the first tries may be refused).</summary>
    private static async Task<(HttpStatusCode status, CommandApiResponseCodes code)> Post(int port, string path, string body)
    {
        using var client = new HttpClient();
        // The loop has no bound of its own; the exception filter supplies one. Attempts 0–49 that
        // throw HttpRequestException wait 100 ms and retry, while attempt 50 lets the exception
        // escape, about five seconds in.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var response = await client.PostAsync($"http://127.0.0.1:{port}{path}", new StringContent(body));
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The reply must be a JSON object whose response_code string names a
                // CommandApiResponseCodes member; JObject.Parse or Enum.Parse throws otherwise.
                return (response.StatusCode, Enum.Parse<CommandApiResponseCodes>((string)json["response_code"]));
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    private static CommandAPIServer StartServer(int port, string commandName, CommandAPIGenericCommand command)
    {
        var server = new CommandAPIServer();
        server.Start(ApiKey, port);
        // The name given here is the last path segment that reaches this command.
        server.AddCommand(commandName, command);
        return server;
    }

    /// <summary>
    /// The right key under v2 reaches info with 200 Success. A wrong key or an unknown version v9
    /// both answer 406 ApiCommandNotFound, the same as a missing command.
    /// </summary>
    [Theory]
    [InlineData("/v2/" + ApiKey + "/info", HttpStatusCode.OK, CommandApiResponseCodes.Success)]
    [InlineData("/v2/wrong-key/info", HttpStatusCode.NotAcceptable, CommandApiResponseCodes.ApiCommandNotFound)]
    [InlineData("/v9/" + ApiKey + "/info", HttpStatusCode.NotAcceptable, CommandApiResponseCodes.ApiCommandNotFound)]
    public async Task Request_IsRoutedToItsCommand_AndAnsweredWithTheResponseCode(string path, HttpStatusCode expectedStatus, CommandApiResponseCodes expectedCode)
    {
        var port = FreePort();
        // InfoCommand is given a null World and still answers Success.
        using var server = StartServer(port, InfoCommand.COMMAND_NAME, new InfoCommand((World)null));

        var (status, code) = await Post(port, path, "{}");

        Assert.Equal(expectedStatus, status);
        Assert.Equal(expectedCode, code);
    }

    [Fact]
    public async Task MalformedInput_IsRefusedWithConvertingToJsonFailed()
    {
        var port = FreePort();
        using var server = StartServer(port, InfoCommand.COMMAND_NAME, new InfoCommand((World)null));

        // The truncated body cannot be parsed, so the server answers 406 ConvertingToJsonFailed
        // without the command producing a result.
        var (status, code) = await Post(port, "/v2/" + ApiKey + "/info", "{not json");

        Assert.Equal(HttpStatusCode.NotAcceptable, status);
        Assert.Equal(CommandApiResponseCodes.ConvertingToJsonFailed, code);
    }

    /// <summary>A tracker request while no scene world is set is answered as the recording commands answer it.</summary>
    [Fact]
    public async Task TrackerCommand_WithNoWorld_AnswersNoLocalWorldReference()
    {
        var port = FreePort();
        // Both constructor arguments are null, so there is no scene world to track in.
        using var server = StartServer(port, TrackerCommand.COMMAND_NAME, new TrackerCommand((World)null, null));

        var (_, code) = await Post(port, "/v2/" + ApiKey + "/tracker", "{}");

        Assert.Equal(CommandApiResponseCodes.NoLocalWorldReference, code);
    }

    /// <summary>A tracker query naming a device paired to an actor reports the requested bone's transform, as without a device.</summary>
    [Fact]
    public async Task TrackerCommand_WithAPairedDevice_ReportsTheRequestedBone()
    {
        var world = new World();
        Entity actor = EntityFactory.CreateNewtonEntityWithHandsAndActorProfile();
        world.AddEntityAsRoot(actor);
        var liveClip = new LiveActorClip(actor.GetComponent<NewtonComponent>());
        // Registers a live clip bound to the actor's NewtonComponent. A face-capture action with
        // device id "face-1" is placed in that clip's face slot, which pairs the device to the
        // actor.
        world.AddLiveClip(liveClip);
        var face = new FaceCaptureLiveAction("face", "face-1", 0);
        world.AddLiveAction(face);
        liveClip.liveFaceCaptureAction.SetAction(face);

        // Called directly without the HTTP server. is_query_only asks only for a report, and
        // bone_attached picks the Head bone.
        var response = await new TrackerCommand(world, null).ExecuteCommand("{\"device_id\":\"face-1\",\"bone_attached\":\"Head\",\"is_query_only\":true}");

        var head = actor.GetComponent<NewtonComponent>().humanoidComponent.GetBoneEntity(HumanBodyBone.Head).transform;
        // parameters must hold exactly the head's world position and then its rotation.
        Assert.Equal(new object[] { head.position, head.rotation }, response.parameters);
    }

    /// <summary>
    /// An advanced command behind the entitlement check: with no team's plan loaded the default
    /// entitlements hold, which do not allow advanced commands, so the command never runs.
    /// </summary>
    [Fact]
    public async Task AdvancedCommand_IsRefused_WhenThePlanDoesNotAllowIt()
    {
        // No team is selected, so GetSelectedTeamEntitlementsOrDefault returns the default
        // entitlements. This test expects those defaults to deny advanced commands.
        var commercialManager = new CommercialManager(new LoggerConfiguration().CreateLogger(), null, isPublicTestEnvironment: false);
        var wrapped = new EnforceEntitlementsCommandWrapper(InfoCommand.COMMAND_NAME, new InfoCommand((World)null),
            () => commercialManager.GetSelectedTeamEntitlementsOrDefault().AccessCommandApiAdvancedCommands,
            new ConsoleNotifier());
        var port = FreePort();
        using var server = StartServer(port, InfoCommand.COMMAND_NAME, wrapped);

        var (status, code) = await Post(port, "/v2/" + ApiKey + "/info", "{}");

        Assert.Equal(HttpStatusCode.NotAcceptable, status);
        // The wrapper registered under the info name answers 406 SubscriptionPlanDoesNotAllow, so
        // InfoCommand's Success never comes back.
        Assert.Equal(CommandApiResponseCodes.SubscriptionPlanDoesNotAllow, code);
    }
}
