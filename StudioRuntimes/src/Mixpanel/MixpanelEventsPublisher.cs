/*
 * Drains stored analytics events from the database to the public API in batches. A background loop
 * started by StartListeningForNewMixpanelEvents calls SendEvents, waits the configured interval,
 * and repeats until its token is cancelled. SendEvents can also be called directly for a one-off
 * drain. Each batch is read from the database queue, wrapped in one batch input and posted, then
 * handed back to the database with a success flag. RmpMixPanelInputWithUID pairs a stored event
 * with its database id.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalvorixTeams.models.inputs;
using JalvorixTeams;

namespace StudioRuntimes.Mixpanel {
    public class MixpanelEventsProcessor {
        private CancellationTokenSource? _cancellationTokenSource;
        private readonly MixpanelDatabase _mixpanelPersistence;
        private readonly IPublicApi _publicApi;
        private readonly TimeSpan _intervalBetweenChecks;
        private readonly int _batchSize;
        private readonly ILogger _logger;
        /// <summary>
        /// True only while a token source exists and is not cancelled; after Stop sets it to null,
        /// the comparison with false yields false.
        /// </summary>
        public bool IsListeningForNewEvents { get => _cancellationTokenSource?.IsCancellationRequested == false; }
        private readonly object _workerLock = new();

        public MixpanelEventsProcessor(MixpanelDatabase mixpanelPersistence, IPublicApi publicApi, TimeSpan intervalBetweenChecks, int batchSize = 50, ILogger logger = null) {
            _mixpanelPersistence = mixpanelPersistence;
            _publicApi = publicApi;
            _logger = logger;
            _batchSize = batchSize;
            _intervalBetweenChecks = intervalBetweenChecks;
        }

        /// <summary>
        /// Stopping first cancels any running loop, so this instance runs only the newest loop.
        /// Monitor locks are reentrant, so the nested lock in StopListeningForNewMixpanelEvents
        /// does not deadlock.
        /// </summary>
        public void StartListeningForNewMixpanelEvents() {
            lock (_workerLock) {
                this.StopListeningForNewMixpanelEvents();
                this.ListenForNewMixpanelEvents();
            }
        }

        public void StopListeningForNewMixpanelEvents() {
            lock (_workerLock) {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = null;
            }
        }

        private void ListenForNewMixpanelEvents() {
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSource.Token;
            // The task is not awaited. Cancellation during the delay raises
            // OperationCanceledException, which is swallowed so that the while check ends the
            // loop. Any other exception is logged, and the loop goes straight to the next pass
            // without that delay.
            _ = Task.Run(async () => {
                while (!token.IsCancellationRequested) {
                    try {
                        await SendEvents(token);
                        await Task.Delay(_intervalBetweenChecks, token);
                    } catch (OperationCanceledException) {
                        // Task was cancelled, exit silently
                    } catch (Exception ex) {
                        _logger?.Error(ex, "Worker thread threw exception");
                    }
                }
            });
        }

        internal async Task SendEvents(CancellationToken cancellationToken = default) {
            // The queue is refilled from the database only when it is empty, once per call. The
            // loop then posts batches of up to _batchSize until the queue is empty or cancellation
            // is requested.
            if (!_mixpanelPersistence.QueueHasEventsStored()) await _mixpanelPersistence.RefreshQueueFromDatabase(200, cancellationToken);

            while (_mixpanelPersistence.QueueHasEventsStored() && !cancellationToken.IsCancellationRequested) {
                var trackingEvents = await _mixpanelPersistence.GetFirstEventsFromQueue(_batchSize);
                // The array is sized from what was actually returned, so a final batch of 12
                // events yields a 12-element input rather than 50.
                var mpInputs = new RmpMixpanelInput[trackingEvents.Count];

                for (int i = 0; i < trackingEvents.Count; i++) {

                    var eventData = trackingEvents[i];
                    mpInputs[i] = eventData.rmpMixPanelInput;
                }

                var input = new RmpBatchEventInput {
                    events = mpInputs
                };

                try {
                    // This resolves to the private overload that posts the batch input, not to
                    // this method.
                    var wasSuccessful = await SendEvents(input);

                    await HandleBatchEventsPostResult(trackingEvents, wasSuccessful);
                } catch (Exception ex) {
                    // Did not succeed due to connection issue, will try again next batch
                    _logger?.Verbose(ex, "Failed to send events.");
                    // A post that throws is treated like a rejected one, so false is passed to the
                    // database.
                    await HandleBatchEventsPostResult(trackingEvents, false);
                }
            }
        }

        private async Task<bool> SendEvents(RmpBatchEventInput input) {
            var response = await _publicApi.TrackEvents(input);
            return response;
        }

        private async Task HandleBatchEventsPostResult(List<RmpMixPanelInputWithUID> trackingEvents, bool success) {
           await  _mixpanelPersistence.RemoveEvents(trackingEvents, success);
        }
    }

    public class RmpMixPanelInputWithUID {
        public long Id { get; }
        public RmpMixpanelInput rmpMixPanelInput { get; }

        public RmpMixPanelInputWithUID(long id, RmpMixpanelInput input) {
            this.Id = id;
            this.rmpMixPanelInput = input;
        }
    }
}
