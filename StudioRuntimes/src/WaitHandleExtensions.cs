/*
 * Lets code await a WaitHandle without blocking a thread. The thread pool waits once and with no
 * timeout, completes the task with true when the handle is signaled, and the wait is unregistered
 * after the task finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace StudioRuntimes {
    public static class WaitHandleExtensions {
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle) {
            if (waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));

            var tcs = new TaskCompletionSource<bool>();
            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
                delegate { tcs.TrySetResult(true); }, null, -1, true);
            var t = tcs.Task;
            t.ContinueWith(_ => rwh.Unregister(null));
            return t;
        }
    }
}
