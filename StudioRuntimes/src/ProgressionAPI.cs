/*
 * Tracks running work as StudioRuntimeTask entries in a shared observable list: each helper adds
 * an entry, reports 1 when the work finishes and removes it.
 */
using System.Threading.Tasks;
using EntitiesUserFunctions;
using System;
using Entities.Abstractions.Generics;

namespace StudioRuntimes
{
    public class ProgressionAPI : IProgressionAPI
    {
        public EventList<StudioRuntimeTask> progressors { get; } = new EventList<StudioRuntimeTask>();

        /// <summary>
        /// The created entry stays in the list until FinalizeProgressionTask is called with it.
        /// </summary>
        protected StudioRuntimeTask CreateAutoProgressingTask(string progressName, StudioRuntimeTaskId taskId, float duration)
        {
            var progress = new StudioRuntimeTask(progressName, taskId, 0, duration);
            progressors.Add(progress);
            return progress;
        }

        protected void FinalizeProgressionTask(StudioRuntimeTask studioRuntimeTask)
        {
            studioRuntimeTask.Report(1f);
            progressors.Remove(studioRuntimeTask);
        }

        protected async Task ExecuteProgressionTask(Task task, string progressName, StudioRuntimeTaskId taskId)
        {
            var progressor = new StudioRuntimeTask(progressName, taskId);
            progressors.Add(progressor);
            // Completion is reported and the entry removed only after the awaited task succeeds;
            // if it throws, the exception leaves before these steps.
            await task;
            progressor.Report(1);
            progressors.Remove(progressor);
        }

        protected async Task<T> ExecuteProgressionTask<T>(Task<T> task, string progressName, StudioRuntimeTaskId taskId)
        {
            var progressor = new StudioRuntimeTask(progressName, taskId);
            progressors.Add(progressor);
            var result = await task;
            progressor.Report(1);
            progressors.Remove(progressor);
            return result;
        }
    }
}
