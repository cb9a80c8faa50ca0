/*
 * Clears the world's active clip and remembers the clip that was active at construction so that
 * undo can restore it. Paths and value arrays are null, and every method returns false.
 */
using System;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.IWorld;

namespace EntitiesUserFunctions.Commands.Clip;

public class DeselectActiveClipCommand : ICommand
{
    private readonly IWorldOfEntities _world;
    private readonly IClipPlayer _prevActiveClip;

    public string doPath => null;
    public string undoPath => null;

    public object[] doValues => null;

    public object[] undoValues => null;

    public DeselectActiveClipCommand(IWorldOfEntities world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // If this leaves _prevActiveClip null, Undo skips the restore and no clip stays active.
        _world.TryGetActiveClip(out _prevActiveClip);
    }

    public bool Do()
    {
        _world.RemoveActiveClip();
        return false;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        if (_prevActiveClip != null)
        {
            _world.SetActiveClip(_prevActiveClip);
        }

        return false;
    }
}
