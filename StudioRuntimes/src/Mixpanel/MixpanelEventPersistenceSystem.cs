/*
 * Wires the analytics pipeline around one database: the publisher stores events, and the processor
 * posts stored events to the API on a timer. CreateAndSetupNewInstance builds the object and then
 * awaits SetupInstance, which creates the database before starting the processor's loop. Code that
 * uses the public constructor directly must call SetupInstance itself. Disposing only stops the
 * loop.
 */
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using JalvorixTeams;

namespace StudioRuntimes.Mixpanel {
    public class MixpanelEventPersistenceSystem : IDisposable {
        public MixpanelEventPublisherWithPersistence publisher { get; private set; }

        public MixpanelEventsProcessor processor { get; private set; }

        public MixpanelDatabase databaseManager { get; private set; }

        private const double DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS = 5000;

        public static async Task<MixpanelEventPersistenceSystem> CreateAndSetupNewInstance(
            ILogger logger,
            string databasePath,
            JalvorixTeams.models.auth.AuthEnvironment environment,
            double intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS
        ) {
            // Zero or negative intervals fall back to 5000 ms; the constructor repeats this check
            // for callers that skip the factory.
            if (intervalBetweenChecksInMillis <= 0) {
                intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS;
            }

            MixpanelEventPersistenceSystem instance = new MixpanelEventPersistenceSystem(logger, databasePath, environment, intervalBetweenChecksInMillis);
            await instance.SetupInstance();

            return instance;
        }

        public MixpanelEventPersistenceSystem(
            ILogger logger,
            string databasePath,            
            JalvorixTeams.models.auth.AuthEnvironment environment,
            double intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS
        ) {
            if (intervalBetweenChecksInMillis <= 0) {
                intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS;
            }

            databaseManager = new MixpanelDatabase(databasePath, "MixpanelEvents.db3", true);
            publisher = new MixpanelEventPublisherWithPersistence(databaseManager);

            IPublicApi api = new RmpPublicApi(logger, environment);
            // The processor reads from the same database instance the publisher writes to, and
            // posts up to 50 events per request.
            processor = new MixpanelEventsProcessor(databaseManager, api, TimeSpan.FromMilliseconds(intervalBetweenChecksInMillis), 50, logger);
        }

        public async Task SetupInstance() {
            await databaseManager.CreateDatabaseIfNotExists();
            processor.StartListeningForNewMixpanelEvents();
        }

        /// <summary>
        /// Runs one drain pass with the caller's token, separately from the background loop.
        /// </summary>
        public async Task TryPostAllStoredEvents(CancellationToken cancellationToken) {
            await processor.SendEvents(cancellationToken);
        }

        public void Dispose() {
            processor.StopListeningForNewMixpanelEvents();
        }
    }
}
