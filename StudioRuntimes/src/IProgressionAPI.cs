/*
 * Exposes the observable list of running runtime tasks for progress display.
 */
using Entities.Abstractions.Generics;

namespace StudioRuntimes
{
    public interface IProgressionAPI
    {
        public EventList<StudioRuntimeTask> progressors { get; }
    }
}
