// Stand-in for TaskManagement.ITask (outside library, not served): a unit of work a scheduler runs.
using System;
using System.Threading;

namespace TaskManagement
{
    public interface ITask
    {
        /// <summary>Runs the work synchronously; throws OperationCanceledException when cancelled.</summary>
        void ExecuteTask(IProgress<float> progressor, CancellationToken cancellationToken);
    }
}
