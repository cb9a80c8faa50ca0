// Stand-in for the cloud client library's CancellationTokenSourceProvidersManager (the library is not
// in this repository): runs requests under cancellation tokens that can be cancelled together.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalvorixTeams
{
    public enum CancellationTokenSourceTypes
    {
        /// <summary>Every request gets a source of its own; only CancelAndDispose(Unique) or CancelAndDisposeAll cancel it.</summary>
        Unique,

        /// <summary>All requests share one source, so CancelAndDispose(Download) cancels every pending download at once.</summary>
        Download,
    }

    public static class CancellationTokenSourceProvidersManager
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<CancellationTokenSourceTypes, CancellationTokenSource> s_shared = new Dictionary<CancellationTokenSourceTypes, CancellationTokenSource>();
        private static readonly HashSet<CancellationTokenSource> s_unique = new HashSet<CancellationTokenSource>();

        public static async Task<T> RunAsyncActionWithCancellationToken<T>(Func<CancellationTokenSource, Task<T>> action,
                                                                          CancellationTokenSourceTypes cancellationTokenSourceType = CancellationTokenSourceTypes.Unique)
        {
            CancellationTokenSource source;
            lock (s_lock)
            {
                if (cancellationTokenSourceType == CancellationTokenSourceTypes.Unique)
                {
                    source = new CancellationTokenSource();
                    s_unique.Add(source);
                }
                else if (!s_shared.TryGetValue(cancellationTokenSourceType, out source))
                {
                    source = new CancellationTokenSource();
                    s_shared.Add(cancellationTokenSourceType, source);
                }
            }

            try
            {
                return await action(source);
            }
            finally
            {
                if (cancellationTokenSourceType == CancellationTokenSourceTypes.Unique)
                {
                    bool owned;
                    lock (s_lock)
                    {
                        owned = s_unique.Remove(source);
                    }

                    if (owned) source.Dispose();
                }
            }
        }

        /// <summary>Cancels the pending requests of one kind; later requests of that kind get a new source.</summary>
        public static void CancelAndDispose(CancellationTokenSourceTypes cancellationTokenSourceType)
        {
            List<CancellationTokenSource> sources = new List<CancellationTokenSource>();
            lock (s_lock)
            {
                if (cancellationTokenSourceType == CancellationTokenSourceTypes.Unique)
                {
                    sources.AddRange(s_unique);
                    s_unique.Clear();
                }
                else if (s_shared.Remove(cancellationTokenSourceType, out var source))
                {
                    sources.Add(source);
                }
            }

            CancelAndDispose(sources);
        }

        public static void CancelAndDisposeAll()
        {
            List<CancellationTokenSource> sources;
            lock (s_lock)
            {
                sources = new List<CancellationTokenSource>(s_unique);
                sources.AddRange(s_shared.Values);
                s_unique.Clear();
                s_shared.Clear();
            }

            CancelAndDispose(sources);
        }

        private static void CancelAndDispose(List<CancellationTokenSource> sources)
        {
            foreach (var source in sources)
            {
                source.Cancel();
                source.Dispose();
            }
        }
    }
}
