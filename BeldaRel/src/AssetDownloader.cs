/*
 * Downloads remote assets into byte buffers or files, sending either the current user session's
 * access token or an empty token. Requests on the queued path go into a concurrent queue. One
 * long-lived thread-pool worker, started by the constructor, drains that queue in batches and runs
 * up to four downloads at once, completing the task each caller holds. The direct methods skip the
 * queue and return the transfer task itself. Dispose cancels the shared token, which ends the
 * worker loop and fails every entry still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Helper;
using Entities.Persistence.Serializer;
using JalvorixTeams;
using JalvorixTeams.models.auth;
using JalvorixTeamsUtil;
using Serilog;

namespace BeldaRel
{
    public class AssetDownloader : IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        // Taken before the worker starts: Dispose may dispose the source before the worker reads it.
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Tells the worker that the queue has new entries. Each enqueue sets it, and the worker
        /// resets it before draining, so an entry added during a batch still wakes the next pass.
        /// </summary>
        private readonly ManualResetEventSlim _resetEvent = new ManualResetEventSlim(false);
        private readonly ConcurrentQueue<DownloadItemEntry> _queue = new ConcurrentQueue<DownloadItemEntry>();

        /// <summary>
        /// Read when each request is built, so SetUserSession affects only later requests; queued
        /// entries keep the token they captured at enqueue time.
        /// </summary>
        private UserSession _userSession;
        private ILogger _logger;

        public AssetDownloader(ILogger logger, UserSession userSession)
        {
            _logger = logger.ForContext<AssetDownloader>();
            _userSession = userSession;
            _cancellationToken = _cancellationTokenSource.Token;

            // The worker receives this instance as its state and runs until the token from
            // _cancellationTokenSource is cancelled.
            ThreadPool.QueueUserWorkItem(DownloaderWorker, this);
        }

        public void Dispose()
        {
            // Cancelling first lets the worker leave its wait and its loop, then fail what
            // remains.
            _cancellationTokenSource.Cancel();
            _resetEvent.Dispose();
            _cancellationTokenSource.Dispose();
        }

        private static IDataSerializer assetSerializer { get; } = new HeaderLZ4MessagePackDataSerializer();


        public void SetUserSession(UserSession userSession)
        {
            _userSession = userSession;
        }

        /// <summary>
        /// Skips the queue: the download runs directly under a Unique-type token source from
        /// CancellationTokenSourceProvidersManager, and the bytes are deserialized into T. The
        /// access token is read when the action runs, not when this method is called.
        /// </summary>
        public Task<T> DownloadAssetWithSessionAccessTokenAsync<T>(string assetUrl) where T : class
        {
            return CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken<T>(
                                                              async tokenSource =>
                                                              {
                                                                  var content = await FileTransfer.DownloadToBuffer(assetUrl, _userSession.accessToken, tokenSource.Token);
                                                                  return assetSerializer.Deserialize<T>(content);
                                                              }, CancellationTokenSourceTypes.Unique);
        }

        /// <summary>
        /// Uses the queue with the session token, under a Download-type token source;
        /// MotionLibraryManager calls CancelAndDispose for that type before each search.
        /// </summary>
        public Task<byte[]> DownloadAssetAsync(string assetUrl)
        {
            return CancellationTokenSourceProvidersManager.RunAsyncActionWithCancellationToken(
                                                              action: tokenSource => EnqueueDownloadFileFromUrlAsync(assetUrl, tokenSource.Token, true),
                                                              cancellationTokenSourceType: CancellationTokenSourceTypes.Download);

        }

        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, bool useSessionAccessToken = false)
        {
            return DownloadFileFromUrlAsync(fileUrl, CancellationToken.None, useSessionAccessToken);
        }

        /// <summary>
        /// Not async, so a missing session or an invalid URL throws at the call itself instead of
        /// faulting the returned task. Without useSessionAccessToken an empty string is sent as the
        /// token.
        /// </summary>
        public Task<byte[]> DownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken, bool useSessionAccessToken = false)
        {
            if (_userSession == null)
            {
                throw new InvalidOperationException(nameof(_userSession));
            }

            if (!WebUtilities.IsUrlValid(fileUrl))
            {
                throw new ArgumentException($"URL for Library Thumbnail Download is not valid: {fileUrl}");
            }

            var authToken = useSessionAccessToken ? _userSession.accessToken : "";

            return FileTransfer.DownloadToBuffer(fileUrl, authToken, cancellationToken);
        }

        /// <summary>
        /// Same checks and token choice as DownloadFileFromUrlAsync, but the transfer waits in the
        /// queue for the worker instead of starting now.
        /// </summary>
        public Task<byte[]> EnqueueDownloadFileFromUrlAsync(string fileUrl, CancellationToken cancellationToken, bool useSessionAccessToken = false)
        {
            if (_userSession == null)
            {
                throw new InvalidOperationException(nameof(_userSession));
            }

            if (!WebUtilities.IsUrlValid(fileUrl))
            {
                throw new ArgumentException($"URL for Library Thumbnail Download is not valid: {fileUrl}");
            }

            var authToken = useSessionAccessToken ? _userSession.accessToken : "";

            return EnqueueDownloadToBuffer(fileUrl, authToken, cancellationToken);
        }

        public Task DownloadAndSaveToFileAsync(string downloadUrl, string folderPath, string fileName, bool useAccessToken)
        {
            if (_userSession == null)
            {
                throw new InvalidOperationException(nameof(_userSession));
            }

            var fullPath = $"{folderPath}{Path.DirectorySeparatorChar}{fileName}";

            // Rejects names that escape folderPath. Example: folderPath "/data/lib" and fileName
            // "../x.fbx" resolve to "/data/x.fbx", which does not start with "/data/lib/", so
            // ArgumentException is thrown. The separator appended to the base stops
            // "/data/lib2/x.fbx" from passing as inside "/data/lib".
            var basePath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(fullPath).StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new ArgumentException($"File name is not valid: {fileName}", nameof(fileName));
            }

            // Creates the folder and any missing parents before the download writes the file;
            // existing folders are left as they are.
            Directory.CreateDirectory(folderPath);

            return FileTransfer.Download(downloadUrl, fullPath, useAccessToken ? _userSession.accessToken : "");
        }

        private Task<byte[]> EnqueueDownloadToBuffer(string url, string authenticationToken, CancellationToken cancellationToken)
        {
            var queueItem = new DownloadItemEntry(url, authenticationToken, cancellationToken);

            _queue.Enqueue(queueItem);
            _resetEvent.Set();

            return queueItem.Task;
        }

        private static void DownloaderWorker(object state)
        {
            if (!(state is AssetDownloader queueInstance))
            {
                return;
            }

            var mainCancellationToken = queueInstance._cancellationToken;
            var items = new List<DownloadItemEntry>();

            while (!mainCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Reset comes before draining: an entry enqueued after this point sets the
                    // event again, so the Wait below returns at once and the next pass picks the
                    // entry up. Resetting after the drain could erase that signal and leave the
                    // entry waiting.
                    queueInstance._resetEvent.Reset();

                    // A fresh list each pass; after the loop ends this variable still holds the
                    // last batch, which the code after the loop checks for unfinished entries.
                    items = new List<DownloadItemEntry>();
                    while (queueInstance._queue.TryDequeue(out var data))
                    {
                        items.Add(data);
                    }

                    queueInstance._logger.Debug("Downloading {Items}", items.Count);

                    // At most four transfers run at a time; for example, ten queued entries never
                    // have more than four in flight. Cancelling the main token stops new entries
                    // from starting and makes ForEach throw OperationCanceledException, which the
                    // outer catch handles.
                    Parallel.ForEach(items, new ParallelOptions { CancellationToken = mainCancellationToken, MaxDegreeOfParallelism = 4 },
                                     data =>
                                     {
                                         try
                                         {
                                             queueInstance._logger.Debug("Downloading {ItemUrl}", data.Url);

                                             var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(mainCancellationToken,
                                                                                                                     data.CancellationToken);
                                             // Blocks this pool thread until the transfer ends, so
                                             // the parallelism limit bounds real concurrent
                                             // transfers.
                                             data.SetResult(FileTransfer.DownloadToBuffer(data.Url, data.AuthenticationToken, linkedTokenSource.Token)
                                                                        .GetAwaiter().GetResult());

                                             queueInstance._logger.Debug("Item {ItemUrl} completed.", data.Url);
                                         }
                                         catch (OperationCanceledException ex)
                                         {
                                             // The cancellation counts as the caller's only when
                                             // its own token is cancelled. If disposal or anything
                                             // else caused it, the task is faulted with the
                                             // exception instead.
                                             if (data.CancellationToken.IsCancellationRequested)
                                             {
                                                 data.SetCanceled();

                                                 queueInstance._logger.Information("Item {ItemUrl} canceled.", data.Url);
                                             }
                                             else
                                             {
                                                 data.SetException(ex);

                                                 queueInstance._logger.Error(ex, "Item {ItemUrl} failed.", data.Url);
                                             }
                                         }
                                         catch (Exception ex)
                                         {
                                             data.SetException(ex);

                                             queueInstance._logger.Error(ex, "Item {ItemUrl} failed.", data.Url);
                                         }
                                     });

                    queueInstance._logger.Debug("Done Downloading ... Waiting.");

                    // Sleeps until the next enqueue. Disposal cancels the wait with
                    // OperationCanceledException, which is caught below and ends the loop because
                    // the token is now cancelled.
                    queueInstance._resetEvent.Wait(mainCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Wait cancel
                }
                catch (Exception ex)
                {
                    queueInstance._logger.Error(ex, "An error has occurred on AssetDownloader Worker thread");

                    // Pauses one second after an unexpected error before the next pass, so a
                    // repeating error does not spin the thread.
                    Thread.Sleep(TimeSpan.FromMilliseconds(1000));
                }
            }

            // Disposed: the entries of the last batch that never started and those still queued
            // fail like the downloads that disposal stopped, so no caller waits forever.
            while (queueInstance._queue.TryDequeue(out var data))
            {
                items.Add(data);
            }

            foreach (var data in items)
            {
                // A TaskCompletionSource can be completed only once, so entries already finished
                // in the batch are skipped.
                if (!data.Task.IsCompleted)
                {
                    data.SetException(new OperationCanceledException(mainCancellationToken));
                }
            }
        }


        /// <summary>
        /// Links one queued request to the task returned to its caller; each entry is completed
        /// exactly once by the worker, on disposal too.
        /// </summary>
        private sealed class DownloadItemEntry
        {
            private readonly TaskCompletionSource<byte[]> _taskCompletionSource;

            public string Url { get; }
            public string AuthenticationToken { get; }
            public CancellationToken CancellationToken { get; }
            public Task<byte[]> Task => _taskCompletionSource.Task;

            internal void SetResult(byte[] result)
            {
                _taskCompletionSource.SetResult(result);
            }

            internal void SetCanceled()
            {
                _taskCompletionSource.SetCanceled();
            }

            internal void SetException(Exception exception)
            {
                _taskCompletionSource.SetException(exception);
            }

            public DownloadItemEntry(string url, string authenticationToken, CancellationToken cancellationToken)
            {
                Url = url;
                AuthenticationToken = authenticationToken;
                CancellationToken = cancellationToken;
                _taskCompletionSource = new TaskCompletionSource<byte[]>();
            }
        }
    }
}
