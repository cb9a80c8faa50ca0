/*
 * Describes a named, Guid-identified clip that plays at a given time and reports its main actor
 * and its layers' time span.
 */
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.StudioModel;

public interface IActorClip
{
    string Name { get; }
    Guid Guid { get; }

    void Playback(ITime time);

    bool TryGetMainActor(out Guid actor);

    TimeStruct GetLayersMinimumTime();
    TimeStruct GetLayersMaximumTime();

    void RunLocomotionPostProcessing();
}
