using JalvorixTeamsUtil.Extensions;
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Tracks service status events. Initialize must complete before ActiveStatusEvent is
    /// meaningful.
    /// </summary>
    public interface IIncidentManager : IDisposable
    {
        /// <summary>
        /// Provides events from the time they're fired to the time they're considered no longer active (e.g. expired).
        /// </summary>
        event EventHandler<IStatusEvent> onActiveStatusEventUpdated;
        /// <summary>
        /// Null when no status event is active.
        /// </summary>
        IStatusEvent ActiveStatusEvent { get; }

        Task Initialize();
    }
}
