/*
 * Moves a CoilPro emitter, and the actors attached to it, as one continuous undoable bundle. The
 * constructor records each actor's hips-root offset from the emitter's world position. It then
 * builds sub-commands in a fixed order: the emitter position, a custom height set to the target Y,
 * and one root position per actor at target plus offset. Update builds its values in the same
 * order for UpdateCommands, so the two must stay aligned.
 */
using System.Linq;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Helper;
using EntityTypes.Animation;
using System;
using System.Numerics;
using Entities.Animation;
using Entities.Animation.Layers;

namespace EntitiesUserFunctions.Commands.CoilPro;

public class MoveCoilProCommand : BundleContinuousCommand
{
    private readonly CoilProComponent _component;
    /// <summary>
    /// This is not readonly because Update replaces it with each new target.
    /// </summary>
    private Vector3 _position;
    private readonly NewtonComponent[] _actors;
    private readonly Vector3[] _actorOffsets;
    private readonly bool _isLocal;
    private readonly bool _addAKey;

    public MoveCoilProCommand(CoilProComponent component, Vector3 newPosition)
        : this(component, newPosition, true, false)
    {
    }

    /// <summary>
    /// Takes the CoilPro component from the transform's entity and uses the transform's current
    /// position as the target.
    /// </summary>
    public MoveCoilProCommand(TransformComponent component, bool isLocal, bool addAKey)
        : this(component.entity.GetComponent<CoilProComponent>(), component.position, isLocal, addAKey)
    {
    }

    public MoveCoilProCommand(CoilProComponent component, Vector3 newPosition, bool isLocal = true,
        bool addAKey = false)
    {
        _component = component ?? throw new ArgumentNullException(nameof(component));
        _position = newPosition;
        var position = _component.GetWorldPosition();
        _actors = CoilProHelper.GetCoilProAttachedActors(_component, false).ToArray();
        // With no attached actors, the offset array is empty and no actor sub-commands are built.
        if (_actors is { Length: > 0 })
        {
            _actorOffsets = new Vector3[_actors.Length];
            for (var i = 0; i < _actors.Length; i++)
            {
                var actor = _actors[i];
                var rootTransform = actor.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).root.transform;
                // Offsets are relative to the emitter's world position. For example, a root at
                // (2,0,1) with the emitter at (1,0,0) gives (1,0,1), so moving to (5,0,0) places
                // the root at (6,0,1).
                _actorOffsets[i] = rootTransform.position - position;
            }
        }
        else
        {
            _actorOffsets = Array.Empty<Vector3>();
        }


        _isLocal = isLocal;
        _addAKey = addAKey;
        // This must run after the actors, offsets and flags are set, because InitCommands reads
        // all of them.
        InitCommands();
    }

    protected override void InitCommands()
    {
        var transformCommand = new TransformPositionCommand(_component.entity.transform, _position, _isLocal, _addAKey)
            { MoveInGroundPlane = false };
        Commands.Add(transformCommand);
        // Height follows the target's Y, so the height value in Update is always _position.Y.
        Commands.Add(new ChangeCoilProCustomHeightCommand(_component, _position.Y));
        for (var index = 0; index < _actors.Length; index++)
        {
            var actor = _actors[index];
            // An attached actor without an actor clip aborts construction with
            // NullReferenceException.
            if (!actor.entity.TryGetActorClip(out var actorClip)) throw new NullReferenceException("actorClip");
            var rootLayer = actorClip.GetRootLayer();
            if (rootLayer == null)
            {
                Commands.Add(new InsertNewLayerCommand(actorClip as BaseClip,
                    typeof(TimeActionInstanceLayer), 0, "Root Layer", actor.animatableComponent));
                // The insert only runs with the bundle, so this reread is still null; the position
                // command then gets no action and, when keying, uses the layer it looks up itself.
                rootLayer = actorClip.GetRootLayer();
            }

            var transformPositionCommand = new TransformPositionCommand(
                actor.humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).root.transform,
                _position + _actorOffsets[index],
                _isLocal, _addAKey, rootLayer?.action as Entities.Animation.Actions.TimeAction, "*MainTarget*")
                { MoveInGroundPlane = true };
            Commands.Add(transformPositionCommand);
        }
    }

    protected override void Do()
    {
        DoCommands();
    }


    public override bool Update(object newValue, bool updateNewValue = true)
    {
        _position = (Vector3)newValue;
        // Slot 0 feeds the emitter move, slot 1 the height, and slots 2 onward each actor, so two
        // actors give four entries.
        var values = new object[2 + _actors.Length];
        values[0] = _position;
        values[1] = _position.Y;
        for (int i = 0; i < _actors.Length; i++)
        {
            values[i + 2] = _position + _actorOffsets[i];
        }
        return UpdateCommands(values, updateNewValue);
    }

    public void UpdatePosition(Vector3 position)
    {
        Update(position);
    }
}
