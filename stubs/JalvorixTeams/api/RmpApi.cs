// Stand-in for the cloud client library's RmpApi (the library is not in this repository): teams'
// licences, trials and the devices a user is signed in on. It reaches no network (see ApiClientBase),
// so no licence, trial or device seat is ever granted.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using Serilog;

namespace JalvorixTeams
{
    public class RmpApi : ApiClientBase
    {
        public RmpApi(ILogger logger, AuthEnvironment environment) : base(logger, environment)
        {
        }

        /// <summary>Drops what was cached for the previous user; this client caches nothing.</summary>
        public void InvalidateUserLevelCache()
        {
        }

        public Task<List<RmpTeam>> ListMyTeamsWithLicenses() => Offline<List<RmpTeam>>();
        public Task<List<RmpUser>> GetTeamDetails(TeamId teamId) => Offline<List<RmpUser>>();
        public Task<RmpTeamLicense> GetTeamLicense(TeamId teamId) => Offline<RmpTeamLicense>();
        public Task<RmpTrialSubscription> StartS2TrialSubscriptions(TeamId teamId) => Offline<RmpTrialSubscription>();
        public Task<List<string>> GetUsedTrials() => Offline<List<string>>();
        public Task<List<string>> GetUsedTeamTrials(TeamId teamId) => Offline<List<string>>();

        public Task<List<RmpUserDevices>> ListUserDevices(TeamId teamId) => Offline<List<RmpUserDevices>>();
        public Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId, string deviceId, string deviceName) => Offline<RmpUserDevices>();
        public Task<RmpUserDevices> RevokeDeviceAccess(TeamId teamId, string deviceId) => Offline<RmpUserDevices>();
        public Task<RmpRevokeDeviceRequest> RevokeDeviceRequest(TeamId teamId, string deviceId) => Offline<RmpRevokeDeviceRequest>();

        public Task<bool> SubscribeToRevokeDeviceRequests(UserId userId, string deviceId, Action<RmpRevokeDeviceRequest> onRequest) => NotSubscribed();
        public Task<bool> SubscribeToDeviceAccessChanges(UserId userId, Action<RmpUserDevices> onChange) => NotSubscribed();
        public void UnsubscribeToRevokeDeviceRequests(UserId userId, string deviceId) { }
        public void UnsubscribeToDeviceAccessChanges(UserId userId) { }
    }
}
