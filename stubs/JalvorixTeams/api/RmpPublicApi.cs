// Stand-in for the cloud client library's public (signed-out) service: service status and analytics
// (the library is not in this repository). It reaches no network (see ApiClientBase).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.inputs;
using Serilog;

namespace JalvorixTeams
{
    public interface IPublicApi
    {
        /// <summary>Sends a batch of analytics events; true when the service took them.</summary>
        Task<bool> TrackEvents(RmpBatchEventInput input);
    }

    public class RmpPublicApi : ApiClientBase, IPublicApi
    {
        public RmpPublicApi(ILogger logger, AuthEnvironment environment) : base(logger, environment)
        {
        }

        public Task<bool> TrackEvents(RmpBatchEventInput input) => Offline<bool>();
        public Task<List<RmpIncident>> ListIncidents() => Offline<List<RmpIncident>>();
        public Task<List<RmpMaintenance>> ListMaintenances() => Offline<List<RmpMaintenance>>();
        public Task<bool> SubscribeToIncidentEvents(Action<RmpIncident> onIncident) => NotSubscribed();
        public void UnsubscribeToIncidentEvents() { }
    }
}
