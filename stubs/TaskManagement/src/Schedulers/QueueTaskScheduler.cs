// Stand-in for TaskManagement.Schedulers.QueueTaskScheduler (outside library, not served): runs
// scheduled tasks in the order they were queued on one worker thread (or all at once when asked to
// run them in parallel), reporting each task's start, end, cancellation or failure to its callbacks.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TaskManagement.Schedulers
{
    public class QueueTaskScheduler : ITaskScheduler, IDisposable
    {
        private sealed record Entry(ITask Task, IProgress<float> Progressor, CancellationTokenSource Cancellation,
            Action OnInitiated, Action OnCompleted, Action OnCancelled, Action<Exception> OnException);

        private readonly ILogger _logger;
        private readonly bool _runInParallel;
        private readonly int _maxQueuedTasks;
        private readonly Queue<Entry> _queue = new Queue<Entry>();
        private readonly object _lock = new object();
        private readonly Thread _worker;
        private bool _disposed;

        /// <param name="logger">Receives task failures; may be null.</param>
        /// <param name="runInParallel">false runs one task at a time in queue order; true starts each task at once.</param>
        /// <param name="maxQueuedTasks">Tasks allowed to wait; 0 means no limit. A task over the limit is cancelled at once.</param>
        public QueueTaskScheduler(ILogger logger, bool runInParallel, int maxQueuedTasks)
        {
            if (maxQueuedTasks < 0)
                throw new ArgumentOutOfRangeException(nameof(maxQueuedTasks), "must be 0 (no limit) or positive");

            _logger = logger;
            _runInParallel = runInParallel;
            _maxQueuedTasks = maxQueuedTasks;

            if (!_runInParallel)
            {
                _worker = new Thread(WorkLoop) { IsBackground = true, Name = nameof(QueueTaskScheduler) };
                _worker.Start();
            }
        }

        public void ScheduleTask(ITask task, IProgress<float> progressor, CancellationTokenSource cancellationTokenSource,
            Action onTaskInitiated = null, Action onTaskCompleted = null, Action onTaskCancelled = null,
            Action<Exception> onExceptionThrown = null)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            var entry = new Entry(task, progressor, cancellationTokenSource ?? new CancellationTokenSource(),
                onTaskInitiated, onTaskCompleted, onTaskCancelled, onExceptionThrown);

            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                if (_runInParallel)
                {
                    Task.Run(() => Run(entry));
                    return;
                }

                if (_maxQueuedTasks > 0 && _queue.Count >= _maxQueuedTasks)
                {
                    _logger?.Warning("Task queue is full ({Max} tasks): task cancelled", _maxQueuedTasks);
                    entry.OnCancelled?.Invoke();
                    return;
                }

                _queue.Enqueue(entry);
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>Stops the worker; tasks still waiting are cancelled, a running task is asked to stop.</summary>
        public void Dispose()
        {
            List<Entry> pending;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                pending = new List<Entry>(_queue);
                _queue.Clear();
                Monitor.PulseAll(_lock);
            }

            foreach (var entry in pending)
            {
                entry.Cancellation.Cancel();
                entry.OnCancelled?.Invoke();
            }
        }

        private void WorkLoop()
        {
            while (true)
            {
                Entry entry;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_disposed)
                        Monitor.Wait(_lock);
                    if (_disposed)
                        return;
                    entry = _queue.Dequeue();
                }

                try
                {
                    Run(entry);
                }
                catch (Exception e)
                {
                    // A throwing callback must not end the worker thread (and the process with it).
                    _logger?.Error(e, "Task callback failed");
                }
            }
        }

        private void Run(Entry entry)
        {
            var token = entry.Cancellation.Token;
            if (token.IsCancellationRequested)
            {
                entry.OnCancelled?.Invoke();
                return;
            }

            try
            {
                entry.OnInitiated?.Invoke();
                entry.Task.ExecuteTask(entry.Progressor, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                entry.OnCancelled?.Invoke();
                return;
            }
            catch (Exception e)
            {
                _logger?.Error(e, "Scheduled task {Task} failed", entry.Task.GetType().Name);
                entry.OnException?.Invoke(e);
                return;
            }

            entry.OnCompleted?.Invoke();
        }
    }
}
