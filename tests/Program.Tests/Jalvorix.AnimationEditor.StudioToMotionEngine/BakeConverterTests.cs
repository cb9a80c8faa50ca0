/*
 * Builds a tiny Studio world by hand, bakes it with BakeConverter.Convert, and checks the
 * structure of the result. It then checks that playing the baked clip reproduces what the Studio
 * clip's Playback wrote. The stubs implement the StudioModel interfaces with fixed values or
 * counters. The chain is actor, hips, spine, and playback drives hips height and spine rotation
 * from time, so the baked values at 0.5 seconds can be worked out directly.
 */
using System.Linq;
using System.Numerics;
using EntityTypes.Animation;
using Jalvorix.AnimationEditor.StudioToMotionEngine;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.StudioModel;
using Jalvorix.MotionEngine.Time;
using ITime = Jalvorix.MotionEngine.StudioModel.ITime;

namespace Program.Tests.StudioToMotionEngine;

public class BakeConverterTests
{
    // A small Studio world written for the test on the StudioModel interfaces: an actor with hips
    // and spine, and a clip whose playback moves the hips up and turns the spine as time goes on.
    private sealed class Transform : ITransformComponent
    {
        /// <summary>
        /// World values mirror local ones, since the stub applies no parent transforms.
        /// </summary>
        public Vector3 LocalPosition { get; set; }
        public Vector3 WorldPosition => LocalPosition;
        public Quaternion LocalRotation { get; set; } = Quaternion.Identity;
        public Quaternion WorldRotation => LocalRotation;
        public Vector3 LocalScale { get; set; } = Vector3.One;
        public Vector3 LossyScale => LocalScale;
    }

    /// <summary>
    /// Each entity gets a fresh Guid, which the test later matches against the ids in the baked
    /// view.
    /// </summary>
    private sealed class Entity(string name, bool hip = false) : IEntity
    {
        public List<IEntity> Children { get; } = [];
        public Transform Transform { get; } = new();
        public ITransformComponent TransformComponent => Transform;
        public IMesh Mesh => null;
        public string Name => name;
        public Guid Guid { get; } = Guid.NewGuid();
        public bool IsHip() => hip;
    }

    private sealed class Clip(Entity actor, Entity hips, Entity spine) : IActorClip
    {
        public string Name => "take";
        public Guid Guid { get; } = Guid.NewGuid();
        /// <summary>
        /// Counts RunLocomotionPostProcessing calls, and the test expects exactly one during the
        /// bake.
        /// </summary>
        public int PostProcessed;

        public void Playback(ITime time)
        {
            // Time is in seconds: hips rise to y = 1 + t and the spine turns t radians about Y, so
            // at 0.5 s that gives y = 1.5 and 0.5 radians.
            var t = (float)time.Ticks / TimeSpan.TicksPerSecond;
            hips.Transform.LocalPosition = new Vector3(0, 1 + t, 0);
            spine.Transform.LocalRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, t);
        }

        public bool TryGetMainActor(out Guid actorId)
        {
            actorId = actor.Guid;
            return true;
        }

        public TimeStruct GetLayersMinimumTime() => TimeStruct.Zero;
        /// <summary>
        /// The clip's layers span 0 to 1 second.
        /// </summary>
        public TimeStruct GetLayersMaximumTime() => TimeStruct.FromSeconds(1);
        public void RunLocomotionPostProcessing() => PostProcessed++;
    }

    private sealed class Humanoid(IEntity root, Dictionary<HumanBodyBone, IEntity> bones) : IHumanoidComponent
    {
        public IEntity Root => root;
        public Dictionary<HumanBodyBone, IEntity> BodyBones => bones;
        public Pose GetReferencePose() => new(Vector3.Zero, []);
    }

    private sealed class World : IWorld
    {
        public List<IEntity> Entities { get; } = [];
        public List<IActorClip> Clips { get; } = [];
        public List<IHumanoidComponent> HumanoidComponents { get; } = [];
        /// <summary>
        /// Linear search by Guid, returning null when none matches.
        /// </summary>
        public IEntity GetEntity(Guid guid) => Entities.FirstOrDefault(e => e.Guid == guid);
        public void Dispose() { }
    }

    [Fact]
    public void Baking_a_studio_world_gives_a_model_and_a_clip_that_plays_the_studio_pose()
    {
        var actor = new Entity("Actor");
        var hips = new Entity("Hips", hip: true);
        var spine = new Entity("Spine");
        actor.Children.Add(hips);
        hips.Children.Add(spine);
        var studioClip = new Clip(actor, hips, spine);
        var world = new World();
        world.Entities.Add(actor);
        world.Clips.Add(studioClip);
        world.HumanoidComponents.Add(new Humanoid(actor, new()
        {
            [HumanBodyBone.Hips] = hips,
            [HumanBodyBone.Spine] = spine,
            [HumanBodyBone.LeftUpperArmRoll] = spine, // roll bones have no HumanBone: left out
        }));

        var view = BakeConverter.Convert(world, TimeStruct.FromSeconds(0.25));

        // The actor becomes the model root with a single hips child and a single spine grandchild,
        // and the roll-bone entry adds no node.
        var model = Assert.Single(view.GetItems<AnimationModel>());
        var bakedHips = Assert.Single(model.Root.Children);
        var bakedSpine = Assert.Single(bakedHips.Children);
        Assert.Equal(("Actor", "Hips", "Spine"), (model.Root.Name, bakedHips.Name, bakedSpine.Name));
        var clip = Assert.Single(view.GetItems<AnimationClip>());
        Assert.Equal(AnimationClipSource.Bake, clip.ClipSource);
        Assert.Equal(1, studioClip.PostProcessed);
        Assert.Equal(studioClip.Guid, Assert.Single(view.GetItems<ClipId>()).Id);
        Assert.Equal(actor.Guid, Assert.Single(view.GetItems<EntityId>()).Id);
        var humanoid = Assert.Single(view.GetItems<HumanoidDefinition>());
        // Hips and Spine must map to the very baked nodes found above, compared by reference.
        Assert.True(humanoid.TryGetNode(HumanBone.Hips, out var mappedHips) && mappedHips == bakedHips);
        Assert.True(humanoid.TryGetNode(HumanBone.Spine, out var mappedSpine) && mappedSpine == bakedSpine);

        var targets = new AnimatableTargetCollection();
        var clipTarget = Assert.Single(view.GetItems<ClipTarget>());
        // The baked clip plays against a collection holding the single ClipTarget under its path.
        targets.Collection.Add(clipTarget.Path, clipTarget.Target);
        new AnimationPlayer().PlaybackAtTime(clip, targets, TimeStruct.FromSeconds(0.5));

        // Expected values come from the Studio formula at 0.5 s, and the rotation check uses the
        // absolute dot product so either quaternion sign passes.
        Assert.True(Vector3.Distance(new Vector3(0, 1.5f, 0), bakedHips.LocalPosition) < 1e-3f, $"{bakedHips.LocalPosition}");
        Assert.True(MathF.Abs(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f), bakedSpine.LocalRotation)) > 0.9999f, $"{bakedSpine.LocalRotation}");
    }
}
