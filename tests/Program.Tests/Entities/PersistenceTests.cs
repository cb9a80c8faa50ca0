using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Character.Humanoid;
using Entities.Character.Humanoid.CharacterRepresentation;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Connection.DataTransport;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Persistence.Statistics;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.LiveInputFrames;
using InputDeviceSonyGolem.Receivers;
using Entities.Persistence.Texture;
using Serilog.Core;

namespace Program.Tests.EntitiesPersistence;

public class PersistenceTests
{
    private static TimeLong S(double seconds) => TimeLong.Seconds(seconds);

    /// <summary>
    /// One radian about Y. It is keyed once, so playback at any time should give this rotation.
    /// </summary>
    private static readonly Quaternion Turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f);

    /// <summary>A humanoid actor and a clip keying its hips: position (0,1,0) at 0 s and (0,1,2) at 1 s, one rotation key.</summary>
    private static (World world, Entity actor, CharacterClip clip) ActorWithClip()
    {
        World world = EntityFactory.CreateVisionSkeletonWorld("actor");
        Entity actor = world.RootEntities[0];
        var animatable = actor.GetComponent<AnimatableComponent>();
        TransformComponent hips = actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.Hips).transform;

        var clip = new CharacterClip { name = "walk" };
        world.AddClipPlayer(clip);
        clip.mainTarget.component = animatable;
        var action = clip.AddTimeActionLayerWithTarget("", animatable).timeAction;
        foreach (var (seconds, position) in new[] { (0.0, new Vector3(0, 1, 0)), (1.0, new Vector3(0, 1, 2)) })
        {
            hips.SetLocalPosition(position);
            // No value is passed, so the key takes the hips position set just above. The set must
            // come before each key.
            action.KeyProperty(S(seconds), null, hips, "*MainTarget*", nameof(TransformComponent.localPosition));
        }
        // A single rotation key covers the whole clip.
        action.ClearAndKeyProperty(Turn, hips, "*MainTarget*", nameof(TransformComponent.localRotation));
        return (world, actor, clip);
    }

    /// <summary>Plays the clip at 0.5 s on the actor and checks the hips land between the keys.</summary>
    private static void PlaysOnActor(AnimationClip clip, Entity actor)
    {
        Entity hips = actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.Hips);
        Assert.Equal("hip", hips.name);
        Assert.Same(actor, clip.mainTarget.component.entity);
        // The hips are reset first so that the pose checked below can only come from playback.
        hips.transform.SetLocalPosition(Vector3.Zero);
        hips.transform.SetLocalRotation(Quaternion.Identity);

        clip.PlaybackAnimationPass(S(0.5));

        // At 0.5 s the position is halfway between z = 0 and z = 2, which gives (0,1,1).
        Assert.True(Vector3.Distance(new Vector3(0, 1, 1), hips.transform.localPosition) < 1e-4f, $"hips at {hips.transform.localPosition}");
        Assert.True(Quaternion.Dot(Turn, hips.transform.localRotation) > 0.9999f, $"hips turned {hips.transform.localRotation}");
    }

    [Fact]
    public void World_with_actor_and_clip_reads_back_the_same()
    {
        var (world, _, _) = ActorWithClip();

        byte[] bytes = WorldSerializer.Serialize(world);
        World loaded = WorldSerializer.Deserialize(bytes);

        // Writing the loaded world again must give the same bytes. Any field lost or reordered on
        // load would show up here.
        Assert.Equal(bytes, WorldSerializer.Serialize(loaded));
        var clip = Assert.IsType<CharacterClip>(Assert.Single(loaded.animation.sceneAnimationClips));
        Assert.Equal("walk", clip.name);
        PlaysOnActor(clip, Assert.Single(loaded.RootEntities));
    }

    [Fact]
    public void Scene_assets_actor_and_clip_load_back_into_a_world_as_the_Studio_loads_them()
    {
        var (_, actor, clip) = ActorWithClip();
        // The Studio stores each root entity and each take as its own file (SQLiteScenePersistence).
        var serializer = new HeaderLZ4MessagePackDataSerializer();
        byte[] actorFile = serializer.Serialize<Entity>(actor);
        byte[] clipFile = serializer.Serialize<BaseClip>(clip);

        // SceneAPI.LoadWorldHierarchy / LoadWorldTakes, then World.OnDeserialize.
        var scene = new World();
        var loadedActor = (Entity)serializer.Deserialize(typeof(Entity), actorFile);
        foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(loadedActor))
            entity.OnDeserialize();
        // The root transform gets its own OnDeserialize call on top of the per-entity calls.
        loadedActor.transform.OnDeserialize();
        scene.AddEntityAsRoot(loadedActor);
        foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(loadedActor))
            entity.ResolveDependencies();
        // The clip is read as BaseClip, yet it must come back as a CharacterClip.
        var loadedClip = Assert.IsType<CharacterClip>(serializer.Deserialize(typeof(BaseClip), clipFile));
        scene.AddClipPlayer(loadedClip);
        scene.OnDeserialize();

        Assert.Equal(actor.guid, loadedActor.guid);
        Assert.Equal(clip.guid, loadedClip.guid);
        PlaysOnActor(loadedClip, loadedActor);
    }

    [Fact]
    public void Vision_input_face_landmarks_load_back_with_their_values_and_indices()
    {
        Entity entity = EntityFactory.CreateEntityWithTransform("vision");
        var vision = entity.AddComponent<VisionInputComponent>();
        // Each index equals its array position, so entry 5 must come back with index 5 and value
        // (5,0,0).
        vision.faceLandmarks = new MsgVector3[468];
        for (int i = 0; i < 468; i++)
            vision.faceLandmarks[i] = new MsgVector3 { index = i, value = new Vector3(i, 0, 0) };
        var serializer = new HeaderLZ4MessagePackDataSerializer();

        var loaded = (Entity)serializer.Deserialize(typeof(Entity), serializer.Serialize<Entity>(entity));
        loaded.OnDeserialize();
        loaded.ResolveDependencies();

        MsgVector3 point = loaded.GetComponent<VisionInputComponent>().faceLandmarks[5];
        Assert.Equal(new Vector3(5, 0, 0), point.value);
        Assert.Equal(5, point.index);
    }

    [Fact]
    public void Kinect_skeleton_maps_its_left_elbow()
    {
        Entity Joint(string name, Entity parent)
        {
            Entity joint = EntityFactory.CreateEntityWithTransform(name);
            joint.SetParent(parent);
            return joint;
        }
        Entity body = EntityFactory.CreateEntityWithTransform("body");
        // Pelvis, shoulder and elbow are chained under the body, which accounts for the three
        // mapped bones.
        Joint("LeftElbow", Joint("LeftShoulder", Joint("Pelvis", body)));

        ICharacterView view = new KinectCharacterRepresentation().GetNewView(body);

        Assert.True(view.IsValid());
        Assert.Equal(3, view.GetNumberOfBonesMapped());
    }

    [Fact]
    public void Actor_profiles_compare_by_their_values()
    {
        // The same dictionary instance is handed to both profiles. Equality must still hold when
        // each profile holds its own copy.
        var height = new Dictionary<ActorProfileHelper.Dimension, float> { [ActorProfileHelper.Dimension.TotalHeight] = 1.8f };
        var profile = new ActorProfileData("actor", default, height);
        var same = new ActorProfileData("actor", default, height);  // copied into a dictionary of its own
        var stored = new ActorProfileData("actor", default, null);  // a stored profile without that dimension

        Assert.True(profile.Equals(same));
        Assert.Equal(profile.GetHashCode(), same.GetHashCode());
        Assert.False(profile.Equals(stored));
    }

    [Theory]
    [InlineData(0u, false)] // older than the current layout: refused
    [InlineData(2u, true)]  // newer: read with the current layout
    public void Header_version_older_than_the_current_one_is_refused(uint version, bool reads)
    {
        var serializer = new HeaderLZ4MessagePackDataSerializer();
        byte[] bytes = serializer.Serialize<BaseClip>(new CharacterClip { name = "walk" });
        // Overwrites the first four bytes, where the header version is expected, using
        // BitConverter's byte order.
        BitConverter.GetBytes(version).CopyTo(bytes, 0);

        if (reads)
            Assert.Equal("walk", serializer.Deserialize<BaseClip>(bytes).name);
        else
            Assert.Throws<Exception>(() => serializer.Deserialize<BaseClip>(bytes));
    }

    [Fact]
    public void Bone_reference_to_an_entity_outside_a_world_can_be_moved_and_cleared()
    {
        World world = EntityFactory.CreateVisionSkeletonWorld("actor");
        var humanoid = world.RootEntities[0].GetComponent<HumanoidComponent>();
        Entity hips = humanoid.GetBoneEntity(HumanBodyBone.Hips);

        // The entity is outside any world. Replacing it with the hips, or with null, must still
        // work.
        humanoid.SetBoneEntityReference(HumanBodyBone.Hips, EntityFactory.CreateEntityWithTransform("loose"));
        humanoid.SetBoneEntityReference(HumanBodyBone.Hips, hips);
        Assert.Same(hips, humanoid.GetBoneEntity(HumanBodyBone.Hips));

        humanoid.SetBoneEntityReference(HumanBodyBone.Hips, EntityFactory.CreateEntityWithTransform("loose"));
        humanoid.SetBoneEntityReference(HumanBodyBone.Hips, null);
        Assert.Null(humanoid.GetBoneEntity(HumanBodyBone.Hips));
    }

    /// <summary>
    /// Raises packets straight through onDataReceived. Send and StopListening do nothing.
    /// </summary>
    private sealed class PacketTransport : IDataTransport
    {
        public event EventHandler<DataTransportResult> onDataReceived;
        public bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null) => true;
        public Task<bool> Send(byte[] payload, IPEndPoint endPoint) => Task.FromResult(true);
        public Task<bool> StopListening() => Task.FromResult(true);
        /// <summary>
        /// Frames are counted right after Receive returns, so the receiver has to handle the packet
        /// within this call.
        /// </summary>
        public void Receive(string packet) => onDataReceived?.Invoke(this, new DataTransportResult(Encoding.ASCII.GetBytes(packet), null));
    }

    [Fact]
    public void Golem_ascii_packets_read_dot_decimals_on_a_comma_decimal_machine()
    {
        var transport = new PacketTransport();
        var receiver = new SonyGolemReceiver(transport, Serilog.Core.Logger.None, SonyGolemReceiver.DEFAULT_PORT);
        var frames = new List<SkeletalInputFrame>();
        receiver.onDataProcessed += (_, result) => frames.Add(result.data);
        receiver.StartListening(SonyGolemReceiver.DEFAULT_PORT);
        var joints = Enumerable.Range(0, 27).Select(i => $"{i}|{i - 1}|0|0.5|1.25|0|0|0|0|1");
        // 37 leading zeros, then 27 joints with 7 values each, then 6 trailing zeros: 37 + 189 + 6
        // = 232.
        var values = Enumerable.Repeat("0", 37).Concat(Enumerable.Range(0, 27).SelectMany(_ => new[] { "0.5", "1.25", "0", "0", "0", "0", "1" })).Concat(Enumerable.Repeat("0", 6));   // 232 fields

        CultureInfo culture = CultureInfo.CurrentCulture;
        var commaDecimals = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // With "." as the group separator, "1.25" read by the current culture would not give 1.25.
        commaDecimals.NumberFormat.NumberDecimalSeparator = ",";
        commaDecimals.NumberFormat.NumberGroupSeparator = ".";
        CultureInfo.CurrentCulture = commaDecimals;
        try
        {
            transport.Receive("/Golem/SkeletonData<p>" + string.Join("|", values));
            transport.Receive("/Golem/SkeletonDefinition<p>" + string.Join("<p>", joints));
        }
        finally
        {
            // Restored in finally so that a failed assertion cannot leave the comma culture set
            // for other tests.
            CultureInfo.CurrentCulture = culture;
        }

        // One frame per packet. Joint 26 is the last of the 27.
        Assert.Equal(2, frames.Count);
        foreach (SkeletalInputFrame frame in frames)
        {
            Assert.Equal(0.5f, frame.positionsX[26]);
            Assert.Equal(1.25f, frame.positionsY[26]);
        }
    }

    [Fact]
    public void Live_statistics_count_each_product_apart()
    {
        var statistics = new LiveDataStatisticsManager(Serilog.Core.Logger.None);

        statistics.ReportEmpty(7, TimeLong.zero);
        statistics.ReportEmpty(7, TimeLong.zero);
        // Product 9 must get its own count and leave product 7 at 2.
        statistics.ReportEmpty(9, TimeLong.zero);

        Assert.Equal(2, statistics.productData[7].numberOfEmptyPackets);
        Assert.Equal(1, statistics.productData[9].numberOfEmptyPackets);
    }

    [Fact]
    public void Clip_written_through_the_type_overload_reads_back()
    {
        var serializer = new HeaderLZ4MessagePackDataSerializer();
        byte[] bytes = serializer.Serialize(typeof(BaseClip), new CharacterClip { name = "walk" });

        Assert.Equal("walk", ((BaseClip)serializer.Deserialize(typeof(BaseClip), bytes)).name);
    }

    [Fact]
    public void Texture_moved_into_a_library_that_already_holds_its_file_points_into_the_library()
    {
        // A fresh folder per run, so files from an earlier run cannot already be in the library.
        string dir = Path.Combine(Path.GetTempPath(), "texlib-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var library = new LocalTextureLibrary(dir, Logger.None);
            string download = Path.Combine(dir, "wood.png");
            File.WriteAllBytes(download, new byte[] { 1, 2, 3 });
            // Another library over the same folder stores the file after this one has read the folder.
            using (var other = new LocalTextureLibrary(dir, Logger.None))
                other.AddTextureFileToLibrary(download);

            string stored = library.AddTextureFileToLibrary(download, copyOriginal: true, moveOriginal: true);

            Assert.False(File.Exists(download));
            Assert.True(File.Exists(stored), stored);
            // The returned path must be the one the library gives back for the file's MD5.
            Assert.Equal(stored, library.GetLocalTexturePath(library.GetMd5(stored)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Entity_moved_to_another_world_leaves_the_index_of_the_first()
    {
        var (first, second) = (new World(), new World());
        Entity firstRoot = EntityFactory.CreateEntityWithTransform("first");
        Entity secondRoot = EntityFactory.CreateEntityWithTransform("second");
        first.AddEntityAsRoot(firstRoot);
        second.AddEntityAsRoot(secondRoot);
        Entity child = EntityFactory.CreateEntityWithTransform("child");
        child.SetParent(firstRoot);

        // The child moves to the second world before the component is added, so the component may
        // be indexed only there.
        child.SetParent(secondRoot);
        var added = child.AddComponent<AnimatableComponent>();

        Assert.Null(first.GetComponentByID(added.guid));
        Assert.Same(added, second.GetComponentByID(added.guid));
    }

    [Fact]
    public async Task Failed_recording_start_leaves_no_live_clip_flagged_as_recording()
    {
        var world = new World();
        Entity actor = EntityFactory.CreateNewtonEntityWithHandsAndActorProfile();
        world.AddEntityAsRoot(actor);
        var liveClip = new LiveActorClip(actor.GetComponent<NewtonComponent>());
        world.AddLiveClip(liveClip);
        // A face device that is live but has no layer in the clip, so no action starts recording.
        var face = new FaceCaptureLiveAction("face", "face-1", 0);
        // Makes the device live without a layer for it in the clip, so it is recordable but
        // nothing can start.
        face.OnUpdateFromLatestLiveFrame();
        liveClip.liveFaceCaptureAction.SetAction(face);
        Assert.Same(liveClip, Assert.Single(world.GetRecordableClips()));

        // StartRecording reports failure, and the clip must not be left flagged as recording.
        Assert.False(await world.StartRecording(TimeLong.zero));

        Assert.False(liveClip.isRecording);
    }
}
