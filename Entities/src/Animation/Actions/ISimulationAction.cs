/*
 * Declares one call that plays simulations over a span of animatables for a time step.
 */
using System;
using EntityTypes;

namespace Entities.Animation.Actions
{
    public interface ISimulationAction
    {
        void PlaySimulations(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time,
            TimeLong deltaTime, bool localRecording);
    }
}
