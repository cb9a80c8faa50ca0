/*
 * Tracks whether an HTTP GET to a configured host succeeds and raises
 * onInternetConnectivityChanged when that result changes. CreateAndStartAsync runs one check to
 * set the initial state, then starts a background loop with Task.Run that polls at the online
 * interval or the shorter offline interval. A flip is confirmed by re-checking every 50 ms for up
 * to DurationToCheckBetweenStatesMS before it is reported, so one failed request does not toggle
 * the state. Restarting increments a generation counter so that older loops exit.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Jalvorix.Configuration;
using Serilog;


namespace StudioRuntimes.Managers
{
    public class InternetConnectivityManager : IInternetConnectivityManager, IDisposable
    {
        const string WEB_HOST = "https://ping.connectivity.example/";

        /// <summary>
        /// Defaults in milliseconds, used by Configuration when no value is supplied: 60 s online
        /// polling, 5 s offline polling, a 1.5 s confirmation window and a 40 s request timeout.
        /// </summary>
        const int CHECK_INTERVAL_MS = 60 * 1000;
        const int CHECK_INTERVAL_WHEN_OFFLINE_MS = 5 * 1000;
        const int DURATION_TO_CHECK_BETWEEN_STATES_MS = 1500;
        const int REQUEST_TIMEOUT_MS = 40 * 1000;

        bool _isCheckingForInternetConnectivity;
        /// <summary>
        /// Each loop captures the value it incremented and keeps running only while that value is
        /// still current, so a restart retires older loops after their current delay. volatile
        /// makes writes from the starting thread visible to the loop threads.
        /// </summary>
        volatile int _loopGeneration;
        readonly ILogger _logger;
        readonly HttpClient _httpClient;
        readonly Configuration _configuration;

        public event EventHandler<bool> onInternetConnectivityChanged;

        public bool hasInternetConnectivity { get; private set; }

        public static async Task<IInternetConnectivityManager> CreateAndStartAsync(ILogger logger, Configuration configuration)
        {
            var manager = new InternetConnectivityManager(logger, configuration);
            // Awaiting here means hasInternetConnectivity is already set when the caller receives
            // the manager.
            manager.hasInternetConnectivity = await manager.CheckForInternetConnectivityAsync();
            manager.StartCheckingForInternetConnectivityChange();
            return manager;
        }

        [Obsolete("Use CreateAndStartAsync")]
        public static IInternetConnectivityManager CreateAndStart(int checkEveryIntervalMS = CHECK_INTERVAL_MS)
        {
            // This path skips the awaited first check, so hasInternetConnectivity stays false
            // until the loop's first request finishes.
            var connectivityManager = new InternetConnectivityManager(Logger.GetLogger(), new Configuration(checkEveryIntervalMS: checkEveryIntervalMS));
            connectivityManager.StartCheckingForInternetConnectivityChange();
            return connectivityManager;
        }

        private InternetConnectivityManager(ILogger logger, Configuration configuration)
        {
            _logger = logger.ForContext<InternetConnectivityManager>();
            _configuration = configuration;
            // A request that exceeds the timeout throws, and CheckForInternetConnectivityAsync
            // turns that into false.
            _httpClient = HttpClientHelper.CreateMonoSafeHttpClient(TimeSpan.FromMilliseconds(configuration.RequestTimeoutMS));
        }

        public void StartCheckingForInternetConnectivityChange()
        {
            // Stopping only clears the flag. An earlier loop that is still sleeping ends once it
            // sees that a newer loop has been started.
            StopCheckingForInternetConnectivityChange();
            StartCheckingForInternetConnectivityChangeTask();
        }

        public void StopCheckingForInternetConnectivityChange()
        {
            _isCheckingForInternetConnectivity = false;
        }

        void StartCheckingForInternetConnectivityChangeTask()
        {
            _isCheckingForInternetConnectivity = true;
            int generation = ++_loopGeneration;
            Task.Run(async () =>
            {
                // The loop's first result is stored directly and raises no event.
                hasInternetConnectivity = await CheckForInternetConnectivityAsync();
                while (_isCheckingForInternetConnectivity && generation == _loopGeneration)
                {
                    
                    bool internetConnectivity = await CheckForInternetConnectivityAsync();
                    if(!hasInternetConnectivity.Equals(internetConnectivity))
                    {
                        var timeStarted = TimeHelper.Now();
                        // With the default 1500 ms window, an online manager that sees one failure
                        // re-checks every 50 ms. Any success within the window ends the loop with
                        // no change; otherwise offline is reported. Each request can take up to
                        // the request timeout, so the window can run longer than configured.
                        while(!hasInternetConnectivity.Equals(internetConnectivity))
                        {
                            internetConnectivity = await CheckForInternetConnectivityAsync();
                            if(TimeHelper.GetTimeDiffInMilliseconds(timeStarted) > _configuration.DurationToCheckBetweenStatesMS)
                            {
                                break;
                            }
                            await Task.Delay(50);
                        }
                        if (!hasInternetConnectivity.Equals(internetConnectivity))
                        {
                            // Exceptions thrown by event handlers are logged instead of ending the
                            // background loop.
                            try
                            {
                                ChangeConnectivityState(internetConnectivity);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, "Failed to propagate ChangeConnectivityState");
                            }
                        }
                    }
                    // Math.Min keeps the offline interval from exceeding the online one. With the
                    // defaults this waits 60000 ms while online and 5000 ms while offline.
                    await Task.Delay(hasInternetConnectivity ? _configuration.CheckEveryIntervalMS : Math.Min(_configuration.CheckIntervalWhenOfflineMS, _configuration.CheckEveryIntervalMS));
                }
            });
        }

        /// <summary>
        /// Only clears the flag, so the loop exits at its next condition check after the current
        /// delay.
        /// </summary>
        public void Dispose()
        {
            StopCheckingForInternetConnectivityChange();
        }

        async Task<bool> CheckForInternetConnectivityAsync()
        {
            try
            {
                // Any non-success status counts as offline, and network errors or timeouts are
                // caught and also return false.
                return (await _httpClient.GetAsync(_configuration.Host)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the background loop's thread, so handlers are not called on the thread that
        /// created the manager.
        /// </summary>
        void ChangeConnectivityState(bool state)
        {
            hasInternetConnectivity = state;
            onInternetConnectivityChanged?.Invoke(this, hasInternetConnectivity);
            _logger.Information($"Internet connection state changed, is connected: {hasInternetConnectivity}");
        }


        public class Configuration
        {
            public Configuration(string host = WEB_HOST, int checkEveryIntervalMS = CHECK_INTERVAL_MS, int checkIntervalWhenOfflineMS = CHECK_INTERVAL_WHEN_OFFLINE_MS, int durationToCheckBetweenStatesMS = DURATION_TO_CHECK_BETWEEN_STATES_MS, int requestTimeoutMS = REQUEST_TIMEOUT_MS)
            {
                CheckIntervalWhenOfflineMS = checkIntervalWhenOfflineMS;
                Host = host;
                CheckEveryIntervalMS = checkEveryIntervalMS;
                DurationToCheckBetweenStatesMS = durationToCheckBetweenStatesMS;
                RequestTimeoutMS = requestTimeoutMS;
            }

            /// <summary>
            /// Reads each value under a "prefix:Name" key and falls back to the matching default.
            /// </summary>
            public static Configuration Get(ISettings settings, string prefix)
            {
                return new Configuration(
                    settings.GetValue($"{prefix}:Host",WEB_HOST),
                    settings.GetValue($"{prefix}:CheckEveryIntervalMS", CHECK_INTERVAL_MS),
                    settings.GetValue($"{prefix}:CheckIntervalWhenOfflineMS", CHECK_INTERVAL_WHEN_OFFLINE_MS),
                    settings.GetValue($"{prefix}:DurationToCheckBetweenStatesMS", DURATION_TO_CHECK_BETWEEN_STATES_MS),
                    settings.GetValue($"{prefix}:RequestTimeoutMS", REQUEST_TIMEOUT_MS)
                );
            }

            public string Host { get; }
            public int CheckEveryIntervalMS { get; }
            public int CheckIntervalWhenOfflineMS { get; }
            public int DurationToCheckBetweenStatesMS { get; }
            public int RequestTimeoutMS { get; }
        }
    }
}
