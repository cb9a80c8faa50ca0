/*
 * Plays clips onto a one-bone model through AnimationPlayer and checks the resulting Hips pose.
 * Each case builds a world holding a Root and Hips model, adds a clip whose layers carry curves
 * under the reference key 'actor', and calls AddAndPlay. That helper registers one clip target per
 * layer, gathers this clip's targets by path and plays the clip at the given time. Cases cover
 * keyed poses, each blend mode at half weight, a pre-transform constraint scaled by layer weight,
 * and a looping clip built from a layer.
 */
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Lacs.BlendMethod;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Nodes.Constraints;
using Jalvorix.MotionEngine.OneKeyCurves;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Program.Tests.Engine;

public class AnimationPlayerTests
{
    /// <summary>
    /// Shared by the curve collections and the clip target paths, so the targets found by path line
    /// up with the layers' curves.
    /// </summary>
    private const string Actor = "actor";

    private static NodeAnimationPath HipsPath(INodeAttributePropertySegment property) =>
        new([new NodeSegment("Hips")]) { PropertySegment = property };

    private static (MotionEngineWorld World, Node Hips) WorldWithModel()
    {
        var root = new Node("Root");
        var hips = new Node("Hips");
        hips.SetParent(root, false);
        var world = new MotionEngineWorld();
        // Only Root is registered; Hips hangs under it and is returned so assertions can read its
        // local pose.
        world.Add(new AnimationModel { Root = root });
        return (world, hips);
    }

    private static AnimationLayer Layer(string name, BlendMode mode, params (IAnimationPath Path, ICurve Curve)[] curves) =>
        new(name)
        {
            BlendMode = mode,
            Action = new AnimationAction
            {
                CurveCollection = new()
                {
                    [new AnimatableReferenceKey(Actor)] = new CurveCollection { Curves = curves.ToDictionary(c => c.Path, c => c.Curve) },
                },
            },
        };

    /// <summary>
    /// Adds the clip with one clip target per layer, then plays it onto the world's model at the
    /// time, resolving the targets from the world's view as the server does.
    /// </summary>
    private static void AddAndPlay(MotionEngineWorld world, AnimationClip clip, double seconds)
    {
        // Targets are added only on the first call for a clip, so playing it again at another time
        // reuses them instead of adding duplicate ClipTargets.
        if (!world.WorldView.GetItems<AnimationClip>().Contains(clip))
        {
            world.Add(clip);
            // Single requires the world to hold exactly one model.
            var model = world.WorldView.GetItems<AnimationModel>().Single();
            foreach (var layer in clip.Layers)
            {
                world.Add(new ClipTarget(clip, model, AnimatablePathFactory.PathFor().Layer(layer.Name).Key(Actor)));
            }
        }

        var targets = new AnimatableTargetCollection();
        // Only this clip's targets go into the collection, keyed by their paths.
        foreach (var clipTarget in world.WorldView.GetItems<ClipTarget>().Where(t => t.Clip == clip))
        {
            targets.Collection.Add(clipTarget.Path, clipTarget.Target);
        }

        new AnimationPlayer().PlaybackAtTime(clip, targets, TimeStruct.FromSeconds(seconds));
    }

    /// <summary>
    /// Compares within 1e-4 and puts both vectors in the failure message.
    /// </summary>
    private static void AssertClose(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

    [Fact]
    public void A_keyed_clip_poses_the_model_at_its_key_times()
    {
        var (world, hips) = WorldWithModel();
        var position = new SimpleVector3Curve();
        position.AddKey(TimeStruct.Zero, new Vector3(0, 1, 0));
        position.AddKey(TimeStruct.FromSeconds(1), new Vector3(2, 1, -1));
        var rotation = new SimpleQuaternionCurve();
        var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f);
        rotation.AddKey(TimeStruct.Zero, Quaternion.Identity);
        rotation.AddKey(TimeStruct.FromSeconds(1), turned);
        var clip = new AnimationClip("walk");
        clip.Layers.Add(Layer("base", BlendMode.Replace,
            (HipsPath(new LocalPositionSegment()), position), (HipsPath(new LocalRotationSegment(false)), rotation)));

        // At 1 s the pose is the second key's; playing again at 0 must overwrite it with the first
        // key's.
        AddAndPlay(world, clip, 1);
        AssertClose(new Vector3(2, 1, -1), hips.LocalPosition);
        Assert.True(Quaternion.Dot(turned, hips.LocalRotation) > 0.9999f);

        AddAndPlay(world, clip, 0);
        AssertClose(new Vector3(0, 1, 0), hips.LocalPosition);
        Assert.True(Quaternion.Dot(Quaternion.Identity, hips.LocalRotation) > 0.9999f);
    }

