/*
 * Round-trips a MotionEngineWorld through WorldViewSerializer to a folder or a zip file and back.
 * The test checks that models, node trees, humanoid maps, clips, targets and segments return with
 * their ids, and that references between them point at the loaded objects. A playback of the
 * loaded clip shows the curve keys survived. Smaller tests cover the shared JSON options from
 * OptionsFactory: polymorphic time transformers, unknown node attribute types, and headers missing
 * required fields.
 */
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.Serialization.Sources;
using Jalvorix.MotionEngine.Serialization.Targets;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.Serialization;

public class WorldViewSerializerTests
{
    /// <summary>
    /// Builds one model (Root with a Hips child at (0,1,0)) and one clip whose base layer keys the
    /// Hips position and quaternion rotation at 0 s and 1 s under the reference key actor; the
    /// ClipTarget path repeats that layer name and key, so target and curves share them.
    /// </summary>
    private static MotionEngineWorld World(out AnimationModel model, out AnimationClip clip)
    {
        var root = new Node("Root");
        var hips = new Node("Hips");
        hips.SetParent(root, false);
        hips.SetLocalPosition(new Vector3(0, 1, 0));
        model = new AnimationModel { Id = Guid.NewGuid(), Root = root };

        var position = new SimpleVector3Curve();
        position.AddKey(TimeStruct.Zero, new Vector3(0, 1, 0));
        position.AddKey(TimeStruct.FromSeconds(1), new Vector3(2, 1, -1));
        var rotation = new SimpleQuaternionCurve();
        rotation.AddKey(TimeStruct.Zero, Quaternion.Identity);
        rotation.AddKey(TimeStruct.FromSeconds(1), Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f));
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
                            [new NodeAnimationPath([new NodeSegment("Hips")]) { PropertySegment = new LocalRotationSegment(false) }] = rotation,
                        },
                    },
                },
            },
        });

        var world = new MotionEngineWorld();
        world.Add(model);
        world.Add(clip);
        world.Add(new ClipTarget(clip, model, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));
        // A segment with a non-default range and loop flag, so the round trip has values other
        // than defaults to restore.
        world.Add(new ClipSegment("seg-1", clip, "track", "loop")
        {
            Range = new TimeRange(TimeStruct.FromSeconds(0.25), TimeStruct.FromSeconds(0.75)),
            ApplyLoopMagic = true,
        });
        // Maps only Hips, so the loaded definition must point at the loaded Hips node, not the one
        // built here.
        world.Add(HumanoidDefinition.BuildFromMap(model, new HumanoidMap(new() { [HumanBone.Hips] = "Hips" }), null));
        return world;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_saved_world_loads_again_with_its_models_clips_and_keys(bool zip)
    {
        var world = World(out var model, out var clip);
        // A fresh name under the temp folder for each run; the zip case writes one file and the
        // folder case a directory, and the finally block removes whichever was written.
        var path = Path.Combine(Path.GetTempPath(), "h9-scene-" + Guid.NewGuid().ToString("N") + (zip ? ".zip" : ""));
        try
        {
            var overview = new SceneOverview { SceneId = Guid.NewGuid(), SceneName = "scene", NoOfClips = 1 };
            // The target is disposed at the end of this block, before a source opens the same
            // path.
            using (ISerializeTargetManager target = zip ? new ZipFileSerializeTargetManager(path) : new FolderSerializeTargetManager(path))
            {
                await WorldViewSerializer.Serialize(overview, world.WorldView, target, CancellationToken.None);
            }

            using ISerializeSourceManager source = zip ? new ZipFileSerializeSourceManager(path) : new FolderSerializeSourceManager(path);
            var (loadedOverview, loaded) = await WorldViewSerializer.Deserialize(source, CancellationToken.None);

            Assert.Equal(overview.SceneId, loadedOverview.SceneId);
            var loadedModel = Assert.Single(loaded.GetItems<AnimationModel>());
            Assert.Equal(model.Id, loadedModel.Id);
            var loadedHips = Assert.Single(loadedModel.Root.Children);
            Assert.Equal("Hips", loadedHips.Name);
            Assert.Equal(new Vector3(0, 1, 0), loadedHips.LocalPosition);
            // The mapping must resolve to the very node in the loaded tree, so node references are
            // rebuilt on load.
            Assert.True(Assert.Single(loaded.GetItems<HumanoidDefinition>()).TryGetNode(HumanBone.Hips, out var mapped) && mapped == loadedHips);

            var loadedClip = Assert.Single(loaded.GetItems<AnimationClip>());
            Assert.Equal((clip.Id, "walk"), (loadedClip.Id, loadedClip.Name));
            // Assert.Same shows that the target and the segment refer to the loaded model and clip
            // instances.
            Assert.Same(loadedModel, Assert.Single(loaded.GetItems<ClipTarget>()).Target);
            var segment = Assert.Single(loaded.GetItems<ClipSegment>());
            Assert.Same(loadedClip, segment.Clip);
            Assert.Equal((TimeStruct.FromSeconds(0.25), TimeStruct.FromSeconds(0.75), true), (segment.Range.Start, segment.Range.End, segment.ApplyLoopMagic));

            // The loaded clip plays the keyed pose onto the loaded model.
            var targets = new AnimatableTargetCollection();
            targets.Collection.Add(AnimatablePathFactory.PathFor().Layer("base").Key("actor"), loadedModel);
            // At 1 s the last keys apply, so the hips take (2,1,-1) and the one-radian turn about
            // Y.
            new AnimationPlayer().PlaybackAtTime(loadedClip, targets, TimeStruct.FromSeconds(1));
            Assert.True(Vector3.Distance(new Vector3(2, 1, -1), loadedHips.LocalPosition) < 1e-4f);
            Assert.True(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f), loadedHips.LocalRotation) > 0.9999f);
        }
        finally
        {
            if (zip) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }

    [Fact]
    public void A_stored_time_offset_reads_back()
    {
        var options = OptionsFactory.Instance;
        // Serialized as an interface array, so the stored JSON must carry the concrete TimeOffset
        // type for it to read back as one.
        var json = System.Text.Json.JsonSerializer.Serialize(new ITimeTransformer[] { new TimeOffset { StartTime = TimeStruct.FromSeconds(2) } }, options);

        var read = System.Text.Json.JsonSerializer.Deserialize<ITimeTransformer[]>(json, options);

        Assert.Equal(TimeStruct.FromSeconds(2), Assert.IsType<TimeOffset>(Assert.Single(read)).StartTime);
    }

    [Fact]
    public void A_node_attribute_of_an_unknown_type_reads_back_as_null()
    {
        // An entry tagged with a type name the options do not know reads back as a null element
        // instead of failing the whole array.
        var json = "[{\"$type\":\"RenamedAttribute\",\"value\":{\"name\":\"mesh\"}}]";

        var read = System.Text.Json.JsonSerializer.Deserialize<Jalvorix.MotionEngine.Abstraction.NodeAttribute.NodeAttribute[]>(json, OptionsFactory.Instance);

        Assert.Null(Assert.Single(read));
    }

    [Theory]
    [InlineData("{\"models\":[],\"clips\":[]}", "formatVersion")]
    [InlineData("{\"formatVersion\":\"0.1.3\",\"clips\":[]}", "models")]
    public async Task A_header_without_its_required_parts_is_refused(string header, string missing)
    {
        // Only the header file is supplied; each case drops one required field and expects the
        // error message to name it.
        using var source = new MemorySerializeSourceManager(new Dictionary<string, string> { ["scene-properties.json"] = header });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => WorldViewSerializer.Deserialize(source, CancellationToken.None));
        Assert.Contains(missing, error.Message);
    }
}
