/*
 * Times a labelled span and writes the result to the debug log. The constructor starts timing by
 * default. Start, or Restart with a new message, times again from zero, and Stop logs the message
 * with the elapsed milliseconds. The underlying Stopwatch is created on the first Start.
 */
using Serilog;
using System.Diagnostics;
using Entities.Abstractions.Helper;

namespace Entities.Helper.Debugging
{
    public class EntityStopwatch
    {
        private readonly ILogger _logger;

        public long elapsedMS => systemStopwatch.ElapsedMilliseconds;

        private Stopwatch systemStopwatch;
        private string message;

        public EntityStopwatch(string message, bool start = true)
        {
            this.message = message;
            _logger = Logger.GetLogger().ForContext<EntityStopwatch>();
            
            if (start)
            {
                Start();
            }
        }

        /// <summary>
        /// Starts the stopwatch.
        /// </summary>
        public void Start()
        {
            if (systemStopwatch == null)
            {
                systemStopwatch = new Stopwatch();
            }

            // Restart clears the elapsed time, so each Start measures from zero and never adds to
            // an earlier span.
            systemStopwatch.Restart();
        }
        public void Restart(string message)
        {
            this.message = message;
            Start();
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void Stop()
        {
            if (systemStopwatch != null)
            {
                systemStopwatch.Stop();
                // Each call to Stop writes a log entry. Calling it again without a Start logs the
                // same elapsed value again.
                _logger.Debug("{Message} | took: {ElapsedMilliseconds}ms", message, systemStopwatch.ElapsedMilliseconds);
            }
        }
    }
}
