/*
 * End-to-end tests drive the JSON-RPC server in-process over an in-memory stream pair, acting as
 * the editor client and answering its upload-URL callbacks. They cover each job: initialize and
 * shutdown, loading and saving scene packages, upload and download through a loopback HTTP server,
 * glb and studio imports, clip, segment and curve-key edits, curve fitting, smoothing, glb and fbx
 * export, character data and the stdio CLI. Most tests write a small animated three-node world as
 * a package with the server's own serializer, load it through an RPC call, then chain further
 * calls and check the JSON they return. Sessions end with shutdown, and the serve task must return
 * 0.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using EntitiesExporters.Importers.FBX;
using Jalvorix.AnimationEditor.Server;
using Jalvorix.AnimationEditor.Server.JsonRpcHandlers;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.Serialization.Targets;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;
using Nerdbank.Streams;
using StreamJsonRpc;

namespace Program.Tests.AnimationEditorServer;

// The sync process behind initialize is one per process, so these tests never run side by side.
[CollectionDefinition("Server", DisableParallelization = true)]
public class ServerCollection;

/// <summary>
/// Each test drives the real server (JsonRpcServer.ServeRpcAsync) over a stream pair as the editor
/// does: header-delimited JSON-RPC in camelCase, answering the server's getUploadUrl calls.
/// </summary>
[Collection("Server")]
public sealed class ServerJobsTests : IDisposable
{
    /// <summary>
    /// TimeSpan ticks, 10,000,000 per second. Tick arguments are built from it, so Second / 2 is
    /// the 0.5 s where Hips x is 1.
    /// </summary>
    private const long Second = TimeSpan.TicksPerSecond;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp folder. It holds
    /// packages, exports and the root passed to initialize.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("h10-server-").FullName;

    public void Dispose()
    {
        // Deletion can fail with an IOException while a file is still held open; that is ignored
        // so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // ---- the client side ----

    public sealed class UploadRequest
    {
        /// <summary>
        /// Bound from the server's getUploadUrl request; only FileInfoId goes into the URL.
        /// </summary>
        public string UserId { get; set; }
        public string FileInfoId { get; set; }
    }

    /// <summary>
    /// The server calls back into this object: getUploadUrl answers with uploadBase + file id, and
    /// Notification messages are accepted and dropped.
    /// </summary>
    public sealed class Client(string uploadBase)
    {
        [JsonRpcMethod("getUploadUrl")]
        public object GetUploadUrl(UploadRequest request) => new { url = uploadBase + request.FileInfoId };

        [JsonRpcMethod("Notification")]
        public void Notification(string message) { }
    }

    private sealed class Session : IAsyncDisposable
    {
        /// <summary>
        /// The server's serve task; its result is the exit code checked in DisposeAsync.
        /// </summary>
        private readonly Task<int> _server;
        private readonly JsonRpc _rpc;

        public Session(string uploadBase)
        {
            // The two in-memory streams are cross-connected, so what the client writes the server
            // reads, and the other way round.
            var (serverStream, clientStream) = FullDuplexStream.CreatePair();
            _server = JsonRpcServer.ServeRpcAsync(serverStream, Serilog.Core.Logger.None);
            // The client serializes camelCase, so the anonymous parameter objects go out with
            // names such as sourcePath and useZipSource.
            var formatter = new SystemTextJsonFormatter
            {
                JsonSerializerOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase },
            };
            // The header-delimited handler frames each message with a Content-Length header.
            // Passing the Client as target lets the server invoke getUploadUrl on it.
            _rpc = new JsonRpc(new HeaderDelimitedMessageHandler(clientStream, formatter), new Client(uploadBase));
            _rpc.StartListening();
        }

        public Task<JsonElement> Call(string method, params object[] args) =>
            _rpc.InvokeWithCancellationAsync<JsonElement>(method, args, new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);

        public async ValueTask DisposeAsync()
        {
            // shutdown goes out before the connection is disposed, and the serve task must then
            // finish with exit code 0.
            await _rpc.InvokeAsync("shutdown");
            _rpc.Dispose();
            Assert.Equal(0, await _server);
        }
    }

    private async Task<Session> StartAsync(string uploadBase = "http://127.0.0.1:9/")
    {
        // Each job test starts here, so initialize runs with the test folder before any other
        // call. The default upload base serves tests that never upload.
        var session = new Session(uploadBase);
        await session.Call("initialize", _dir);
        return session;
    }

    /// <summary>An HTTP server on 127.0.0.1 that takes PUT uploads and serves GET downloads.</summary>
    private sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string BaseUrl;
        /// <summary>
        /// Maps a request path such as /scenes/1 to the bytes a GET returns.
        /// </summary>
        public readonly Dictionary<string, byte[]> Served = new();
        /// <summary>
        /// Completes with the path and body of the first PUT. RunContinuationsAsynchronously keeps
        /// the awaiting test off the listener loop.
        /// </summary>
        public readonly TaskCompletionSource<(string Path, byte[] Body)> Put = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public LoopbackHttp()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped so HttpListener can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs in the background and is not awaited; Dispose ends it.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var path = context.Request.Url!.AbsolutePath;
                if (context.Request.HttpMethod == "PUT")
                {
                    using var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    // TrySetResult keeps only the first upload. Later PUTs are read and answered
                    // but not recorded.
                    Put.TrySetResult((path, body.ToArray()));
                }
                else if (Served.TryGetValue(path, out var bytes))
                {
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    // A GET for an unknown path answers 404.
                    context.Response.StatusCode = 404;
                }

                // Close sends the response, with the default status 200 when none was set.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, so ServeAsync returns.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    // ---- the inputs ----

    /// <summary>
    /// Root/Hips/Spine1 with 31 keys a second: Hips moves along x from 0 to 2, Spine1 jitters about x.
    /// </summary>
    private static MotionEngineWorld World(out AnimationModel model, out AnimationClip clip)
    {
        var root = new Node("Root");
        var hips = new Node("Hips");
        hips.SetParent(root, false);
        // Hips starts at local (0, 1, 0) under Root, with Spine1 as its only child.
        hips.SetLocalPosition(new Vector3(0, 1, 0));
        new Node("Spine1").SetParent(hips, false);
        // The model gets a fresh Id on each call, and the package reports it as the actor id.
        model = new AnimationModel { Id = Guid.NewGuid(), Root = root };

        var position = new SimpleVector3Curve();
        var hipsRotation = new SimpleQuaternionCurve();
        var spineRotation = new SimpleQuaternionCurve();
        // 31 keys at i / 30 s for i = 0..30. Hips x is i / 15, so 0 at 0 s, 1 at 0.5 s and 2 at 1
        // s, with y fixed at 1, and Hips yaw grows 0.02 rad per key. Spine1 turns 0.2 rad about x
        // on odd keys only, so its quaternion x alternates between 0 and sin(0.1).
        for (var i = 0; i <= 30; i++)
        {
            var time = TimeStruct.FromSeconds(i / 30.0);
            position.AddKey(time, new Vector3(i / 15f, 1, 0));
            hipsRotation.AddKey(time, Quaternion.CreateFromAxisAngle(Vector3.UnitY, i * 0.02f));
            spineRotation.AddKey(time, Quaternion.CreateFromAxisAngle(Vector3.UnitX, i % 2 * 0.2f));
        }

        // One layer, "base", holds all three curves under the reference key "actor". Each path
        // names the node chain below Root and the property it drives.
        clip = new AnimationClip("walk") { Id = Guid.NewGuid() };
        clip.Layers.Add(new AnimationLayer("base")
        {
            Action = new AnimationAction
            {
                CurveCollection = new()
                {
                    [new AnimatableReferenceKey("actor")] = new CurveCollection
                    {
                        Curves = new()
                        {
                            [new NodeAnimationPath([new NodeSegment("Hips")]) { PropertySegment = new LocalPositionSegment() }] = position,
                            [new NodeAnimationPath([new NodeSegment("Hips")]) { PropertySegment = new LocalRotationSegment(false) }] = hipsRotation,
                            [new NodeAnimationPath([new NodeSegment("Hips"), new NodeSegment("Spine1")]) { PropertySegment = new LocalRotationSegment(false) }] = spineRotation,
                        },
                    },
                },
            },
        });

        var world = new MotionEngineWorld();
        world.Add(model);
        world.Add(clip);
        // Binds layer base, key actor of the clip to the model.
        world.Add(new ClipTarget(clip, model, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));
        // One segment from 0.25 s to 0.75 s on track "track"; the manifest test reads it back as
        // seg-1.
        world.Add(new ClipSegment("seg-1", clip, "track", "loop")
        {
            Range = new TimeRange(TimeStruct.FromSeconds(0.25), TimeStruct.FromSeconds(0.75)),
        });
        return world;
    }

    /// <summary>
    /// Scene metadata for one clip with fresh ids. The import source has its own SceneId, separate
    /// from the scene's.
    /// </summary>
    private static SceneOverview Overview() => new()
    {
        SceneId = Guid.NewGuid(),
        SceneName = "walk scene",
        NoOfClips = 1,
        ImportSource = new SceneImportSource
        {
            TeamId = Guid.NewGuid(), ProjectId = Guid.NewGuid(), SceneId = Guid.NewGuid(), ImportTime = DateTimeOffset.UtcNow,
        },
    };

    /// <summary>Writes a scene package with the serializer the server reads it with.</summary>
    private async Task<(string Path, SceneOverview Overview, string ActorId, string ClipId)> PackageAsync(bool zip = false)
    {
        var world = World(out var model, out var clip);
        var overview = Overview();
        // A folder package by default, a .zip file when zip is set. The random name lets several
        // packages live in one temp folder.
        var path = Path.Combine(_dir, "package-" + Guid.NewGuid().ToString("N") + (zip ? ".zip" : ""));
        // The using block closes the target before the path is handed to the server.
        using (ISerializeTargetManager target = zip ? new ZipFileSerializeTargetManager(path) : new FolderSerializeTargetManager(path))
        {
            await WorldViewSerializer.Serialize(overview, world.WorldView, target, CancellationToken.None);
        }

        // The ids are returned as strings because the RPC results carry them as strings.
        return (path, overview, model.Id.ToString(), clip.Id.ToString());
    }

    private async Task<(string ActorId, string ClipId)> LoadPackageAsync(Session session)
    {
        var (path, _, actorId, clipId) = await PackageAsync();
        // Loads through the path-based job and discards the manifest it returns.
        await session.Call("loadSceneObsolete", new { sourcePath = path, useZipSource = false });
        return (actorId, clipId);
    }

    private async Task<(Guid TeamId, Guid ProjectId, Guid SceneId, string Persistence)> EmptyStudioSceneAsync()
    {
        // The database goes to persistence/team/project/scene/<scene>.db3. The import jobs are
        // given the persistence root and the three ids and find it there.
        var (teamId, projectId, sceneId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var persistence = Path.Combine(_dir, "studio");
        await using (var database = new Jalvorix.MotionEngine.StudioFileReader.Database.SceneDatabase(
                         Path.Combine(persistence, teamId.ToString(), projectId.ToString(), sceneId.ToString(), sceneId + ".db3"), teamId, projectId, sceneId))
        {
            // Opening it, creating the tables and writing the info keys leave a scene database
            // with no content.
            await database.OpenAsync(CancellationToken.None);
            await database.CreateTables(CancellationToken.None);
            await database.WriteInfoKeys(CancellationToken.None);
        }
        return (teamId, projectId, sceneId, persistence);
    }

    private static object Curve(string actorId, string node, string property, string channel, object more = null)
    {
        // The parameter object shared by the curve jobs: layer base, target id, node, property,
        // channel and 30 fps. Each public property of more is added on top and may replace one of
        // these, as layer does for the smoothing read.
        var fields = new Dictionary<string, object>
        {
            ["layer"] = "base", ["targetId"] = actorId, ["node"] = node, ["property"] = property, ["channel"] = channel, ["fps"] = 30f,
        };
        // When more is null, the empty collection expression makes the loop a no-op.
        foreach (var p in more?.GetType().GetProperties() ?? [])
        {
            fields[p.Name] = p.GetValue(more);
        }

        return fields;
    }

    private static async Task<float> HipsXAt(Session session, string actorId, long ticks) =>
        (await session.Call("evaluateCurveAtTime", Curve(actorId, "Hips", "position", "x", new { timeInTicks = ticks }))).GetSingle();

    // ---- one test per job ----

    [Fact]
    public async Task Initialize_names_the_server_and_shutdown_lets_it_start_again()
    {
        // Two sessions in a row show that after shutdown the process can initialize again.
        for (var round = 0; round < 2; round++)
        {
            var session = new Session("http://127.0.0.1:9/");
            var result = await session.Call("initialize", _dir);
            Assert.Equal("Jalvorix Motion Engine Server", result.GetProperty("serverInfo").GetProperty("name").GetString());
            // The capabilities must list loadFileProgress among the progress targets.
            Assert.Contains("loadFileProgress", result.GetProperty("capabilities").GetProperty("availableProgressTargets").EnumerateArray().Select(e => e.GetString()));
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_scene_package_loads_and_its_manifest_lists_the_actor_clip_and_segment()
    {
        await using var session = await StartAsync();
        var (path, overview, actorId, clipId) = await PackageAsync();

        var loaded = await session.Call("loadSceneObsolete", new { sourcePath = path, useZipSource = false });
        var manifest = await session.Call("getSceneManifest");

        // The load result and a later getSceneManifest must be the same JSON text.
        Assert.Equal(loaded.GetRawText(), manifest.GetRawText());
        Assert.Equal(overview.SceneId, manifest.GetProperty("sceneOverview").GetProperty("sceneId").GetGuid());
        Assert.Equal(actorId, manifest.GetProperty("actors")[0].GetProperty("id").GetString());
        var clip = manifest.GetProperty("clips")[0];
        // The duration is 1.0 s because the last key sits at 30 / 30 s.
        Assert.Equal((clipId, "walk", 1.0), (clip.GetProperty("id").GetString(), clip.GetProperty("name").GetString(), clip.GetProperty("duration").GetDouble()));
        Assert.Equal("seg-1", clip.GetProperty("segments")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task A_saved_scene_is_uploaded_listed_and_loads_again_by_its_file_id()
    {
        using var http = new LoopbackHttp();
        // getUploadUrl answers BaseUrl + "upload/" + file id, so the PUT path shows which id the
        // upload used.
        await using var session = await StartAsync(http.BaseUrl + "upload/");
        var userId = Guid.NewGuid();
        await LoadPackageAsync(session);
        var sceneId = (await session.Call("getSceneManifest")).GetProperty("sceneOverview").GetProperty("sceneId").GetGuid();

        // saveScene returns before the upload. The sync loop uploads later, which is why the PUT
        // is awaited separately for up to 60 s.
        var saved = await session.Call("saveScene", new { userId });
        Assert.True(saved.GetProperty("isSuccessful").GetBoolean());

        // The sync loop asks the client for a URL and PUTs the zipped package there.
        var (uploadPath, body) = await http.Put.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal("/upload/" + sceneId, uploadPath);
        // A zip archive begins with the two bytes "PK".
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(body, 0, 2));

        // The saved scene is listed under the user with the scene id as file id and the overview's
        // scene name.
        var fileInfo = Assert.Single((await session.Call("getFileInfos", userId.ToString())).EnumerateArray());
        Assert.Equal((sceneId, "walk scene"), (fileInfo.GetProperty("id").GetGuid(), fileInfo.GetProperty("sceneName").GetString()));

        // Loading by file id with useZipSource reads the package that was saved for sync.
        var reloaded = await session.Call("loadScene", new { fileInfoId = sceneId, useZipSource = true });
        Assert.Equal("walk", reloaded.GetProperty("clips")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_downloaded_scene_loads_and_is_recorded_as_a_file()
    {
        using var http = new LoopbackHttp();
        var (path, _, _, clipId) = await PackageAsync(zip: true);
        // The zipped package is served at /scenes/1. The session keeps the default upload base
        // because nothing is uploaded.
        http.Served["/scenes/1"] = await File.ReadAllBytesAsync(path);
        await using var session = await StartAsync();
        var userId = Guid.NewGuid();
        var fileInfoId = Guid.NewGuid();

        // The job downloads from the URL, loads the scene and records a file info under the user
        // with the given id and scene name.
        var manifest = await session.Call("downloadAndLoadScene", new
        {
            userId, fileInfoId, downloadUrl = http.BaseUrl + "scenes/1", sceneName = "downloaded", noOfClips = 1,
            importSource = new { teamId = Guid.NewGuid(), projectId = Guid.NewGuid(), sceneId = Guid.NewGuid(), importTime = DateTimeOffset.UtcNow },
            useZipSource = true,
        });

        // The manifest's clip id is the id written into the served package.
        Assert.Equal(clipId, manifest.GetProperty("clips")[0].GetProperty("id").GetString());
        var fileInfo = Assert.Single((await session.Call("getFileInfos", userId.ToString())).EnumerateArray());
        Assert.Equal((fileInfoId, "downloaded"), (fileInfo.GetProperty("id").GetGuid(), fileInfo.GetProperty("sceneName").GetString()));
    }

    [Fact]
    public async Task SaveSceneObsolete_writes_a_package_folder_and_will_not_overwrite_it()
    {
        await using var session = await StartAsync();
        await LoadPackageAsync(session);
        var destination = Path.Combine(_dir, "saved");
        // overwriteExisting is false. After the first save the folder exists, so the second save
        // must fail with an "already exists" message, and the folder must still load.
        var parameters = new { destinationPath = destination, overwriteExisting = false, useZipTarget = false, sceneOverview = Overview() };

        Assert.True((await session.Call("saveSceneObsolete", parameters)).GetProperty("isSuccessful").GetBoolean());
        var again = await session.Call("saveSceneObsolete", parameters);

        Assert.False(again.GetProperty("isSuccessful").GetBoolean());
        Assert.Contains("already exists", again.GetProperty("errorMessage").GetString());
        var reloaded = await session.Call("loadSceneObsolete", new { sourcePath = destination, useZipSource = false });
        Assert.Equal("walk", reloaded.GetProperty("clips")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_glb_clip_imports_onto_the_default_humanoid_model()
    {
        var glbPath = Path.Combine(_dir, "walk.glb");
        using (var glb = File.Create(glbPath))
        {
            // The test world is converted to glTF nodes and written as a binary glb.
            GLTFWriter.WriteModelToByteStream(GLTFNodeConverter.ConvertScene(World(out _, out _).WorldView), glb);
        }

        await using var session = await StartAsync();
        var imported = await session.Call("importGltfClip", new { importFilePath = glbPath, clipName = "imported" });
        // The raw result is the failure message, so a failed import shows the server's reply.
        Assert.True(imported.GetProperty("isSuccessful").GetBoolean(), imported.GetRawText());

        // The imported clip's curves are read back after making it the active clip.
        await session.Call("setActiveClip", new { clipId = imported.GetProperty("clipId").GetString() });
        var layer = (await session.Call("getCurveAnimationData")).GetProperty("layers")[0];
        Assert.Equal("BakedLayer", layer.GetProperty("name").GetString());
        var target = Assert.Single(layer.GetProperty("targets").EnumerateObject());
        // At least the 31 source keys appear on the Hips x curve.
        Assert.True(target.Value.GetProperty("curves").GetProperty("hips-position-x").GetProperty("keys").EnumerateObject().Count() >= 31);

        // The clip went onto the embedded default model, whose Hips carries the whole humanoid.
        var character = await session.Call("getCharacterData", new { actorId = target.Name });
        // Root's first child is Hips. Three children under it show a different skeleton from the
        // source, whose Hips has only Spine1.
        var hips = character.GetProperty("root").GetProperty("children")[0];
        Assert.Equal("Hips", hips.GetProperty("name").GetString());
        Assert.Equal(3, hips.GetProperty("children").GetArrayLength());
    }

    [Fact]
    public async Task An_empty_studio_scene_folder_imports_and_is_saved_for_sync()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "studio-export")).FullName;
        // scene.json carries team, project and scene ids. The four JSON files below hold empty
        // lists or an empty object, so the export has no assets.
        await File.WriteAllTextAsync(Path.Combine(folder, "scene.json"),
            $$"""{"teamId":"{{Guid.NewGuid()}}","projectId":"{{Guid.NewGuid()}}","sceneId":"{{Guid.NewGuid()}}","exported":"2024-01-01T00:00:00Z"}""");
        foreach (var (file, json) in new[] { ("assets.json", "[]"), ("asset-changes.json", "{}"), ("asset-groups.json", "[]"), ("textures.json", "[]") })
        {
            await File.WriteAllTextAsync(Path.Combine(folder, file), json);
        }

        await using var session = await StartAsync();
        var userId = Guid.NewGuid();
        // The import takes the user, scene name, folder, 30 fps and a source. It must return a
        // manifest with that name and no clips, and list one file under the user for sync.
        var manifest = await session.Call("importLocalStudioSceneFromJsonFolder", new
        {
            userId, sceneName = "from studio", folderPath = folder, fps = 30.0,
            source = new { teamId = Guid.NewGuid(), projectId = Guid.NewGuid(), sceneId = Guid.NewGuid(), importTime = DateTimeOffset.UtcNow },
        });

        Assert.Equal("from studio", manifest.GetProperty("sceneOverview").GetProperty("sceneName").GetString());
        Assert.Equal(0, manifest.GetProperty("clips").GetArrayLength());
        var fileInfo = Assert.Single((await session.Call("getFileInfos", userId.ToString())).EnumerateArray());
        Assert.Equal("from studio", fileInfo.GetProperty("sceneName").GetString());
    }

    [Fact]
    public async Task An_empty_studio_scene_database_imports()
    {
        var (teamId, projectId, sceneId, persistence) = await EmptyStudioSceneAsync();

        await using var session = await StartAsync();
        // The arguments are positional: the persistence root, team, project and scene ids as
        // strings, then 30 fps.
        var manifest = await session.Call("importLocalStudioSceneFilesAsync", persistence, teamId.ToString(), projectId.ToString(), sceneId.ToString(), 30.0);

        // The import source in the manifest carries the database's scene id.
        Assert.Equal(sceneId, manifest.GetProperty("sceneOverview").GetProperty("importSource").GetProperty("sceneId").GetGuid());
        Assert.Equal(0, manifest.GetProperty("clips").GetArrayLength());
    }

    [Fact]
    public async Task A_studio_scene_import_clears_the_active_clip_of_the_scene_before()
    {
        var (teamId, projectId, sceneId, persistence) = await EmptyStudioSceneAsync();

        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });
        // The import replaces the loaded scene, so the clip set active just before is gone.
        await session.Call("importLocalStudioSceneFilesAsync", persistence, teamId.ToString(), projectId.ToString(), sceneId.ToString(), 30.0);

        var error = await Assert.ThrowsAsync<RemoteInvocationException>(() => session.Call("getCurveAnimationData"));
        Assert.Contains("No active clip", error.Message);
    }

    [Fact]
    public async Task A_studio_scene_saved_by_the_StudioRuntimes_runtime_with_an_actor_and_its_clip_imports_the_actor_as_a_model()
    {
        // The scene database as a host of the StudioRuntimes runtime leaves it: an actor and a clip on it.
        var persistence = Path.Combine(_dir, "studio");
        // The runtime uses a dummy login without sync and writes its scene database under the same
        // persistence root the server reads.
        using var runtime = StudioRuntimes.StudioRuntimeFactory.CreateDummyLoginDummyTeamNoSync(Serilog.Core.Logger.None, JalvorixTeams.models.auth.AuthEnvironment.Development, persistence, null, null);
        // The runtime calls run in order: sign in, take the single team, select it and load its
        // dashboard, then create the project and scene.
        Assert.True(await runtime.loginAPI.SignIn("host", "offline"));
        var team = Assert.Single(await runtime.teamAPI.LoadTeams()).team_id;
        await runtime.teamAPI.SelectTeam(team);
        await runtime.dashboardAPI.LoadData(team);
        var project = await runtime.dashboardAPI.CreateProject(team, "project");
        var rmpScene = await runtime.dashboardAPI.CreateScene(team, project.project_id, "scene");
        // sync: false keeps the opened scene local.
        var scene = await runtime.OpenScene(team, project.project_id, rmpScene.scene_id, sync: false);
        var actor = await scene.CreateDefaultAsset(JalvorixTeams.models.assets.RmpAssetType.ENTITY_ACTOR);
        // The clip is built on the actor's component, and the manifest below shows the actor as
        // its only target.
        var take = new Entities.Animation.ActorClip(actor.GetComponent<Entities.Components.NewtonComponent>()) { name = "Take on actor" };
        Assert.True(await scene.CreateSceneElement(take, JalvorixTeams.models.assets.RmpAssetType.CLIP_ANIMXC));
        // Unloading must succeed before the server imports the same scene files.
        Assert.True(runtime.UnloadScene(rmpScene.scene_id));

        await using var session = await StartAsync();
        var manifest = await session.Call("importLocalStudioSceneFilesAsync", persistence, team.ToString(), project.project_id.ToString(), rmpScene.scene_id.ToString(), 30.0);

        // The server makes a model only of an actor that a clip targets; its root is named after the actor.
        var model = Assert.Single(manifest.GetProperty("actors").EnumerateArray());
        // The model carries the actor's guid and name.
        Assert.Equal((actor.guid, actor.name), (model.GetProperty("id").GetGuid(), model.GetProperty("name").GetString()));
        var clip = Assert.Single(manifest.GetProperty("clips").EnumerateArray());
        Assert.Equal((take.guid, "Take on actor"), (clip.GetProperty("id").GetGuid(), clip.GetProperty("name").GetString()));
        Assert.Equal(actor.guid, Assert.Single(clip.GetProperty("targetIds").EnumerateArray()).GetGuid());
    }

    [Fact]
    public async Task Clips_are_activated_renamed_reset_and_deleted()
    {
        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);

        await session.Call("setActiveClip", new { clipId });
        // renameAnimationClip takes a positional clip id and new name and returns true; the
        // manifest then shows "run".
        Assert.True((await session.Call("renameAnimationClip", clipId, "run")).GetBoolean());
        Assert.Equal("run", (await session.Call("getSceneManifest")).GetProperty("clips")[0].GetProperty("name").GetString());

        // resetActiveClip leaves no active clip, so the next curve request fails.
        await session.Call("resetActiveClip");
        var error = await Assert.ThrowsAsync<RemoteInvocationException>(() => session.Call("getCurveAnimationData"));
        Assert.Contains("No active clip", error.Message);

        // With the only clip deleted there is none to activate next, so nextClipId is null.
        var deleted = await session.Call("deleteAnimationClip", new { clipId });
        Assert.Equal(JsonValueKind.Null, deleted.GetProperty("nextClipId").ValueKind);
        Assert.Equal(0, (await session.Call("getSceneManifest")).GetProperty("clips").GetArrayLength());
    }

    [Fact]
    public async Task Curve_data_is_listed_and_evaluated()
    {
        await using var session = await StartAsync();
        var (actorId, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });

        // Curves are keyed node-property-channel in lower case, such as hips-position-x, and a
        // rotation is stored per quaternion component, such as spine1-quaternion-w.
        var curves = (await session.Call("getCurveAnimationData")).GetProperty("layers")[0].GetProperty("targets").GetProperty(actorId).GetProperty("curves");
        Assert.Equal(31, curves.GetProperty("hips-position-x").GetProperty("keys").EnumerateObject().Count());
        Assert.True(curves.TryGetProperty("spine1-quaternion-w", out _));

        var values = (await session.Call("evaluateCurve", Curve(actorId, "Hips", "position", "x"))).GetProperty("values");
        // The last evaluated value is x at 1 s, which is 2.
        Assert.Equal(2f, values[values.GetArrayLength() - 1].GetSingle(), 3);
        // 0.5 s is key 15, where x = 15 / 15 = 1.
        Assert.Equal(1f, await HipsXAt(session, actorId, Second / 2), 3);

        var evaluated = await session.Call("getEvaluatedAnimationData", new { clipId, fps = 30f, actorIds = new[] { actorId } });
        // Sampling 1 s at 30 fps gives at least 30 frames.
        Assert.True(evaluated.GetProperty("frames").GetInt64() >= 30);
        Assert.True(evaluated.GetProperty("animations").TryGetProperty(actorId, out _));
    }

    [Fact]
    public async Task Curve_keys_are_inserted_updated_and_deleted()
    {
        await using var session = await StartAsync();
        var (actorId, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });
        var keys = (await session.Call("getCurveAnimationData")).GetProperty("layers")[0].GetProperty("targets").GetProperty(actorId)
            .GetProperty("curves").GetProperty("hips-position-x").GetProperty("keys");
        // Finds the key at 0.5 s, allowing a hundredth of a second for rounding of its tick time.
        var half = keys.EnumerateObject().Select(k => k.Value).First(k => Math.Abs(k.GetProperty("time").GetInt64() - Second / 2) < Second / 100);
        var halfId = half.GetProperty("id").GetString();
        var halfTime = half.GetProperty("time").GetInt64();
        // 1 / 60 s is half a frame at 30 fps, so between lies halfway between keys 15 and 16.
        var between = halfTime + Second / 60;

        // updateCurveKey changes a key's value by id. updateKeyForCurves does the same through a
        // channel map, with the channel argument left null.
        await session.Call("updateCurveKey", Curve(actorId, "Hips", "position", "x", new { key = new { id = halfId, time = halfTime, value = 5f } }));
        Assert.Equal(5f, await HipsXAt(session, actorId, halfTime), 3);
        await session.Call("updateKeyForCurves", Curve(actorId, "Hips", "position", null, new { channels = new Dictionary<string, object> { ["x"] = new { id = halfId, time = halfTime, value = 6f } } }));
        Assert.Equal(6f, await HipsXAt(session, actorId, halfTime), 3);

        // Two fresh key ids are reserved at once: first for the single insert, second for the
        // batch calls.
        var reserved = (await session.Call("getNextCurveKeyId", Curve(actorId, "Hips", "position", "x", new { count = 2 }))).GetProperty("keyIds");
        var (first, second) = (reserved[0].GetString(), reserved[1].GetString());
        await session.Call("insertCurveKey", Curve(actorId, "Hips", "position", "x", new { key = new { id = first, time = between, value = 9f } }));
        Assert.Equal(9f, await HipsXAt(session, actorId, between), 3);
        await session.Call("deleteCurveKey", Curve(actorId, "Hips", "position", "x", new { keyId = first }));
        // After the delete the value at between is no longer 9.
        Assert.NotEqual(9f, await HipsXAt(session, actorId, between), 3);

        // The batch jobs follow the same key-id rules with arrays of keys.
        await session.Call("batchInsertCurveKey", Curve(actorId, "Hips", "position", "x", new { keys = new[] { new { id = second, time = between, value = 4f } } }));
        await session.Call("batchUpdateCurveKey", Curve(actorId, "Hips", "position", "x", new { keys = new[] { new { id = second, time = between, value = 3f } } }));
        Assert.Equal(3f, await HipsXAt(session, actorId, between), 3);
        await session.Call("batchDeleteCurveKey", Curve(actorId, "Hips", "position", "x", new { keyIds = new[] { second } }));
        Assert.NotEqual(3f, await HipsXAt(session, actorId, between), 3);
    }

    [Fact]
    public async Task A_batch_insert_with_a_clashing_time_leaves_the_curve_and_its_ids_as_they_were()
    {
        await using var session = await StartAsync();
        var (actorId, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });
        await session.Call("getCurveAnimationData");
        var between = Second / 2 + Second / 60;
        var reserved = (await session.Call("getNextCurveKeyId", Curve(actorId, "Hips", "position", "x", new { count = 2 }))).GetProperty("keyIds");
        var (first, second) = (reserved[0].GetString(), reserved[1].GetString());
        // Wraps any keys into the batch parameter object for Hips x.
        object Keys(params object[] keys) => Curve(actorId, "Hips", "position", "x", new { keys });

        // The second key lands on the key at time zero.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => session.Call("batchInsertCurveKey", Keys(new { id = first, time = between, value = 9f }, new { id = second, time = 0L, value = 9f })));

        // The failed batch must leave no trace. The valid first key was not inserted, and its id
        // still works for the retry below.
        Assert.NotEqual(9f, await HipsXAt(session, actorId, between), 3);
        await session.Call("batchInsertCurveKey", Keys(new { id = first, time = between, value = 9f }));
        Assert.Equal(9f, await HipsXAt(session, actorId, between), 3);
    }

    [Fact]
    public async Task Curve_fitting_brings_a_straight_curve_down_to_few_keys()
    {
        await using var session = await StartAsync();
        var (actorId, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });
        await session.Call("getCurveAnimationData");

        // Hips x rises at a constant 2 per second, so a fit within 0.01 needs only a few keys.
        var fitted = await session.Call("applyCurveFitting", Curve(actorId, "Hips", "position", "x", new { curveFittingMaxError = 0.01f }));

        // Between 2 and 10 keys must remain of the 31.
        Assert.InRange(fitted.GetProperty("curveState").GetProperty("keys").EnumerateObject().Count(), 2, 10);
        // The fitted curve comes back as the whole position curve, x y z per frame.
        var values = fitted.GetProperty("fittedCurve").GetProperty("values");
        // Each frame holds x, y and z, so the last frame's x is third from the end.
        Assert.Equal(2f, values[values.GetArrayLength() - 3].GetSingle(), 2);
        // x at 0.5 s must still be 1 within 0.01 after fitting.
        Assert.Equal(1f, await HipsXAt(session, actorId, Second / 2), 2);
    }

    [Fact]
    public async Task Clip_segments_are_created_changed_and_deleted_and_a_loop_is_evaluated()
    {
        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);
        await session.Call("setActiveClip", new { clipId });
        // Finds a segment by id in the first clip's manifest entry; Single fails if it is missing
        // or listed twice.
        static JsonElement Segment(JsonElement manifest, string id) =>
            manifest.GetProperty("clips")[0].GetProperty("segments").EnumerateArray().Single(s => s.GetProperty("id").GetString() == id);

        // A range is a [start, end] tick pair: 0.2 s to 0.8 s at creation, then 0.1 s to 0.9 s.
        var id = (await session.Call("clipSegmentCreate", new { trackId = "track", name = "a", ticks = new[] { Second / 5, Second * 4 / 5 } })).GetProperty("id").GetString();
        await session.Call("clipSegmentUpdateName", new { id, name = "b" });
        await session.Call("clipSegmentUpdateRange", new { id, ticks = new[] { Second / 10, Second * 9 / 10 } });
        // clipSegmentUpdate changes the name, range and loop flag in one call.
        await session.Call("clipSegmentUpdate", new { id, name = "c", applyLoopMagic = true, ticks = new[] { Second / 10, Second * 9 / 10 } });

        var segment = Segment(await session.Call("getSceneManifest"), id);
        Assert.Equal(("c", Second / 10, Second * 9 / 10, true),
            (segment.GetProperty("name").GetString(), segment.GetProperty("start").GetInt64(), segment.GetProperty("end").GetInt64(), segment.GetProperty("applyLoopMagic").GetBoolean()));

        // Loop evaluation takes a tick range directly rather than a segment id.
        var loop = await session.Call("getEvaluatedLoopSegment", new { segment = new[] { Second / 10, Second * 9 / 10 }, applyLoopMagic = true, fps = 30f });
        Assert.True(loop.GetProperty("frames").GetInt64() > 0);

        await session.Call("clipSegmentDelete", new { id });
        Assert.DoesNotContain((await session.Call("getSceneManifest")).GetProperty("clips")[0].GetProperty("segments").EnumerateArray(), s => s.GetProperty("id").GetString() == id);
    }

    [Fact]
    public async Task Smoothing_segments_are_set_listed_and_deleted()
    {
        await using var session = await StartAsync();
        var (actorId, clipId) = await LoadPackageAsync(session);
        // The groups must come in this order.
        Assert.Equal(new[] { "_fullbody", "_hands", "_body", "_upperbody", "_lowerbody" },
            (await session.Call("getSmoothingGroups")).EnumerateArray().Select(g => g.GetProperty("id").GetString()));
        await session.Call("setActiveClip", new { clipId });

        // Spine1 is the humanoid Spine of the default map the load gives the model.
        await session.Call("setSmoothingSegment", new { smoothingId = "s1", rangeTicks = new[] { 0, Second }, strength = 3f, smoothingGroup = "_body" });

        var listed = Assert.Single((await session.Call("getSmoothingSegments")).EnumerateArray());
        // One segment is listed with the id, strength and group it was set with.
        Assert.Equal(("s1", 3f, "_body"), (listed.GetProperty("smoothingId").GetString(), listed.GetProperty("strength").GetSingle(), listed.GetProperty("smoothingGroup").GetString()));
        // raw is the base layer. The "*Smoothing*" layer override reads the layer the smoothing
        // segment wrote.
        var raw = (await session.Call("evaluateCurve", Curve(actorId, "Spine1", "quaternion", "x"))).GetProperty("values");
        var smoothed = (await session.Call("evaluateCurve", Curve(actorId, "Spine1", "quaternion", "x", new { layer = "*Smoothing*" }))).GetProperty("values");
        // Between keys 15 and 16, Spine1 x steps between sin(0.1) and 0; smoothing must at least
        // halve that step.
        Assert.True(Math.Abs(smoothed[15].GetSingle() - smoothed[16].GetSingle()) < Math.Abs(raw[15].GetSingle() - raw[16].GetSingle()) / 2);

        await session.Call("deleteSmoothingSegment", new { smoothingId = "s1" });
        Assert.Equal(0, (await session.Call("getSmoothingSegments")).GetArrayLength());
    }

    [Fact]
    public void Lower_body_smoothing_leaves_the_head_and_upper_body_smoothing_filters_it()
    {
        // Runs the handler in-process on a fresh world, without the server.
        var world = World(out var model, out var clip);
        // Spine1 jitters, so mapped as the head it shows whether a group filters the head.
        world.Add(HumanoidDefinition.BuildFromMap(model, new HumanoidMap(new() { [HumanBone.Hips] = "Hips", [HumanBone.Head] = "Spine1" })));
        var indexer = new ClipIndexer(clip.Id.ToString(), clip, null, world.WorldView);
        var headPath = new NodeAnimationPath([new NodeSegment("Hips"), new NodeSegment("Spine1")]) { PropertySegment = new LocalRotationSegment(false) };
        // Reads the clip's last layer, which holds the smoothing result, and measures the x step
        // of the head curve between keys 15 and 16.
        float HeadStep()
        {
            var x = ((SimpleQuaternionCurve)clip.Layers[^1].Action.CurveCollection[new AnimatableReferenceKey("actor")].Curves[headPath]).XCurve;
            return Math.Abs(x.Keys[15].Value - x.Keys[16].Value);
        }

        SetSmoothingSegment.Handle(indexer, world, new SetSmoothingSegment.Parameters("s1", [0, Second], 3f, "_lowerbody"));
        // Lower-body smoothing leaves the head, so the step stays sin(0.1) ≈ 0.0998.
        Assert.Equal(MathF.Sin(0.1f), HeadStep(), 4);
        SetSmoothingSegment.Handle(indexer, world, new SetSmoothingSegment.Parameters("s1", [0, Second], 3f, "_upperbody"));
        // Upper-body smoothing cuts the step to below half of that.
        Assert.True(HeadStep() < MathF.Sin(0.1f) / 2);
    }

    [Fact]
    public void A_smoothing_segment_set_after_the_humanoid_definition_arrives_binds_its_layer()
    {
        var world = World(out var model, out var clip);
        var indexer = new ClipIndexer(clip.Id.ToString(), clip, null, world.WorldView);
        var parameters = new SetSmoothingSegment.Parameters("s1", [0, Second], 3f, "_body");
        // Without a humanoid definition in the world the handler throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SetSmoothingSegment.Handle(indexer, world, parameters));

        world.Add(HumanoidDefinition.BuildFromMap(model, new HumanoidMap(new() { [HumanBone.Hips] = "Hips", [HumanBone.Spine] = "Spine1" })));
        SetSmoothingSegment.Handle(indexer, world, parameters);
        // With a definition mapping Spine to Spine1, the same parameters succeed and add a
        // ClipTarget whose first path segment is the smoothing layer's system name.
        Assert.Contains(world.WorldView.GetItems<ClipTarget>(), ct => ct.Path.Segments[0].Name == SetSmoothingSegment.SMOOTHING_LAYER_SYSTEM_NAME);
    }

    [Fact]
    public async Task A_clip_and_a_loop_segment_export_to_glb()
    {
        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);
        var options = await session.Call("getExportSkeletonOptions");
        // The export skeleton options list these three values in this order.
        Assert.Equal(new[] { "Newton", "Mixamo", "HumanIK" }, options.EnumerateArray().Select(o => o.GetProperty("value").GetString()));

        var clipFile = Path.Combine(_dir, "clip.glb");
        var loopFile = Path.Combine(_dir, "loop.glb");
        await session.Call("exportAnimation", new { clipId, filePath = clipFile, fileFormat = "glb", skeleton = "Newton" });
        // The loop export covers 0.25 s to 0.75 s with loop magic on.
        await session.Call("exportLoopSegment", new { clipId, filePath = loopFile, fileFormat = "glb", skeleton = "Newton", segment = new[] { Second / 4, Second * 3 / 4 }, applyLoopMagic = true });

        // The clip export's single animation is named after the clip.
        Assert.Equal("walk", SharpGLTF.Schema2.ModelRoot.Load(clipFile).LogicalAnimations.Single().Name);
        Assert.Single(SharpGLTF.Schema2.ModelRoot.Load(loopFile).LogicalAnimations);
    }

    [Fact]
    public async Task A_clip_exports_to_glb_on_the_mixamo_skeleton()
    {
        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);
        var file = Path.Combine(_dir, "mixamo.glb");

        await session.Call("exportAnimation", new { clipId, filePath = file, fileFormat = "glb", skeleton = "Mixamo" });

        var model = SharpGLTF.Schema2.ModelRoot.Load(file);
        // Every node name carries the target skeleton's prefix.
        Assert.All(model.LogicalNodes, node => Assert.StartsWith("mixamorig:", node.Name));
        var spine = model.LogicalNodes.Single(node => node.Name == "mixamorig:Spine");
        // The linear rotation keys on the Spine node.
        var keys = model.LogicalAnimations.Single().FindRotationChannel(spine).GetRotationSampler().GetLinearKeys().ToList();
        // The source's Spine1 (the humanoid Spine) turns 0.2 rad about x on every other frame.
        Assert.True(Quaternion.Dot(Quaternion.Identity, keys[0].Value) > 0.9999f, keys[0].Value.ToString());
        // A dot product above 0.9999 means nearly equal rotations: key 0 is identity and key 1 is
        // the 0.2 rad turn.
        Assert.True(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.2f), keys[1].Value) > 0.9999f, keys[1].Value.ToString());
    }

    [Fact]
    public async Task A_clip_and_a_loop_segment_export_to_fbx_with_their_bones_and_keys()
    {
        await using var session = await StartAsync();
        var (_, clipId) = await LoadPackageAsync(session);

        var clipFile = Path.Combine(_dir, "clip.fbx");
        var loopFile = Path.Combine(_dir, "loop.fbx");
        await session.Call("exportAnimation", new { clipId, filePath = clipFile, fileFormat = "fbx", skeleton = "Newton" });
        await session.Call("exportLoopSegment", new { clipId, filePath = loopFile, fileFormat = "fbx", skeleton = "Newton", segment = new[] { Second / 4, Second * 3 / 4 }, applyLoopMagic = true });

        // Read back as the Studio reads FBX: RootNode > Root > Hips > Spine1, and the clip's keys.
        var world = new FbxImporter().ReadWorldSync(clipFile, new FbxImporterOptions());
        // The single root entity's first child is Root, and Root's first child is Hips.
        var hips = world.RootEntities.Single().GetChild(0).GetChild(0);
        Assert.Equal(("Root", "Hips", "Spine1"), (hips.parent.name, hips.name, hips.GetChild(0).name));
        var clip = Assert.Single(world.animation.sceneAnimationClips);
        // At 0.5 s Hips must be at (1, 1, 0), that is x = 15 / 15 with y fixed at 1, within 1e-3.
        clip.PlaybackAnimationPass(new EntityTypes.TimeLong(0.5));
        Assert.True(Vector3.Distance(new Vector3(1, 1, 0), hips.transform.localPosition) < 1e-3f, $"{hips.transform.localPosition}");
        // At 1 s x has reached 2.
        clip.PlaybackAnimationPass(new EntityTypes.TimeLong(1.0));
        Assert.True(Vector3.Distance(new Vector3(2, 1, 0), hips.transform.localPosition) < 1e-3f, $"{hips.transform.localPosition}");
        var loop = new FbxImporter().ReadWorldSync(loopFile, new FbxImporterOptions()).animation.sceneAnimationClips.Single();
        // The loop clip spans 0.75 - 0.25 = 0.5 s, checked to 2 places.
        Assert.Equal(0.5, loop.GetEndTime().GetSecondsDouble() - loop.GetStartTime().GetSecondsDouble(), 2);
    }

    [Fact]
    public async Task Character_data_gives_the_bone_tree_and_a_glb_of_the_actor()
    {
        await using var session = await StartAsync();
        var (actorId, _) = await LoadPackageAsync(session);

        var character = await session.Call("getCharacterData", new { actorId });

        var root = character.GetProperty("root");
        Assert.Equal(("Root", "Hips", "Spine1"), (root.GetProperty("name").GetString(),
            root.GetProperty("children")[0].GetProperty("name").GetString(),
            root.GetProperty("children")[0].GetProperty("children")[0].GetProperty("name").GetString()));
        // The character mesh file is deleted even when the check fails. Its first four bytes must
        // be "glTF", the binary glTF header.
        var meshFile = character.GetProperty("meshFilePath").GetString();
        try { Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(meshFile), 0, 4)); }
        finally { File.Delete(meshFile); }
    }

    [Fact]
    public async Task Serve_stdio_answers_initialize_from_the_command_line()
    {
        // The CLI as the README starts it, built already as this project references it.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Jalvorix.sln"))) root = Path.GetDirectoryName(root);
        // The name of the output folder's parent is taken as the build configuration, so the CLI
        // runs from the build already made.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // --no-build reuses that build, and the arguments after -- go to the CLI: serve stdio.
        var start = new ProcessStartInfo("dotnet", ["run", "--no-build", "-c", configuration, "--project", Path.Combine(root, "Jalvorix.AnimationEditor.Cli"), "--", "serve", "stdio"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        using var process = Process.Start(start)!;
        try
        {
            var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase } };
            // Requests go to the child's stdin and replies are read from its stdout, with the same
            // camelCase header-delimited framing as Session.
            using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, formatter));
            rpc.StartListening();

            // 60 s leaves time for the child process to start.
            var result = await rpc.InvokeWithCancellationAsync<JsonElement>("initialize", [_dir], new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            await rpc.InvokeAsync("shutdown");

            Assert.Equal("Jalvorix Motion Engine Server", result.GetProperty("serverInfo").GetProperty("name").GetString());
            // After shutdown, closing stdin lets the process end. It must exit with 0 within 30 s.
            process.StandardInput.Close();
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            // A process still running after a failure or timeout is killed along with its child
            // processes.
            if (!process.HasExited) process.Kill(true);
        }
    }
}
