/*
 * Tests StudioFrameStreamer, which reads characters from a World and streams frames to live-stream
 * endpoints by target. The first test builds a character whose humanoid maps a turned Hips bone,
 * streams JSON_V3 frames to a loopback UDP socket, and checks that the first received frame names
 * the character and its joint and carries the bone's rotation. The second test checks the rules on
 * targets: a target already streaming cannot start again, an idle target cannot be stopped, and
 * starting with no endpoints is refused.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Entities;
using Entities.Components;
using Entities.Persistence;
using EntityTypes.Animation;
using Jalvorix.LiveStreamService;
using Newtonsoft.Json.Linq;
using Studio.LiveStreamFrames;
using Studio.LiveStreamFrames.Structs;

namespace Program.Tests.LiveStreamFrames;

public class StudioFrameStreamerTests
{
    /// <summary>
    /// The axis is normalized before use, and the angle is not zero, so an identity rotation in the
    /// frame would fail the check.
    /// </summary>
    private static readonly Quaternion Turned = Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0, 1, 1)), 0.7f);

    /// <summary>
    /// An imported character whose humanoid maps Hips, turned in the world. (A Newton actor needs
    /// the Newton skeleton resources, which are not in this repository.)
    /// </summary>
    private static (World world, Entity hips) WorldWithCharacter()
    {
        var world = new World();
        var actor = new Entity("Character");
        actor.AddComponent<TransformComponent>();
        var hips = new Entity("Hips");
        hips.AddComponent<TransformComponent>();
        // Hips is parented to the actor before the actor joins the world and before its local pose
        // is set.
        hips.SetParent(actor, false);
        world.AddEntityAsRoot(actor);
        hips.transform.SetLocalPosition(new Vector3(0, 1, 0));
        hips.transform.SetLocalRotation(Turned);

        actor.AddComponent<ImportedCharacterComponent>();
        // The humanoid's Hips mapping gives the streamer the joint it sends.
        actor.AddComponent<HumanoidComponent>().SetBoneEntityReference(HumanBodyBone.Hips, hips);
        return (world, hips);
    }

    [Fact]
    public void A_live_json_frame_of_a_character_holds_its_bone_rotations()
    {
        var (world, hips) = WorldWithCharacter();
        // Port 0 lets the OS pick a free port, and the receive timeout makes a missing frame fail
        // the test instead of hanging it.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        receiver.Client.ReceiveTimeout = 5000;
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
        var streamer = new StudioFrameStreamer(world, Serilog.Core.Logger.None);

        streamer.StartLiveStreamingTo(LiveStreamingTarget.Blender,
            new[] { new LiveStreamEndPoint("127.0.0.1", port, LiveStreamingDataFormat.JSON_V3) });
        IPEndPoint from = null;
        // Only the first datagram is read and parsed as a UTF-8 JSON frame.
        var frame = JObject.Parse(Encoding.UTF8.GetString(receiver.Receive(ref from)));
        streamer.ShutdownLiveStreamingService();

        var character = frame["scene"]["characters"][0];
        var joint = character["joints"][0];
        var rotation = joint["rotation"];
        var sent = new Quaternion((float)rotation["x"], (float)rotation["y"], (float)rotation["z"], (float)rotation["w"]);
        Assert.Equal("Character", (string)character["name"]);
        Assert.Equal("Hips", (string)joint["name"]);
        // q and −q are the same rotation, so the absolute dot product is compared with a near-1
        // bound instead of the components.
        Assert.True(MathF.Abs(Quaternion.Dot(hips.transform.rotation, sent)) > 0.9999f, $"{hips.transform.rotation} vs {sent}");
    }

    [Fact]
    public void Streaming_twice_to_one_target_is_refused_and_stopping_an_idle_target_too()
    {
        var (world, _) = WorldWithCharacter();
        var streamer = new StudioFrameStreamer(world, Serilog.Core.Logger.None);
        var endPoints = new[] { new LiveStreamEndPoint("127.0.0.1", 9, LiveStreamingDataFormat.JSON_V4_LZ4) };

        streamer.StartLiveStreamingTo(LiveStreamingTarget.Unity, endPoints);
        // The finally block stops the Unity stream even when an assertion fails.
        try
        {
            Assert.Throws<ArgumentException>(() => streamer.StartLiveStreamingTo(LiveStreamingTarget.Unity, endPoints));
            Assert.Throws<ArgumentException>(() => streamer.StopLiveStreamingTo(LiveStreamingTarget.Blender));
            Assert.Throws<ArgumentException>(() => streamer.StartLiveStreamingTo(LiveStreamingTarget.Maya, Array.Empty<LiveStreamEndPoint>()));
        }
        finally
        {
            streamer.StopLiveStreamingTo(LiveStreamingTarget.Unity);
        }
    }
}
