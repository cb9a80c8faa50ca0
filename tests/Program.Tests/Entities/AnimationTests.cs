/*
 * Exercises the animation layer through xUnit facts and theories. Key curves are built, evaluated,
 * buffered, resampled and copied. Clip layers are keyed from a transform and played back to check
 * blending. Animatable paths are resolved, constraints are snapped, executed and copied, and
 * clocks are driven to check playback and tick timing. Most tests build their own entity with
 * EntityFactory and read results back from its transform. A shared three-key linear curve and a
 * step-driven clock serve as fixtures, and reflection sets private infinity types and reads a
 * private status field.
 */
using System.Numerics;
using System.Reflection;
using Entities;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animator;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper.Clock;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.Animation;

namespace Program.Tests.EntitiesAnimation;

public class AnimationTests
{
    /// <summary>
    /// Turns a seconds value into the TimeLong time that the curve, clip and clock calls below
    /// take.
    /// </summary>
    private static TimeLong S(double seconds) => TimeLong.Seconds(seconds);

    /// <summary>Small (linear) keys (0s, 0), (1s, 2), (2s, 1).</summary>
    private static FloatCurve ThreeKeys()
    {
        // The keys rise then fall, so interpolation on both slopes can be checked; the infinity
        // tests rely on this curve's range of 2 s and its value change of +1 from first key to
        // last.
        var curve = FloatCurve.Small();
        curve.AddKey(S(0), 0f);
        curve.AddKey(S(1), 2f);
        curve.AddKey(S(2), 1f);
        return curve;
    }

    [Fact]
    public void FloatCurve_EvaluatesThroughItsKeys()
    {
        var curve = ThreeKeys();

        Assert.Equal(0f, curve.Evaluate(S(0)), 4);
        // Midway between keys the linear segment gives the average: 0.5 s lies halfway from (0 s,
        // 0) to (1 s, 2), so 1; 1.5 s lies halfway from 2 to 1, so 1.5. The last argument is the
        // number of decimal places compared.
        Assert.Equal(1f, curve.Evaluate(S(0.5)), 4);
        Assert.Equal(2f, curve.Evaluate(S(1)), 4);
        Assert.Equal(1.5f, curve.Evaluate(S(1.5)), 4);
        Assert.Equal(1f, curve.Evaluate(S(2)), 4);
    }

    [Fact]
    public void FloatCurve_EvaluatesAgainAfterItsKeysChange()
    {
        var curve = ThreeKeys();
        Assert.Equal(1f, curve.Evaluate(S(0.5)), 4);

        // Evaluating the same time before and after each change checks that the result follows the
        // new keys at once.
        curve.AddKey(S(0.5), 3f);
        Assert.Equal(3f, curve.Evaluate(S(0.5)), 4);

        // The key just added at 0.5 s sorts between the 0 s and 1 s keys and becomes index 1, so
        // setting index 1 to 5 moves the value at 0.5 s to 5.
        curve.SetKeyValue(1, 5f);
        Assert.Equal(5f, curve.Evaluate(S(0.5)), 4);
    }

    [Fact]
    public void FloatCurve_RestoresTheWholeBufferForMinusOne()
    {
        var curve = ThreeKeys();
        // The buffer is stored before trimming, so restoring from it must bring back whatever
        // TrimEnd(1) removed; a key count of 3 shows that -1 restored the whole buffer.
        curve.StoreBuffer();
        curve.TrimEnd(1);

        curve.RestoreFromBuffer(-1);

        Assert.Equal(3, curve.keyCount);
    }

    [Fact]
    public void FloatCurve_BufferHoldsTheKeysSwappedOut()
    {
        var curve = ThreeKeys();
        curve.StoreBuffer();
        // The stored buffer still holds 2 at index 1 while the live key becomes 7. Swapping
        // exchanges the two, so afterwards the live curve reads 2 and the buffer reads 7.
        curve.SetKeyValue(1, 7f);

        curve.SwapBuffer();

        var key = new KeyInfo();
        curve.GetBufferKeyInfo(ref key, 1);
        Assert.Equal(2f, curve.GetKeyValue(1));
        Assert.Equal(7f, key.value);
    }

