/*
 * Tests for the undo/redo command manager and for single commands. The commands rename entities,
 * move transforms, add and remove components, key curves, create and remove layers, set snap
 * spacing, move a coil and edit bool curves. Most tests run a command through
 * EntitiesCommandManager, then Undo and sometimes Redo, and compare the state with what it was
 * before. Probe counts calls so the manager's stack rules can be checked apart from any real
 * command. WorldWithActor, S and Keys build and read the fixtures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Commands.Helper;
using EntitiesUserFunctions.Commands.Transform;
using EntityTypes;
using EntityTypes.Animation;

namespace Program.Tests.EntitiesUserFunctionsCommands;

public class CommandsTests
{
    /// <summary>
    /// Shorthand for TimeLong.Seconds, used for every key time below.
    /// </summary>
    private static TimeLong S(double seconds) => TimeLong.Seconds(seconds);

    /// <summary>A world holding Actor > Hips, each with a transform; the actor carries a humanoid.</summary>
    private static (World world, Entity actor, Entity hips) WorldWithActor()
    {
        var world = new World();
        var actor = new Entity("Actor");
        actor.AddComponent<TransformComponent>();
        var hips = new Entity("Hips");
        hips.AddComponent<TransformComponent>();
        // The hips are parented to the actor before the actor joins the world as a root.
        hips.SetParent(actor, false);
        world.AddEntityAsRoot(actor);
        return (world, actor, hips);
    }

    /// <summary>A command whose Do/Undo/Redo only count; its paths and values are given.</summary>
    private sealed class Probe(string path, params object[] values) : ICommand
    {
        /// <summary>
        /// Counters the tests read after driving the manager. Do, Undo and Redo each report
        /// success.
        /// </summary>
        public int done, undone, redone;
        public bool Do() { done++; return true; }
        public bool Undo() { undone++; return true; }
        public bool Redo() { redone++; return true; }
        /// <summary>
        /// Both paths return the same constructor argument and both value lists the same array, so
        /// one Probe can describe a bundle of changes.
        /// </summary>
        public string doPath => path;
        public string undoPath => path;
        public object[] doValues => values;
        public object[] undoValues => values;
    }

    /// <summary>
    /// After doing a and then b, one Undo reverts only b and Redo reapplies it. Undoing b again and
    /// then doing c clears the redo history, leaving a and c on the undo stack.
    /// </summary>
    [Fact]
    public void Manager_undoes_and_redoes_in_order_and_a_new_command_drops_the_redo_history()
    {
        var manager = new EntitiesCommandManager();
        var first = new Probe("a");
        var second = new Probe("b");
        manager.Do(first);
        manager.Do(second);

        manager.Undo();
        Assert.Equal((1, 0), (second.undone, first.undone));
        manager.Redo();
        Assert.Equal(1, second.redone);
        manager.Undo();
        manager.Do(new Probe("c"));

        Assert.False(manager.CanRedo);
        Assert.Equal(2, manager.undoStack.Count);
    }

    /// <summary>
    /// With allowUndoInitialCommand false, the first command done cannot be undone: CanUndo is
    /// false, and Undo leaves the command untouched.
    /// </summary>
    [Fact]
    public void Manager_keeps_the_initial_command_when_it_may_not_be_undone()
    {
        var manager = new EntitiesCommandManager(allowUndoInitialCommand: false);
        var initial = new Probe("a");
        manager.Do(initial);

        Assert.False(manager.CanUndo);
        manager.Undo();
        Assert.Equal(0, initial.undone);
    }

    /// <summary>
    /// The probe's values are path–value pairs, where a "MultiplePropertiesPrefix" path marks a
    /// value that is itself such a list. Here p1 sits at the top, and p2 and p3 sit inside a nested
    /// list. The change reported through onCommandApplied must list all three in order, with no
    /// prefix entries.
    /// </summary>
    [Fact]
    public void Manager_flattens_nested_bundles_into_one_change_per_path()
    {
        var manager = new EntitiesCommandManager();
        IReadOnlyList<SerializedPropertyChange> changes = null;
        manager.onCommandApplied += (_, e) => changes = e.Changes;
        var inner = new object[] { "p2", new object[] { 2 }, "p3", new object[] { 3 } };

        manager.Do(new Probe("MultiplePropertiesPrefix", "p1", new object[] { 1 }, "MultiplePropertiesPrefix", inner));

        Assert.Equal(new[] { "p1", "p2", "p3" }, changes.Select(c => c.path).ToArray());
    }

    /// <summary>
    /// The bundle is built as path–value pairs: "path0", then "path2". Zero pairs commit nothing,
    /// with an empty path and null values. One pair commits under its own path with its own value
    /// array. Two pairs commit under "MultiplePropertiesPrefix" with all four entries as values.
    /// </summary>
    [Theory]
    [InlineData(0, false, "")]
    [InlineData(2, true, "path0")]
    [InlineData(4, true, "MultiplePropertiesPrefix")]
    public void Bundled_commands_commit_as_one_change_or_a_bundle(int count, bool committed, string expectedPath)
    {
        var bundle = new List<object>();
        for (int i = 0; i < count; i += 2)
            bundle.AddRange(new object[] { "path" + i, new object[] { i } });

        Assert.Equal(committed, bundle.CommitBundledCommands(out var path, out var values));
        Assert.Equal(expectedPath, path);
        // count 2 expects length 1 because a single pair's values are its own array {0}, not the
        // pair.
        Assert.Equal(count == 2 ? 1 : count, values?.Length ?? 0);
    }

    [Fact]
    public void Renaming_an_entity_is_undone_and_redone()
    {
        var (_, actor, _) = WorldWithActor();
        var manager = new EntitiesCommandManager();

        manager.Do(new RenameEntityCommand(actor, "Hero"));
        Assert.Equal("Hero", actor.name);
        manager.Undo();
        Assert.Equal("Actor", actor.name);
        manager.Redo();
        Assert.Equal("Hero", actor.name);
    }

    /// <summary>
    /// The actor sits at (1,0,0), so moving the hips to world (3,3,3) gives them local (2,3,3).
    /// Undo must restore the local (0,1,0), checked within 1e-5.
    /// </summary>
    [Fact]
    public void Moving_a_child_in_world_space_is_undone_to_its_old_local_position()
    {
        var (_, actor, hips) = WorldWithActor();
        actor.transform.SetLocalPosition(new Vector3(1, 0, 0));
        hips.transform.SetLocalPosition(new Vector3(0, 1, 0));
        var manager = new EntitiesCommandManager();

        manager.Do(new TransformPositionCommand(hips.transform, new Vector3(3, 3, 3)));

        Assert.True(Vector3.Distance(new Vector3(2, 3, 3), hips.transform.localPosition) < 1e-5f);
        manager.Undo();
        Assert.True(Vector3.Distance(new Vector3(0, 1, 0), hips.transform.localPosition) < 1e-5f);
    }

    /// <summary>
    /// The NewtonComponent holds a reference to the humanoid. Undo must bring back the same
    /// instance and point the reference at it again.
    /// </summary>
    [Fact]
    public void Removing_a_referenced_component_is_undone_with_the_reference_restored()
    {
        var (world, actor, _) = WorldWithActor();
        var humanoid = actor.AddComponent<HumanoidComponent>();
        var newton = actor.AddComponent<NewtonComponent>();
        newton.humanoidComponentReference.component = humanoid;
        var manager = new EntitiesCommandManager();

        manager.Do(new RemoveComponentCommand(humanoid));
        Assert.Null(actor.GetComponent<HumanoidComponent>());
        manager.Undo();

        Assert.Same(humanoid, actor.GetComponent<HumanoidComponent>());
        Assert.Same(humanoid, newton.humanoidComponentReference.component);
    }

    /// <summary>
    /// The same removal is undone on an entity that was never added to a world.
    /// </summary>
    [Fact]
    public void Removing_a_component_from_an_entity_without_a_world_is_undone()
    {
        var entity = new Entity("Loose");
        var humanoid = entity.AddComponent<HumanoidComponent>();
        var manager = new EntitiesCommandManager();

        manager.Do(new RemoveComponentCommand(humanoid));
        Assert.Null(entity.GetComponent<HumanoidComponent>());
        manager.Undo();

        Assert.Same(humanoid, entity.GetComponent<HumanoidComponent>());
    }

    /// <summary>
    /// Redo must recreate the component with the guid it had after Do, not a new one.
    /// </summary>
    [Fact]
    public void Adding_a_component_is_undone_and_redone_with_the_same_guid()
    {
        var (_, actor, _) = WorldWithActor();
        var manager = new EntitiesCommandManager();
        var command = new AddComponentCommand(actor, typeof(HumanoidComponent));

        manager.Do(command);
        var guid = actor.GetComponent<HumanoidComponent>().guid;
        manager.Undo();
        Assert.Null(actor.GetComponent<HumanoidComponent>());
        manager.Redo();

        Assert.Equal(guid, actor.GetComponent<HumanoidComponent>().guid);
    }

    /// <summary>
    /// The curve has value 0 at 0 s and value 2 at 1 s. Keying 5 at 0.5 s inserts a key at index 1,
    /// for three keys in all. Keying at 1 s instead overwrites the value of the key at index 1.
    /// Either way, Undo leaves two keys with 2 at 1 s.
    /// </summary>
    [Theory]
    [InlineData(0.5, 3)]   // between keys: a key is added and undo removes it
    [InlineData(1.0, 2)]   // on a key: its value changes and undo restores it
    public void Keying_a_curve_is_undone_to_its_old_keys(double seconds, int keysAfterDo)
    {
        var action = new TimeAction { name = "body" };
        var curve = FloatCurve.Small();
        curve.AddKey(S(0), 0f);
        curve.AddKey(S(1), 2f);
        var manager = new EntitiesCommandManager();

        manager.Do(new AddAnimationKeyCommand(action, curve, S(seconds), 5f));
        Assert.Equal(keysAfterDo, curve.keyCount);
        Assert.Equal((S(seconds), 5f), (curve.GetKeyTime(1), curve.GetKeyValue(1)));
        manager.Undo();

        Assert.Equal(2, curve.keyCount);
        Assert.Equal((S(1), 2f), (curve.GetKeyTime(1), curve.GetKeyValue(1)));
    }

    /// <summary>
    /// Undoing the create must leave exactly the two earlier layers in their order. Undoing the
    /// removal of "lower" must put it back in front of "upper", not at the end.
    /// </summary>
    [Fact]
    public void Creating_and_removing_layers_is_undone_to_the_old_layer_order()
    {
        var actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var animatable = actor.GetComponent<AnimatableComponent>();
        var clip = new MotionClip();
        var lower = clip.AddTimeActionLayerWithTarget("lower", animatable);
        var upper = clip.AddTimeActionLayerWithTarget("upper", animatable);
        var manager = new EntitiesCommandManager();

        manager.Do(new CreateLayerCommand(clip, typeof(TimeActionInstanceLayer), "top", animatable));
        Assert.Equal(3, clip.GetLayers().Count);
        manager.Undo();
        Assert.Equal(new BaseLayer[] { lower, upper }, clip.GetLayers().ToArray());

        manager.Do(new RemoveLayerCommand(clip, lower));
        Assert.Equal(new BaseLayer[] { upper }, clip.GetLayers().ToArray());
        manager.Undo();
        Assert.Equal(new BaseLayer[] { lower, upper }, clip.GetLayers().ToArray());
    }

    /// <summary>
    /// Redo must restore the very instance Do created, so anything holding that layer still matches
    /// the clip's layer.
    /// </summary>
    [Fact]
    public void Redoing_a_created_layer_brings_back_the_same_layer()
    {
        var actor = EntityFactory.CreateAnimatableEntityWithTransform("actor");
        var clip = new MotionClip();
        var manager = new EntitiesCommandManager();

        manager.Do(new CreateLayerCommand(clip, typeof(TimeActionInstanceLayer), "top", actor.GetComponent<AnimatableComponent>()));
        var created = clip.GetLayers().Single();
        manager.Undo();
        manager.Redo();

        Assert.Same(created, clip.GetLayers().Single());
    }

    /// <summary>
    /// The actor clip has no body layer, and the command must change SnapSpacing on the
    /// LocomotionComponent linked to the Newton component here.
    /// </summary>
    [Fact]
    public void Snap_spacing_on_a_clip_without_a_body_layer_changes_the_live_value()
    {
        var world = new World();
        Entity actor = EntityFactory.CreateEntityWithActorProfile();
        world.AddEntityAsRoot(actor);
        var newton = actor.GetComponent<NewtonComponent>();
        newton.locomotionComponentReference.component = actor.AddComponent<Entities.Components.Locomotion.LocomotionComponent>();

        new EntitiesCommandManager().Do(new SetSnapSpacingCommand(new ActorClip(newton), 0.3f));

        Assert.Equal(0.3f, newton.locomotionComponent.SnapSpacing);
    }

    /// <summary>
    /// The live clip's root layer is removed before the move. The command must add a root layer
    /// back and move the actor 2 along X.
    /// </summary>
    [Fact]
    public void Moving_a_coil_whose_actor_clip_has_no_root_layer_adds_one_and_moves_the_actor()
    {
        var world = new World();
        Entity coilEntity = EntityFactory.CreateAnimatableEntityWithTransform("Coil Pro");
        world.AddEntityAsRoot(coilEntity);
        var coil = coilEntity.AddComponent<CoilProComponent>();
        Entity actor = EntityFactory.CreateEntityWithActorProfile();
        world.AddEntityAsRoot(actor);
        var clip = new LiveActorClip(actor.GetComponent<NewtonComponent>());
        world.AddLiveClip(clip);
        clip.SetCoilProReferences(coil, new CoilProLiveAction("coil", "coil-1"), null);
        clip.Remove(clip.GetRootLayer());

        new EntitiesCommandManager().Do(new MoveCoilProCommand(coil, new Vector3(2, 0, 0)));

        Assert.NotNull(clip.GetRootLayer());
        Assert.Equal(2f, actor.transform.position.X, 3);
    }

    /// <summary>
    /// Lists every key of the curve as (time, value) in index order, for comparisons.
    /// </summary>
    private static (TimeLong, float)[] Keys(FloatCurve curve) =>
        Enumerable.Range(0, curve.keyCount).Select(i => (curve.GetKeyTime(i), curve.GetKeyValue(i))).ToArray();

    /// <summary>
    /// The values are 1, 1, 0, 0, 1, 0 at 0 s to 5 s. The keys at 1 s and 3 s repeat the value
    /// before them and must go, while every change of value stays. RemoveDublicateKeys fills the
    /// operations list that the command is then given.
    /// </summary>
    [Fact]
    public void Cleaning_a_bool_curve_removes_only_its_repeated_keys()
    {
        var curve = FloatCurve.Small();
        foreach (var (t, v) in new[] { (0, 1f), (1, 1f), (2, 0f), (3, 0f), (4, 1f), (5, 0f) })
            curve.AddKey(S(t), v);
        var operations = new List<EditCurveOperation>();
        BooleanCurveSegmentManager.RemoveDublicateKeys(curve, operations);

        new EntitiesCommandManager().Do(new EditBoolCurveCommand(new TimeAction { name = "body" }, curve, operations));

        Assert.Equal(new[] { (S(0), 1f), (S(2), 0f), (S(4), 1f), (S(5), 0f) }, Keys(curve));
    }

    [Fact]
    public void Undoing_a_bool_curve_clean_up_brings_back_the_removed_keys()
    {
        var curve = FloatCurve.Small();
        foreach (var (t, v) in new[] { (0, 1f), (1, 1f), (2, 0f), (3, 0f), (4, 1f), (5, 0f) })
            curve.AddKey(S(t), v);
        // The snapshot is taken before RemoveDublicateKeys runs, so Undo must bring back all six
        // original keys.
        var before = Keys(curve);
        var operations = new List<EditCurveOperation>();
        BooleanCurveSegmentManager.RemoveDublicateKeys(curve, operations);
        var manager = new EntitiesCommandManager();

        manager.Do(new EditBoolCurveCommand(new TimeAction { name = "body" }, curve, operations));
        manager.Undo();

        Assert.Equal(before, Keys(curve));
    }

    /// <summary>Keys on at 1 s and off at 2 s; either the range [0.5 s, 2.5 s] moves 10 s later or
    /// the off key moves from 2 s to 3 s. Gives the times that Undo and then Redo report.</summary>
    private static List<TimeLong> TimesReportedOnUndoAndRedo(bool rangeMove)
    {
        var curve = FloatCurve.Small();
        curve.AddKey(S(1), 1f);
        curve.AddKey(S(2), 0f);
        var key = new KeyInfo();
        // Key index 1 is the off key at 2 s, and its info feeds the single-key move.
        curve.GetKeyInfo(1, ref key);
        var operation = rangeMove ? EditCurveOperation.GetMoveRangeCurveOperation(S(10), S(0.5), S(2.5)) : EditCurveOperation.GetMoveCurveOperation(ref key, S(3));
        var reported = new List<TimeLong>();
        // The handler is attached after the operation is built. The tests read entry 0 as Undo's
        // report and entry 1 as Redo's.
        curve.onChangeRequested += (_, time) => reported.Add(time);
        var manager = new EntitiesCommandManager();

        manager.Do(new EditBoolCurveCommand(new TimeAction { name = "body" }, curve, new List<EditCurveOperation> { operation }));
        manager.Undo();
        manager.Redo();

        return reported;
    }

    /// <summary>
    /// The range move from 0.5 s to 2.5 s covers both keys, the earliest at 1 s. Moving the off key
    /// from 2 s to 3 s touches nothing before 2 s. Redo must report those times.
    /// </summary>
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void Redoing_a_bool_curve_move_reports_the_change_from_the_earliest_time_it_touches(bool rangeMove, double seconds)
    {
        Assert.Equal(S(seconds), TimesReportedOnUndoAndRedo(rangeMove)[1]);
    }

    /// <summary>
    /// Undo must report the same earliest time as Redo for each kind of move.
    /// </summary>
    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void Undoing_a_bool_curve_move_reports_the_change_from_the_earliest_time_it_touches(bool rangeMove, double seconds)
    {
        Assert.Equal(S(seconds), TimesReportedOnUndoAndRedo(rangeMove)[0]);
    }
}
