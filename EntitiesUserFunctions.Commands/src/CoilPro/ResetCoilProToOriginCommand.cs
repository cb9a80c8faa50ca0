using Entities.Components.LiveInput;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.CoilPro;

/// <summary>
/// Moves the CoilPro emitter to position zero, carrying attached actors along at their offsets.
/// </summary>
public class ResetCoilProToOriginCommand : MoveCoilProCommand
{
    public ResetCoilProToOriginCommand(CoilProComponent component) : base(component, Vector3.Zero)
    {
    }
}
