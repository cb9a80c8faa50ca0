/*
 * Sets a clip's main animatable target. The new and old targets live in doValues and undoValues,
 * which Do and Undo read back, and both paths name the clip's BaseClip_SetMainTargetEntity entry.
 */
using System;
using Entities.Animation;
using Entities.Components.Animation;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands.Clip;

public class SetClipMainTargetCommand : ICommand
{
    private readonly BaseClip _clip;

    public string doPath { get; }
    public string undoPath { get; }

    public object[] doValues { get; }

    public object[] undoValues { get; }

    public SetClipMainTargetCommand(BaseClip clip, AnimatableComponent newMainTarget)
    {
        _clip = clip ?? throw new ArgumentNullException(nameof(clip));

        doPath = undoPath = SerializedPropertyChange.BuildPath(_clip.TotalPath, "BaseClip_SetMainTargetEntity");

        doValues = new object[] { newMainTarget };

        // The old target is read at construction. A null entry in either array reaches
        // SetMainTarget as null through the as cast.
        undoValues = new object[] { clip.GetMainTarget() };
    }

    public bool Do()
    {
        _clip.SetMainTarget(doValues[0] as AnimatableComponent);
        return true;
    }

    public bool Redo()
    {
        return Do();
    }

    public bool Undo()
    {
        _clip.SetMainTarget(undoValues[0] as AnimatableComponent);

        return true;
    }
}
