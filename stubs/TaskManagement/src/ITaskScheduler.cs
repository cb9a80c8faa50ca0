// Stand-in for TaskManagement.ITaskScheduler (outside library, not served).
using System;
using System.Threading;

namespace TaskManagement
{
    public interface ITaskScheduler
    {
        /// <summary>
        /// Queues the task. Exactly one of onTaskCompleted, onTaskCancelled or onExceptionThrown
        /// follows for it; onTaskInitiated comes first when the task actually starts.
        /// </summary>
        void ScheduleTask(ITask task, IProgress<float> progressor, CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null,
            Action<Exception> onExceptionThrown = null);
    }
}
