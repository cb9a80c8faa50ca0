/*
 * Declares team device-access management: events for a team that is full at sign-in, for revoke
 * requests and for access changes, plus queries for the current, active and user devices. Revoke,
 * refresh, team selection and list cleanup run asynchronously per team or user. Subscribing to and
 * unsubscribing from access events are separate calls, and the manager is disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes
{
    public interface IDeviceLimitManager : IDisposable
    {
        event EventHandler<RmpUserDevices> onSignInTeamIsFull;
        event EventHandler<RmpRevokeDeviceRequest> onRevokeDeviceRequest;
        event EventHandler<RmpUserDevices> onDeviceAccessChanges;
        string mostReliableMacAddress { get; }
        RmpDevice GetCurrentDevice();
        List<RmpDevice> GetUserDevices();
        /// <summary>
        /// Revoking access and requesting a revoke are separate operations; each reports success as
        /// a bool.
        /// </summary>
        Task<bool> RevokeDeviceAccess(TeamId teamId, string deviceId);
        Task<bool> RevokeDeviceRequest(TeamId teamId, string deviceId);
        Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId);
        void UnsubscribeToDeviceAccessEvents();
        void SubscribeToDeviceAccessEvents();
        RmpDevice GetActiveUserDevice();
        Task<bool> HasUserOtherDevicesConnected();
        Task<List<RmpUserDevices>> RefreshUserDevicesList(TeamId teamId);
        Task RevokeCurrentDevice(TeamId teamId);
        Task<bool> HandleSelectTeam(TeamId teamId);
        Task SanitizeUserDevicesList(UserId userId, RmpUserDevices newUserDevices);
    }
}
