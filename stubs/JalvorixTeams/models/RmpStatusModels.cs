// Stand-in for the cloud client library's service-status records (the library is not in this
// repository).
using JalvorixTeamsUtil.Extensions;

namespace JalvorixTeams.models
{
    public class RmpIncident : IStatusEvent
    {
        public enum Severities
        {
            Info,
        }

        public Severities Severity { get; set; }

        /// <summary>Unix time in seconds.</summary>
        public long created_at { get; set; }
    }

    /// <summary>A maintenance window; times are Unix seconds, and it is shown from notify_at until time_end.</summary>
    public class RmpMaintenance : IStatusEvent
    {
        public long notify_at { get; set; }
        public long time_start { get; set; }
        public long time_end { get; set; }
    }
}
