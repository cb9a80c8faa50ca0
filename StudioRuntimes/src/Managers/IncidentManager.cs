/*
 * Tracks service incidents and scheduled maintenances and picks one of them as the active status
 * event to show. Initialize loads both lists concurrently, sorts them by time and makes the
 * choice. After SubscribeToIncidents, each pushed incident is appended and the choice is made
 * again. Listeners of onActiveStatusEventUpdated are notified only when a choice is found, and
 * Dispose unsubscribes before disposing the API client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Helper;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeamsUtil.Extensions;
using Serilog;

namespace StudioRuntimes.Managers
{
    public class IncidentManager : IIncidentManager, IDisposable
    {
        public event EventHandler<IStatusEvent> onActiveStatusEventUpdated;
        public IStatusEvent ActiveStatusEvent { get; private set; }

        private readonly RmpPublicApi _rmpPublicApi;
        private readonly ILogger _logger;

        /// <summary>
        /// Start empty so UpdateActiveStatusEvent works on empty lists before Initialize has run.
        /// </summary>
        private List<RmpIncident> _rmpIncidentList = new List<RmpIncident>();
        private List<RmpMaintenance> _rmpMaintenanceList = new List<RmpMaintenance>();
        
        public IncidentManager(ILogger logger, AuthEnvironment env)
        {
            _logger = logger;
            _rmpPublicApi = new RmpPublicApi(_logger, env);
        }

        public async Task Initialize()
        {
            var incidents = ListIncidents();
            var maintenances = ListMaintenances();
            
            // Both requests are started before either is awaited; each helper catches its own
            // errors and returns an empty list, so a failure in one does not stop the other.
            await Task.WhenAll(incidents, maintenances);
            
            _rmpIncidentList = await incidents;
            // Ascending by creation time, so the last entry is the newest incident.
            _rmpIncidentList.Sort((p1, p2) => p1.created_at.CompareTo(p2.created_at));
            
            _rmpMaintenanceList = await maintenances;
            _rmpMaintenanceList.Sort((p1, p2) => p1.time_start.CompareTo(p2.time_start));
            
            UpdateActiveStatusEvent();
        }
        
        public void Dispose()
        {
            UnsubscribeToIncidents();
            _rmpPublicApi.Dispose();
        }
        
        internal void SubscribeToIncidents()
        {
            _rmpPublicApi.SubscribeToIncidentEvents(RmpPublicApi_OnIncidentReceived)
                  .FireAndForgetExecute();
        }
        internal void UnsubscribeToIncidents()
        {
            _rmpPublicApi.UnsubscribeToIncidentEvents();
        }
        private void UpdateActiveStatusEvent()
        {
            // currently one type of event/incident can be happening before that incident is stopped and the next one starts.
            // we just want to show the lastest incident every time
            ActiveStatusEvent = null;
            
            // Any incident not of Info severity takes priority over maintenances; with no such
            // incident the maintenance check below runs.
            ActiveStatusEvent = _rmpIncidentList.LastOrDefault(incident => incident.Severity != RmpIncident.Severities.Info);
            if (ActiveStatusEvent != null)
            {
                onActiveStatusEventUpdated?.Invoke(this, ActiveStatusEvent);
                return;
            }

            // A maintenance counts while the current Unix time is in [notify_at, time_end): with
            // notify_at 1000 and time_end 2000, a time of 1500 matches and 2000 does not. Among
            // matches the earliest time_start wins; if none match, ActiveStatusEvent stays null
            // and no event is raised.
            ActiveStatusEvent = _rmpMaintenanceList
                                .Where(maintenance => TimeHelper.ToUnixTimeSeconds(DateTime.UtcNow) >= maintenance.notify_at &&
                                                      TimeHelper.ToUnixTimeSeconds(DateTime.UtcNow) < maintenance.time_end)
                                .FirstOrDefault();
            
            if (ActiveStatusEvent != null)
            {
                onActiveStatusEventUpdated?.Invoke(this, ActiveStatusEvent);
                return;
            }
        }
        private async Task<List<RmpIncident>> ListIncidents()
        {
            try
            {
                return await _rmpPublicApi.ListIncidents();
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to retrieve list of incidents");
            }

            return new List<RmpIncident>();
        }
        private async Task<List<RmpMaintenance>> ListMaintenances()
        {
            try
            {
                return await _rmpPublicApi.ListMaintenances();
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to retrieve list of maintenances");
            }

            return new List<RmpMaintenance>();
        }
        private void RmpPublicApi_OnIncidentReceived(RmpIncident incident)
        {
            // Received incidents are appended without re-sorting, so the latest one received
            // counts as the newest.
            _rmpIncidentList.Add(incident);
            UpdateActiveStatusEvent();
        }
    }
}
