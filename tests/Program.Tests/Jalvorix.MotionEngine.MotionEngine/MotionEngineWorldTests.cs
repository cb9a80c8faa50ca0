/*
 * Exercises MotionEngineWorld, HumanoidDefinition and ClipView on small hand-built node trees.
 * Each world test adds models, clips, ClipTargets and ClipSegments, then reads them back through
 * world.WorldView or a ClipView, so the assertions check what those views expose after a deletion
 * or a filter. The humanoid test works on a model alone and checks that bones and nodes stay
 * paired one to one.
 */
using System.Linq;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;

namespace Program.Tests.Engine;

public class MotionEngineWorldTests
{
    /// <summary>
    /// Builds a Root, Hips, Head chain and hands back the two inner nodes; SetParent with false
    /// keeps each node's local values, none of which are set here.
    /// </summary>
    private static AnimationModel Model(out Node hips, out Node head)
    {
        var root = new Node("Root");
        hips = new Node("Hips");
        head = new Node("Head");
        hips.SetParent(root, false);
        head.SetParent(hips, false);
        return new AnimationModel { Root = root };
    }

    [Fact]
    public void Deleting_a_clip_removes_its_targets_and_segments_only()
    {
        var world = new MotionEngineWorld();
        var model = Model(out _, out _);
        var kept = new AnimationClip("kept") { Id = Guid.NewGuid() };
        var deleted = new AnimationClip("deleted") { Id = Guid.NewGuid() };
        world.Add(model);
        foreach (var clip in new[] { kept, deleted })
        {
            world.Add(clip);
            // Both targets use the same layer and key path, so only the clip tells them apart
            // after the delete.
            world.Add(new ClipTarget(clip, model, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));
            world.Add(new ClipSegment(clip.Name, clip, "track", clip.Name));
        }

        // The first delete reports true; the second finds nothing under that id and reports false
        // rather than throwing.
        Assert.True(world.DeleteAnimationClip(deleted.Id));
        Assert.False(world.DeleteAnimationClip(deleted.Id));

        Assert.Equal([kept], world.WorldView.GetItems<AnimationClip>());
        Assert.All(world.WorldView.GetItems<ClipTarget>(), t => Assert.Same(kept, t.Clip));
        Assert.All(world.WorldView.GetItems<ClipSegment>(), s => Assert.Same(kept, s.Clip));
        // Guid.Empty is refused with an ArgumentException instead of being treated as a missing
        // id.
        Assert.Throws<ArgumentException>(() => world.DeleteAnimationClip(Guid.Empty));
    }

    [Fact]
    public void Humanoid_definition_maps_bones_and_nodes_one_to_one()
    {
        var model = Model(out var hips, out var head);
        // Neck names a node the model lacks; the build leaves that bone unmapped instead of
        // failing.
        var definition = HumanoidDefinition.BuildFromMap(model, new HumanoidMap(new()
        {
            [HumanBone.Hips] = "Hips",
            [HumanBone.Head] = "Head",
            [HumanBone.Neck] = "NoSuchNode",
        }));

        Assert.True(definition.TryGetNode(HumanBone.Head, out var node) && node == head);
        Assert.False(definition.TryGetNode(HumanBone.Neck, out _));

        // Remapping a node to another bone frees the bone it had.
        definition.SetBoneDefinition(HumanBone.Chest, hips);
        Assert.False(definition.TryGetNode(HumanBone.Hips, out _));
        Assert.True(definition.TryGetBone(hips, out var bone) && bone == HumanBone.Chest);
        // Both sides are sorted because key order is not part of the check; Hips is gone and Chest
        // has taken its place.
        Assert.Equal(new[] { HumanBone.Head, HumanBone.Chest }.OrderBy(b => b), HumanoidDefinition.BuildToMap(definition).Map.Keys.OrderBy(b => b));

        // LastBone is refused as a bone, and a node outside the model is refused as a target.
        Assert.Throws<ArgumentException>(() => definition.SetBoneDefinition(HumanBone.LastBone, head));
        Assert.Throws<ArgumentException>(() => definition.SetBoneDefinition(HumanBone.Spine, new Node("Elsewhere")));
    }

    [Fact]
    public void A_clip_view_holds_only_the_clip_its_targets_and_their_models()
    {
        var world = new MotionEngineWorld();
        var modelA = Model(out _, out _);
        var modelB = Model(out _, out _);
        var clipA = new AnimationClip("a");
        var clipB = new AnimationClip("b");
        world.Add(modelA);
        world.Add(modelB);
        world.Add(clipA);
        world.Add(clipB);
        world.Add(new ClipTarget(clipA, modelA, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));
        world.Add(new ClipTarget(clipB, modelB, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));

        // The view is built from clipA only, so clipB, its target and modelB must not show through
        // it.
        var view = new ClipView(clipA, world.WorldView);

        Assert.Equal([clipA], view.GetItems<AnimationClip>());
        Assert.Equal([modelA], view.GetItems<AnimationModel>());
        Assert.Single(view.GetItems<ClipTarget>());
        // Adding through the view is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => view.AddItemToSource(clipB));
    }
}