    /// <summary>
    /// After the last key, Cycle at 2.5 s wraps back to 0.5 s, which reads 1. Before the first key,
    /// Cycle at -0.5 s wraps forward to 1.5 s, which reads 1.5.
    /// </summary>
    [Theory]
    // Before the first key: the range (2 s, value change +1) repeats backwards.
    [InlineData(true, InfinityType.Cycle, -0.5, 1.5f)]
    [InlineData(true, InfinityType.CycleRelative, -0.5, 0.5f)]   // one range back: 1.5 - 1
    [InlineData(true, InfinityType.CycleRelative, -2.5, -0.5f)]  // two ranges back: 1.5 - 2
    [InlineData(true, InfinityType.Oscillate, -1.5, 1.5f)]       // mirrored about the first key
    [InlineData(false, InfinityType.Cycle, 2.5, 1f)]
    [InlineData(false, InfinityType.CycleRelative, 2.5, 2f)]     // one range on: 1 + 1
    [InlineData(false, InfinityType.Constant, 2.5, 1f)]          // held at the last key
    public void FloatCurve_RepeatsOutsideItsKeys(bool pre, InfinityType type, double seconds, float expected)
    {
        var curve = ThreeKeys();
        // The infinity types are set through reflection by property name. If either name stops
        // matching, GetProperty returns null and the ! lets this line throw a
        // NullReferenceException at run time.
        typeof(FloatCurve).GetProperty(pre ? "_preInfinityType" : "_postInfinityType")!.SetValue(curve, type);

        Assert.Equal(expected, curve.Evaluate(S(seconds)), 4);
    }

    [Theory]
    [InlineData(true, InfinityType.Cycle)]
    [InlineData(false, InfinityType.Linear)]   // runs on along a flat tangent
    public void FloatCurve_OfOneKeyHoldsItOutsideItsTime(bool pre, InfinityType type)
    {
        // With a single key the range has no length, so neither Cycle before it nor Linear after
        // it has anything to repeat. The one value 2 must come back at 0 s and at 2 s.
        var curve = FloatCurve.Small();
        curve.AddKey(S(1), 2f);
        typeof(FloatCurve).GetProperty(pre ? "_preInfinityType" : "_postInfinityType")!.SetValue(curve, type);

        Assert.Equal(2f, curve.Evaluate(S(pre ? 0 : 2)), 4);
    }

    [Fact]
    public void ReSampledCopy_ReachesTheLastKey()
    {
        // The resampled copy must keep the source's 2 s end time and finish on the last key's
        // value 1.
        var copy = (FloatCurve)FCurveFactory.CreateReSampledCopy(ThreeKeys(), CurveKeyType.SAMPLED, 10f);

        Assert.Equal(S(2), copy.endTime);
        Assert.Equal(1f, copy.GetKeyValue(copy.keyCount - 1), 4);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]   // a keyed curve's rate comes from its key spacing (10 per second here)
    public void QuaternionCurve_CopyKeepsTheKeys(bool sampled)
    {
        var turn = Quaternion.CreateFromYawPitchRoll(1f, 0f, 0f);
        // Both kinds of curve get the same two keys 0.1 s apart. The copy must keep both keys,
        // with the turned rotation at index 1, whichever way the source stores them.
        var curve = sampled ? QuaternionCurve.Sampled(0, S(0), 10, true) : QuaternionCurve.Small();
        curve.AddKey(S(0), Quaternion.Identity);
        curve.AddKey(S(0.1), turn);

        var copy = (QuaternionCurve)curve.Copy();

        Assert.Equal(2, copy.keyCount);
        Assert.Equal(turn, copy.GetKeyValue(1));
    }

