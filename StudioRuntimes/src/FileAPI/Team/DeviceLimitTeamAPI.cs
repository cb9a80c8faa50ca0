/*
 * Extends TeamAPI so that team selection and sign-in react to a device limit manager. The
 * constructor subscribes to three manager events and Dispose unsubscribes them. A revoke request,
 * or a change that leaves a different active device, signs the current user out. A full-team
 * sign-in frees a device slot and then selects the team. SelectTeam asks the manager for access
 * when online and continues to the base selection only when access is granted or could not be
 * checked.
 */
using StudioRuntimes.Login;
using JalvorixTeams.models;
using System;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.Managers;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;

namespace StudioRuntimes.FileAPI.Team
{
    public class DeviceLimitTeamAPI : TeamAPI
    {
        private readonly ILogger _logger;
        private readonly ILoginAPI _loginAPI;
        private readonly IInternetConnectivityManager _connectivityManager;

        internal IDeviceLimitManager deviceLimitManager { get; private set; }
        public DeviceLimitTeamAPI(ILogger logger, ITeamPersistence teamPersistence, IDeviceLimitManager deviceLimitManager, ILoginAPI loginApi, IInternetConnectivityManager connectivityManager) : base(logger, teamPersistence)
        {
            _logger = logger.ForContext<DeviceLimitTeamAPI>();
            this.deviceLimitManager = deviceLimitManager;
            this.deviceLimitManager.onSignInTeamIsFull += DeviceLimitManager_onSignInTeamIsFull;
            this.deviceLimitManager.onDeviceAccessChanges += DeviceLimitManager_onDeviceAccessChanges;
            this.deviceLimitManager.onRevokeDeviceRequest += DeviceLimitManager_onRevokeDeviceRequest;
            _loginAPI = loginApi;
            _connectivityManager = connectivityManager;
        }

        /// <summary>
        /// Unsubscribing stops the manager from calling handlers on a disposed instance and from
        /// holding a reference to it.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            deviceLimitManager.onSignInTeamIsFull -= DeviceLimitManager_onSignInTeamIsFull;
            deviceLimitManager.onDeviceAccessChanges -= DeviceLimitManager_onDeviceAccessChanges;
            deviceLimitManager.onRevokeDeviceRequest -= DeviceLimitManager_onRevokeDeviceRequest;
        }

        private void DeviceLimitManager_onRevokeDeviceRequest(object sender, RmpRevokeDeviceRequest e)
        {
            // Events for other users are ignored.
            if (e.user_id != _loginAPI.user.userId) return;
            _loginAPI.SignOut();
        }



        private void DeviceLimitManager_onDeviceAccessChanges(object sender, RmpUserDevices e)
        {
            if (e.user_id != _loginAPI.user.userId) return;
            var device = deviceLimitManager.GetActiveUserDevice();
            // Signs out only when an active device exists and its device_id differs from
            // mostReliableMacAddress. A null device keeps the session.
            if (device != null && deviceLimitManager.mostReliableMacAddress != device.device_id)
            {
                _loginAPI.SignOut();
            }
        }

        /// <summary>
        /// This handler is async void, so the catch below is the only place its exceptions are
        /// handled. The steps run in order: sanitize the device list, request access for e.team_id,
        /// set the logged-in user, then call base.SelectTeam directly so the device-limit check in
        /// the override does not run again.
        /// </summary>
        private async void DeviceLimitManager_onSignInTeamIsFull(object sender, RmpUserDevices e)
        {
            try
            {
                await deviceLimitManager.SanitizeUserDevicesList(_loginAPI.user.userId, e);
                await deviceLimitManager.InvokeDeviceAccess(e.team_id);
                SetLoggedInUser(_loginAPI.user.userId);
                await base.SelectTeam(e.team_id);
            }
            catch (System.Exception ex)
            {
                Logger.GetLogger<DeviceLimitTeamAPI>().Error(ex, ex.Message);
            }
        }

        public override async Task<bool> SelectTeam(TeamId teamId)
        {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));

            var selectTeamEntryProgressor = new StudioRuntimeTask("Loading selected team", StudioRuntimeTaskId.SelectingTeam);

            progressors.Add(selectTeamEntryProgressor);

            // Defaults to true so that offline use, or an exception from HandleSelectTeam, still
            // goes on to the base selection. Only an explicit false from the manager blocks it.
            bool invokedAccess = true;
            try
            {
                if (_connectivityManager.hasInternetConnectivity)
                {
                    invokedAccess = await deviceLimitManager.HandleSelectTeam(teamId);
                }
                else
                {
                    _logger.Information("No internet connectivity - deviceLimitManager.HandleSelectTeam is not called");
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger<DeviceLimitTeamAPI>().Warning(ex, "Failed to handle team selection");
            }

            if (invokedAccess)
            {
                selectTeamEntryProgressor.Report(0.4f);
                invokedAccess = await base.SelectTeam(teamId);
            }

            // The progressor reaches 1 and is removed whether or not access was granted.
            selectTeamEntryProgressor.Report(1f);
            progressors.Remove(selectTeamEntryProgressor);

            return invokedAccess;
        }

    }
}
