/*
 * Handle over a Vector3 tied to a transform component, whose editable axes default to all.
 */
using Entities.Components;
using EntityTypes.Enums;
using System.Numerics;

namespace StudioRuntimes.TransformHandles
{
    public interface ITransformHandle : IHandle<Vector3>
    {
        TransformComponent TargetTransformComponent { get; }
        TransformAxis AvailableAxes => TransformAxis.All;
    }
}