    [Fact]
    public void RemoveDublicateKeys_KeepsTheLastSegmentWhenTheCurveEndsOnTwice()
    {
        // Keys from 0 s to 3 s read 1, 0, 1, 1, so the curve ends with the value 1 keyed twice in
        // a row.
        var curve = FloatCurve.Small();
        curve.AddKey(S(0), 1f);
        curve.AddKey(S(1), 0f);
        curve.AddKey(S(2), 1f);
        curve.AddKey(S(3), 1f);

        Entities.Helper.BooleanCurveSegmentManager.RemoveDublicateKeys(curve);

        // The repeated on key gives way to an off key at its time; the segment from 2 s stays.
        Assert.Equal(new[] { 1f, 0f, 1f, 0f }, Enumerable.Range(0, curve.keyCount).Select(i => curve.GetKeyValue(i)));
        Assert.Equal(S(2), curve.GetKeyTime(2));
        Assert.Equal(S(3), curve.GetKeyTime(3));
    }

    [Fact]
    public void ConstKeyReducer_HoldsARepeatedFirstValueUntilTheChange()
    {
        var position = Vector3Curve.Small();
        var rotation = QuaternionCurve.Small();
        var turn = Quaternion.CreateFromYawPitchRoll(1f, 0f, 0f);
        // Three equal keys at 0 s, 1 s and 2 s, then a changed value at 3 s, go through
        // AddKeyWithTest for both a position curve and a rotation curve.
        foreach (double seconds in new[] { 0, 1, 2 })
        {
            Entities.Helper.ConstKeyReducer.AddKeyWithTest(position, Vector3.Zero, S(seconds));
            Entities.Helper.ConstKeyReducer.AddKeyWithTest(rotation, Quaternion.Identity, S(seconds));
        }
        Entities.Helper.ConstKeyReducer.AddKeyWithTest(position, Vector3.UnitX, S(3));
        Entities.Helper.ConstKeyReducer.AddKeyWithTest(rotation, turn, S(3));

        // The value recorded at 0 s to 2 s is still there at 1.5 s, not half way to the change.
        Assert.Equal(Vector3.Zero, position.Evaluate(S(1.5)));
        // Rotations are compared by the absolute dot product, because q and -q describe the same
        // rotation. A value above 0.9999 means the rotations are nearly equal.
        Assert.True(MathF.Abs(Quaternion.Dot(Quaternion.Identity, rotation.Evaluate(S(1.5)))) > 0.9999f);
    }

    [Fact]
    public void CurveCollection_RangeTakesInAnAddedCurve()
    {
        // The collection's range end must grow from 2 s after the first curve to 5 s once a curve
        // ending at 5 s is added.
        var curves = new AnimXCurveCollection();
        curves.AddCurve("first", ThreeKeys());
        Assert.Equal(S(2), curves.range.end);

        var later = FloatCurve.Small();
        later.AddKey(S(1), 0f);
        later.AddKey(S(5), 0f);
        curves.AddCurve("later", later);

        Assert.Equal(S(5), curves.range.end);
    }

    /// <summary>
    /// Lower keys are (1, 0, 0) and upper keys are (0, 2, 0). Replace at weight 0.25 still gives
    /// the upper (0, 2). Blend gives x = 1 + 0.25 × (0 − 1) = 0.75 and y = 0.25 × 2 = 0.5. Additive
    /// gives x = 1 + 0.5 × 0 = 1 and y = 0.5 × 2 = 1.
    /// </summary>
    [Theory]
    [InlineData(BlendMode.Replace, 0.25f, 0f, 2f)]
    [InlineData(BlendMode.Blend, 0.25f, 0.75f, 0.5f)]     // lerp from the lower layer by the weight
    [InlineData(BlendMode.Additive, 0.5f, 1f, 1f)]        // lower layer plus weight x upper layer
    public void Clip_BlendsUpperLayerOntoLowerLayer(BlendMode mode, float weight, float x, float y)
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var animatable = actor.GetComponent<AnimatableComponent>();
        var clip = new MotionClip();

