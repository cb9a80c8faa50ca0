/*
 * Makes a given clip player the world's active clip. Undo restores whichever clip was active at
 * construction, or clears the active clip when there was none. Paths and value arrays are null,
 * and Do and Undo return false.
 */
using System;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.IWorld;

namespace EntitiesUserFunctions.Commands.Clip;

public class SetActiveClipCommand : ICommand
{
    private readonly IWorldOfEntities _world;
    private readonly IClipPlayer _newActiveClip;
    private readonly IClipPlayer _prevActiveClip;

    public string doPath => null;
    public string undoPath => null;

    public object[] doValues => null;

    public object[] undoValues => null;

    public SetActiveClipCommand(IClipPlayer clipPlayer, IWorldOfEntities world)
    {
        _newActiveClip = clipPlayer ?? throw new ArgumentNullException(nameof(clipPlayer));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // The previous clip is read once, at construction, so Undo returns to the state that held
        // when the command was created.
        _world.TryGetActiveClip(out _prevActiveClip);
    }

    public bool Do()
    {
        _world.SetActiveClip(_newActiveClip);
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
        else
        {
            _world.RemoveActiveClip();
        }

        return false;
    }
}
