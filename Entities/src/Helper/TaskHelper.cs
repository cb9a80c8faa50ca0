/*
 * Runs work on the thread pool with a fixed error path. RunAsNewTask wraps an action, and
 * FireAndForgetExecute awaits an existing task in a detached wrapper. In both, an exception is
 * handed to onError and then logged, and onFinally runs whether or not anything failed. Exceptions
 * thrown by the work do not escape through the task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ILogger = Serilog.ILogger;
using Logger = Entities.Abstractions.Helper.Logger;

namespace Entities.Helper
{
    public static class TaskHelper
    {
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(TaskHelper));
        private static List<Thread> s_activeThreads = new List<Thread>();

        public static void DisposeAllActiveThreads()
        {
            for (int i = 0; i < s_activeThreads.Count; i++)
            {
            }
        }

        public static Task RunAsNewTask(Action action, Action<Exception> onError = null, Action onFinally = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception e)
                {
                    // onError runs before logging, so an exception thrown by onError itself skips
                    // the log and leaves the task faulted.
                    onError?.Invoke(e);
                    _logger.Error(e, e.Message);
                }
                finally
                {
                    onFinally?.Invoke();
                }
            });
        }

        public static void FireAndForgetExecute(this Task task, Action<Exception> onError = null, Action onFinally = null)
        {
            // The wrapper task is discarded, so the caller cannot await it; onFinally is the only
            // signal that the work has ended.
            _ = Task.Run(async () =>
            {
                try
                {
                    await task;
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                    _logger.Error(e, e.Message);
                }
                finally
                {
                    onFinally?.Invoke();
                }
            });
        }
    }
}