        // A Vector3 target is keyed per axis from the transform's current value.
        TimeActionInstanceLayer KeyedLayer(string name, Vector3 value)
        {
            var layer = clip.AddTimeActionLayerWithTarget(name, animatable);
            actor.transform.SetLocalPosition(value);
            layer.timeAction.KeyProperty(actor.transform, "*MainTarget*", nameof(TransformComponent.localPosition));
            return layer;
        }
        // Layers stack in the order they are added, so "lower" sits under "upper".
        KeyedLayer("lower", new Vector3(1, 0, 0));
        var upper = KeyedLayer("upper", new Vector3(0, 2, 0));
        upper.blendMode = mode;
        ((FloatCurve)upper.blend).AddKey(S(0), weight);
        // Moving the transform to (5, 5, 5) after keying means any expected result must come from
        // playback and not from the last keyed value.
        actor.transform.SetLocalPosition(new Vector3(5, 5, 5));

        clip.PlaybackAnimationPass(S(0));

        Vector3 position = actor.transform.localPosition;
        Assert.Equal(x, position.X, 4);
        Assert.Equal(y, position.Y, 4);
        Assert.Equal(0f, position.Z, 4);
    }

    [Fact]
    public void Clip_layer_details_follow_a_layer_inserted_in_front()
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var clip = new MotionClip();
        var back = clip.AddTimeActionLayerWithTarget("back", actor.GetComponent<AnimatableComponent>());
        // The details for "layers" are taken before the insert. Inserting at index 0 must update
        // that same list, so its details then report front before back.
        var layers = ExposedPropertyFactory.GetProperties(clip, null).FindDetail<ExposedEventListContainer>("layers");

        var front = clip.InsertLayer(0, new TimeActionInstanceLayer("front"));

        Assert.Equal(new object[] { front, back }, layers.nestedDetails.Select(detail => detail.GetValue()));
    }

    /// <summary>
    /// A minimal component with one exposed TimeFrameRate property, used to check how that
    /// property's detail converts values.
    /// </summary>
    private sealed class FrameRateComponent : EntityComponent
    {
        public override string FriendlyName => "Frame Rate";
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("FPS")] public TimeFrameRate fps { get; set; } = new TimeFrameRate();
    }

    [Fact]
    public void Frame_rate_detail_takes_back_the_float_it_shows()
    {
        var component = new FrameRateComponent();
        var fps = ExposedPropertyFactory.GetProperties(component, null).FindDetail<ExposedBasicType>("fps");

        // The detail shows the frame rate as a float, so setting 30f and reading back 30f checks
        // the conversion both ways.
        fps.SetValue(30f);

        Assert.Equal(30f, fps.GetValue());
    }

    /// <summary>A clock that ticks only when told to.</summary>
    private sealed class StepClock : ClockBase
    {
        public override void Start() { }
        public override void Pause() { }
        public override void Stop() { }
        public override void Dispose() { }
        /// <summary>
        /// Passes 0f and the given seconds to RaiseOnTick, so ticks happen only when a test calls
        /// Tick.
        /// </summary>
        public void Tick(float seconds) => RaiseOnTick(0f, seconds);
    }

    [Fact]
    public void Playback_without_loop_stops_at_the_end_of_the_play_range()
    {
        var clock = new StepClock();
        var controller = new WorldAnimatorController();
        controller.SetClock(clock);
        controller.SetLoop(false);
        controller.Play();

        // The controller is driven only by the step clock, so this single 20 s tick carries it
        // past the end of its range in one step.
        clock.Tick(20f);   // past the 15 s range of a controller without a world

        Assert.False(controller.isPlaying);
    }

    [Fact]
    public void Clip_ResetsItsFirstLayerBeforeAddingOntoIt()
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var clip = new MotionClip();
        var layer = clip.AddTimeActionLayerWithTarget("only", actor.GetComponent<AnimatableComponent>());
        actor.transform.SetLocalPosition(new Vector3(1, 2, 3));
        layer.timeAction.KeyProperty(actor.transform, "*MainTarget*", nameof(TransformComponent.localPosition));
        // The single additive layer is keyed at (1, 2, 3) and has weight 1. If it were added onto
        // the moved value (5, 5, 5), the result would be (6, 7, 8).
        layer.blendMode = BlendMode.Additive;
        ((FloatCurve)layer.blend).AddKey(S(0), 1f);
        actor.transform.SetLocalPosition(new Vector3(5, 5, 5));

        clip.PlaybackAnimationPass(S(0));

        // The keyed position is reset before the layer adds its keys, not added onto (5, 5, 5).
        Assert.Equal(new Vector3(1, 2, 3), actor.transform.localPosition);
    }

    [Fact]
    public void Component_paths_keep_the_targets_pre_extrapolate_as_default()
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var analyzer = actor.AddComponent<Entities.Components.Locomotion.BipedGaitFootAnalyzerComponent>();

        // Single requires exactly one path tagged "isLocked", and that path must keep its
        // pre-extrapolate-as-default flag.
        var paths = actor.GetComponent<AnimatableComponent>().GetPathsForAnimationTargets(analyzer);

        Assert.True(paths.Single(path => path.attribute.curveTag == "isLocked").IsPreExtrapolateAsDefault());
    }

    [Fact]
    public void Path_to_a_child_added_after_a_miss_resolves()
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var animatable = actor.GetComponent<AnimatableComponent>();
        // The first lookup runs while there is no child and returns null. After "arm" is parented
        // to the actor, the same path must resolve, so the earlier miss must not stay as the
        // answer.
        Assert.Null(animatable.ResolvePath("@.arm.!.TransformComponent.localPosition"));

        EntityFactory.CreateEntityWithTransform("arm").SetParent(actor);

        Assert.NotNull(animatable.ResolvePath("@.arm.!.TransformComponent.localPosition"));
    }

    [Theory]
    [InlineData("!.TransformComponent.&.gone")]
    [InlineData("!.MediaPipeComponent.=.gone.+.0.&.value")]
    [InlineData("!.MediaPipeComponent.=.faceLandmarks.+.0.&.gone")]
    public void Path_with_a_curve_tag_the_component_lacks_resolves_to_null(string path)
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        // The landmarks array gets one element, so index 0 exists. Each path names "gone" at some
        // level, and the lookup must return null rather than throw.
        actor.AddComponent<MediaPipeComponent>().faceLandmarks = new[] { new MsgVector3() };

        Assert.Null(actor.GetComponent<AnimatableComponent>().ResolvePath(path));
    }

    [Fact]
    public void MultiComponentConstraint_CopyKeepsTheReferencesOfBoth()
    {
        var constraint = new KinematicConstraint();
        // Calling the two-argument SetComponentReference twice adds a second reference. Both the
        // original and the copy must hold "a" then "b", in that order.
        constraint.SetComponentReference("!.TransformComponent", "a");
        constraint.SetComponentReference("!.TransformComponent", "b");

        var copy = (KinematicConstraint)constraint.Copy();

        Assert.Equal(new[] { "a", "b" }, constraint.constrainedComponents.Select(c => c.animatableKey));
        Assert.Equal(new[] { "a", "b" }, copy.constrainedComponents.Select(c => c.animatableKey));
    }

    [Fact]
    public void CollisionConstraint_GivesAnEndBoneACollider()
    {
        Entity bone = EntityFactory.CreateAnimatableEntityWithTransform("end");
        var constraint = new CollisionConstraint();
        constraint.SetComponentReference("!.TransformComponent", "end");

        // The collision constraint runs on a bone with no children, and that run must add a
        // CapsuleColliderComponent to it.
        constraint.Execute(new BaseAnimatableReference[] { new AnimatableReferenceKey("end", bone.GetComponent<AnimatableComponent>()) });

        Assert.NotNull(bone.GetComponent<Entities.Components.Physics.CapsuleColliderComponent>());
    }

    [Fact]
    public void ConformActorProfile_SetsTheSourceAtIndexOne()
    {
        var constraint = new ConformActorProfileConstraint();

        // Index 1 selects the source slot, so the call reports success and sourceComponent takes
        // the key.
        Assert.True(constraint.SetComponentReference(1, "!.HumanoidComponent", "source"));
        Assert.Equal("source", constraint.sourceComponent.animatableKey);
    }

    [Fact]
    public void ConformActorProfile_CopyHasASourceOfItsOwn()
    {
        var constraint = new ConformActorProfileConstraint();
        constraint.sourceComponent.componentPath = "!.HumanoidComponent";

        var copy = (ConformActorProfileConstraint)constraint.Copy();
        // Changing the copy's source path must leave the original's path as it was, so the copy
        // needs a source reference object of its own.
        copy.sourceComponent.componentPath = "other";

        Assert.Equal("!.HumanoidComponent", constraint.sourceComponent.componentPath);
    }

    [Theory]
    [InlineData(typeof(RotationalConstraintContainer))]
    [InlineData(typeof(SpatialConstraintContainer))]
    [InlineData(typeof(TimeConstraintContainer))]
    public void ConstraintContainer_CopyKeepsTheCurves(Type type)
    {
        // Each container type is built through its parameterless constructor. Its copy must still
        // evaluate the "enforcement" curve to 2 at 1 s, the second key of ThreeKeys.
        var container = (ConstraintContainer)Activator.CreateInstance(type);
        container.constraint = new KinematicConstraint();
        ((AnimXCurveCollection)container.baseXCurves).AddCurve("enforcement", ThreeKeys());

        var copy = container.Copy();

        Assert.Equal(2f, ((FloatCurve)((AnimXCurveCollection)copy.baseXCurves).GetCurve("enforcement")).Evaluate(S(1)));
    }

    [Theory]
    [InlineData(nameof(PositionConstraint))]
    [InlineData(nameof(RotationConstraint))]
    [InlineData(nameof(Rotation2Constraint))]
    [InlineData(nameof(ParentConstraint))]
    public void Constraint_HoldsTheTargetWhereSnapLeftIt(string type)
    {
        AnimatableReferenceKey Actor(string key, Vector3 position, Quaternion rotation, float scale)
        {
            Entity entity = EntityFactory.CreateAnimatableEntityWithTransform(key);
            entity.transform.SetLocalPosition(position);
            entity.transform.SetLocalRotation(rotation);
            entity.transform.SetLocalScale(new Vector3(scale));
            return new AnimatableReferenceKey(key, entity.GetComponent<AnimatableComponent>());
        }
        BaseAnimatableReference[] animatables =
        {
            Actor("target", new Vector3(1, 2, 3), Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.5f), 1.5f),
            Actor("source", new Vector3(-1, 0, 2), Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f), 2f),
            Actor("source2", Vector3.Zero, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -0.7f), 1f),
        };
        TransformComponent target = animatables[0].target.component.entity.transform;
        BaseConstraint constraint = type switch
        {
            nameof(PositionConstraint) => new PositionConstraint { keepRelative = true },
            nameof(RotationConstraint) => new RotationConstraint(),
            nameof(Rotation2Constraint) => new Rotation2Constraint(),
            _ => new ParentConstraint(),
        };
        constraint.enforcement = 1f;
        constraint.SetComponentReference(0, "!.TransformComponent", "target");
        constraint.SetComponentReference(1, "!.TransformComponent", "source");
        // Rotation2Constraint also takes a second source, set at index 3.
        if (constraint is Rotation2Constraint)
            constraint.SetComponentReference(3, "!.TransformComponent", "source2");
        // World values are read before Snap. Snap records the actors as they stand, so Execute at
        // full enforcement must leave the target's world position, rotation and scale where they
        // were.
        Vector3 position = target.position;
        Quaternion rotation = target.rotation;
        Vector3 scale = target.lossyScale;

        constraint.Snap(animatables);
        constraint.Execute(animatables);

        Assert.True(Vector3.Distance(position, target.position) < 1e-4f, $"position {target.position}");
        Assert.True(MathF.Abs(Quaternion.Dot(rotation, target.rotation)) > 0.9999f, $"rotation {target.rotation}");
        Assert.True(Vector3.Distance(scale, target.lossyScale) < 1e-4f, $"scale {target.lossyScale}");
    }

    [Fact]
    public void SkeletalLiveInput_StatusShowsASourceWithoutABoneMap()
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        actor.AddComponent<HumanoidComponent>();
        actor.AddComponent<SkeletalLiveInputComponent>();
        // The humanoid has no bones mapped, so executing with a skeletal source set must leave the
        // private _status field at BONE_MAP_IS_EMPTY. The field is read by reflection, so renaming
        // it breaks the test at run time.
        BaseAnimatableReference[] animatables = { new AnimatableReferenceKey("actor", actor.GetComponent<AnimatableComponent>()) };
        var constraint = new SkeletalLiveInputConstraint();
        constraint.SetComponentReference("!.HumanoidComponent", "actor");
        constraint.skeletalSource.SetPath("actor", "!.SkeletalLiveInputComponent");

        constraint.Execute(animatables);

        Assert.Equal(SkeletalLiveInputConstraint.Status.BONE_MAP_IS_EMPTY,
                     typeof(SkeletalLiveInputConstraint).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(constraint));
    }

    /// <summary>A translation-only smoothing constraint on one actor at <paramref name="position"/>.</summary>
    private static (SmoothLiveConstraint, BaseAnimatableReference[], TransformComponent) SmoothedActor(Vector3 position)
    {
        Entity actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        actor.transform.SetLocalPosition(position);
        var constraint = new SmoothLiveConstraint { doFilterTranslation = true, doFilterRotation = false };
        constraint.SetComponentReference("!.TransformComponent", "actor");
        // The reference key "actor" is the same key given to SetComponentReference.
        return (constraint, new BaseAnimatableReference[] { new AnimatableReferenceKey("actor", actor.GetComponent<AnimatableComponent>()) }, actor.transform);
    }

    [Fact]
    public void SmoothLive_TranslationKeepsAStillActorInPlace()
    {
        var (constraint, animatables, transform) = SmoothedActor(new Vector3(1, 2, 3));

        constraint.Execute(animatables);
        // The second run works on the state left by the first. Even so, the position must stay
        // within 1e-4 of (1, 2, 3).
        constraint.Execute(animatables);

        Assert.True(Vector3.Distance(new Vector3(1, 2, 3), transform.localPosition) < 1e-4f, $"position {transform.localPosition}");
    }

    [Fact]
    public void SmoothLive_TranslationBetaActsTheSameOnRunningAndNewFilters()
    {
        // The same step from the origin to (1, 0, 0) is filtered twice, with translationBeta set
        // once before the first run and once after it. The X results must match, so a beta change
        // has to reach a filter that already exists.
        Vector3 Smoothed(bool betaBeforeFirstRun)
        {
            var (constraint, animatables, transform) = SmoothedActor(Vector3.Zero);
            if (betaBeforeFirstRun) constraint.translationBeta = 1f;
            constraint.Execute(animatables);
            if (!betaBeforeFirstRun) constraint.translationBeta = 1f;
            transform.SetLocalPosition(Vector3.UnitX);
            constraint.Execute(animatables);
            return transform.localPosition;
        }

        Assert.Equal(Smoothed(true).X, Smoothed(false).X, 4);
    }

    [Fact]
    public void FootKinematic_PutsFootOnTargetAndKeepsBoneLengths()
    {
        Entity root = EntityFactory.CreateEntityWithTransform("root");
        var humanoid = root.AddComponent<HumanoidComponent>();
        Entity Bone(string name, Entity parent, Vector3 localPosition)
        {
            Entity bone = EntityFactory.CreateEntityWithTransform(name);
            bone.SetParent(parent);
            bone.transform.SetLocalPosition(localPosition);
            return bone;
        }
        // The thigh runs from (0, 1, 0) to (0, 0.5, 0.1), and the shin runs from there to the
        // origin. Each bone is sqrt(0.25 + 0.01) ≈ 0.51 long.
        Entity upperLeg = Bone("upperLeg", root, new Vector3(0, 1, 0));
        Entity lowerLeg = Bone("lowerLeg", upperLeg, new Vector3(0, -0.5f, 0.1f));   // knee bent forward
        Entity foot = Bone("foot", lowerLeg, new Vector3(0, -0.5f, -0.1f));
        humanoid.SetBoneEntityReference(HumanBodyBone.LeftFoot, foot);
        float thigh = Vector3.Distance(upperLeg.transform.position, lowerLeg.transform.position);
        float shin = Vector3.Distance(lowerLeg.transform.position, foot.transform.position);
        Quaternion footRotation = foot.transform.rotation;
        var target = new Vector3(0.2f, 0.2f, 0.1f);

        // The target is sqrt(0.04 + 0.64 + 0.01) ≈ 0.83 from the hip, within the 1.02 reach of the
        // two bones, so the foot can be placed on it.
        FootKinematicConstraint.Kinematic(humanoid, HumanBodyBone.LeftFoot, HumanBodyBone.LeftUpperLeg, target, Vector3.Zero, 1f);

        Assert.True(Vector3.Distance(target, foot.transform.position) < 1e-3f, $"foot at {foot.transform.position}");
        // The hip must stay put, each bone must keep its length and the foot's world rotation must
        // not change.
        Assert.Equal(new Vector3(0, 1, 0), upperLeg.transform.position);
        Assert.Equal(thigh, Vector3.Distance(upperLeg.transform.position, lowerLeg.transform.position), 4);
        Assert.Equal(shin, Vector3.Distance(lowerLeg.transform.position, foot.transform.position), 4);
        Assert.True(Quaternion.Dot(footRotation, foot.transform.rotation) > 0.9999f);
    }

    [Theory]
    [InlineData(typeof(ThreadClock))]
    [InlineData(typeof(AsyncClock))]
    public void Clock_paused_and_started_again_within_a_tick_keeps_its_tick_rate(Type type)
    {
        var clock = (ClockBase)Activator.CreateInstance(type);
        var ticks = new List<long>();
        // Ticks may arrive off the test thread, so every access to the list is locked.
        clock.onClockTick += _ => { lock (ticks) ticks.Add(System.Diagnostics.Stopwatch.GetTimestamp()); };
        clock.Initialize(10);   // a tick every 100 ms
        clock.Start();
        // Waits up to 2 s for a first tick, so the pause comes only after the clock is running.
        Assert.True(SpinWait.SpinUntil(() => { lock (ticks) return ticks.Count > 0; }, 2000));

        clock.Pause();
        // Ticks from before the pause are cleared, so only gaps after the restart are measured.
        lock (ticks) ticks.Clear();
        clock.Start();
        // 650 ms at 100 ms a tick leaves room for several ticks, and at least two are needed to
        // measure one gap.
        Thread.Sleep(650);
        clock.Stop();

        lock (ticks)
        {
            Assert.True(ticks.Count > 1);
            // Each gap must exceed Stopwatch.Frequency / 20, which is 50 ms, half the tick period.
            // This would catch extra ticks fired in a burst after the restart.
            for (int i = 1; i < ticks.Count; i++)
                Assert.True(ticks[i] - ticks[i - 1] > System.Diagnostics.Stopwatch.Frequency / 20, $"tick {i} came {(ticks[i] - ticks[i - 1]) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:F1} ms after the one before");
        }
    }

    [Fact]
    public void Async_clock_paused_and_started_again_goes_on_from_where_it_was()
    {
        var clock = new AsyncClock();
        var times = new List<float>();
        clock.onClockTick += info => { lock (times) times.Add(info.currentTime); };
        // The clock runs at 100 ticks per second for 300 ms, then pauses for 300 ms before it
        // starts again.
        clock.Initialize(100);
        clock.Start();
        Thread.Sleep(300);
        clock.Pause();
        Thread.Sleep(300);
        float paused, resumed;
        lock (times) paused = times[^1];

        clock.Start();   // its first tick comes before Start returns
        lock (times) resumed = times[^1];
        clock.Stop();

        // The first time after the restart must lie within 0.1 s of the last time before the
        // pause. A clock that counted the paused 300 ms would fall outside that range.
        Assert.InRange(resumed, paused, paused + 0.1f);
    }
}