    [Theory]
    [InlineData(BlendMode.Replace, 4f, 2f)]          // replaces, whatever the weight
    [InlineData(BlendMode.Override, 4f, 2f)]
    [InlineData(BlendMode.Additive, 3f, 1f)]         // lerps from the layers below by the weight
    [InlineData(BlendMode.AdditiveNoScale, 4f, 1f)]  // adds the weighted value
    public void A_half_weighted_layer_blends_by_its_mode(BlendMode mode, float x, float y)
    {
        var (world, hips) = WorldWithModel();
        var clip = new AnimationClip("blend");
        clip.Layers.Add(Layer("base", BlendMode.Replace, (HipsPath(new LocalPositionSegment()), new OneKeyCurve<Vector3>(new Vector3(2, 0, 0)))));
        var top = Layer("top", mode, (HipsPath(new LocalPositionSegment()), new OneKeyCurve<Vector3>(new Vector3(4, 2, 0))));
        top.Blend = new OneKeyCurve<float>(0.5f);
        clip.Layers.Add(top);

        // Base holds (2, 0, 0), top (4, 2, 0) at weight 0.5. Replace and Override take top's value
        // outright; Additive moves halfway from base, 2 + 0.5·(4 - 2) = 3 and 0.5·2 = 1;
        // AdditiveNoScale adds half of top to base, 2 + 0.5·4 = 4 and 0.5·2 = 1.
        AddAndPlay(world, clip, 0);

        AssertClose(new Vector3(x, y, 0), hips.LocalPosition);
    }

    [Theory]
    [InlineData(1f)]
    [InlineData(0.5f)]
    public void A_pre_transform_constraint_offsets_its_node_by_the_layer_weight(float weight)
    {
        var (world, hips) = WorldWithModel();
        var keyedPosition = new Vector3(1, 0.5f, 2);
        var keyedRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.3f);
        var rotate = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);
        var translate = new Vector3(-3, 0, 1);
        var clip = new AnimationClip("offset");
        clip.Layers.Add(Layer("base", BlendMode.Replace,
            (HipsPath(new LocalPositionSegment()), new OneKeyCurve<Vector3>(keyedPosition)),
            (HipsPath(new LocalRotationSegment(false)), new OneKeyCurve<Quaternion>(keyedRotation))));
        // This layer has no curves, only a constraint on Hips, and sits above the keyed base
        // layer.
        clip.Layers.Add(new AnimationLayer("moveToOrigin")
        {
            BlendMode = BlendMode.AdditiveNoScale,
            Blend = new OneKeyCurve<float>(weight),
            Action = new AnimationAction
            {
                Constraints = new List<IAnimationConstraint>
                {
                    new PreTransformConstraint
                    {
                        // Points the constraint at Hips under the same reference key as the base
                        // layer's curves.
                        NodeReference = new NodeReference(new AnimatableReferenceKey(Actor), HipsPath(new LocalPositionSegment())),
                        TranslateOffset = new OneKeyCurve<Vector3>(translate),
                        RotateOffset = new OneKeyCurve<Quaternion>(rotate),
                    },
                },
            },
        });

        AddAndPlay(world, clip, 0);

        var weightedRotate = Quaternion.Slerp(Quaternion.Identity, rotate, weight);
        // The keyed position is turned by the weighted rotation, then the weighted translation is
        // added: at weight 1, (1, 0.5, 2) turned 90° about Y is (2, 0.5, -1), plus (-3, 0, 1)
        // gives (-1, 0.5, 0).
        AssertClose(Vector3.Transform(keyedPosition, weightedRotate) + translate * weight, hips.LocalPosition);
        // The absolute value accepts q and -q, which describe the same rotation.
        Assert.True(Math.Abs(Quaternion.Dot(weightedRotate * keyedRotation, hips.LocalRotation)) > 0.9999f);
    }

    [Fact]
    public void A_looping_clip_from_origin_and_axis_locked_starts_at_the_origin_and_travels_along_an_axis()
    {
        var (world, hips) = WorldWithModel();
        var position = new SimpleVector3Curve();
        position.AddKey(TimeStruct.Zero, new Vector3(1, 0.9f, 3));
        position.AddKey(TimeStruct.FromSeconds(2), new Vector3(5, 0.9f, 4));
        var source = Layer("base", BlendMode.Replace, (HipsPath(new LocalPositionSegment()), position));
        var loopRange = new TimeRange(TimeStruct.FromSeconds(0.5), TimeStruct.FromSeconds(1.5));

        var looped = AnimationLayerHelper.CreateLoopingClip(source, loopRange, true, true, false);
        // The looping clip must have a play range; its start and end are the two times played
        // below.
        var range = looped.PlayRange!.Value;

        AddAndPlay(world, looped, range.Start.GetSeconds<double>());
        var start = hips.LocalPosition;
        // This second call reuses the targets added by the first.
        AddAndPlay(world, looped, range.End.GetSeconds<double>());
        var end = hips.LocalPosition;

        // At the start X and Z are zero while Y is kept; at the end X has grown past 1 and Z stays
        // near zero.
        AssertClose(new Vector3(0, start.Y, 0), start);
        Assert.True(end.X > 1f && Math.Abs(end.Z) < 1e-3f, $"end {end}");
    }
}
