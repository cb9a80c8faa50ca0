using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Connection;
using EntityMathematics;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;
using BeldaRel;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes
{
    /// <summary>
    /// Keeps the per-team device lists of the signed-in session in userDevicesList, signs this
    /// computer in to a team and revokes devices so the team's device_limit is respected.
    /// </summary>
    public class DeviceLimitManager : IDeviceLimitManager, IDisposable
    {
        private readonly Session _session;

        //Device limit properties
        public EventList<RmpUserDevices> userDevicesList { get; } = new EventList<RmpUserDevices>();
        public string mostReliableMacAddress { get; private set; }

        /// <summary>
        /// Only SignInLimitReached is retried: 5 retries spaced about 200 ms apart with jitter. Any
        /// other ApiException escapes on the first attempt.
        /// </summary>
        private readonly AsyncRetryPolicy _retryPolicy = Policy
            .Handle<ApiException>(e => e.Result == ApiException.ApiResult.SignInLimitReached)
            .WaitAndRetryAsync(Backoff.ConstantBackoff(TimeSpan.FromMilliseconds(200), 5, true));

        //devices that wasnt used in the last hour will be removed from the database.
        private const int TIME_BEFORE_INVOKED_DEVICE_IS_TIMED_OUT = 1;

        public event EventHandler<RmpUserDevices> onSignInTeamIsFull;

        public event EventHandler<RmpRevokeDeviceRequest> onRevokeDeviceRequest;

        public event EventHandler<RmpUserDevices> onDeviceAccessChanges;

        public DeviceLimitManager(Session session, string mostReliableMacAddress)
        {
            _session = session;
            this.mostReliableMacAddress = mostReliableMacAddress;
        }

        public void Dispose()
        {
            UnsubscribeToDeviceAccessEvents();
            userDevicesList.Clear();
        }

        /// <summary>
        /// Device limit functions
        /// </summary>
        public async Task<List<RmpUserDevices>> RefreshUserDevicesList(TeamId teamId)
        {
            List<RmpUserDevices> allUserDevices = await _session.ListUserDevices(teamId);
            foreach (RmpUserDevices rmpUserDevices in allUserDevices)
            {
                // Iterates over a copy because the loop body removes devices from the live list.
                foreach (RmpDevice d in rmpUserDevices.devices.ToArray())
                {
                    // Hours are truncated toward zero, so with the limit of 1 a device invoked
                    // 1h59m ago is kept and one invoked 2h ago is revoked.
                    var dateTime = DateTime.UtcNow - d.time_invoked.ToUniversalTime();
                    var hours = (int)dateTime.TotalHours;
                    if (hours > TIME_BEFORE_INVOKED_DEVICE_IS_TIMED_OUT)
                    {
                        rmpUserDevices.devices.Remove(d);
                        // The revoke call is awaited inside the loop, so one failing call stops
                        // the refresh before userDevicesList is replaced.
                        await RevokeDeviceAccess(rmpUserDevices.team_id, d.device_id);
                    }
                }
            }

            // Replaced only after pruning, so listeners of the EventList see the lists with stale
            // devices already removed.
            userDevicesList.Clear();
            userDevicesList.AddRange(allUserDevices);

            return userDevicesList;
        }

        public async Task<bool> RevokeDeviceAccess(TeamId teamId, string deviceId)
        {
            var response = await _session.RevokeDeviceAccess(teamId, deviceId);
            return response != null;
        }

        public async Task<bool> RevokeDeviceRequest(TeamId teamId, string deviceId)
        {
            var response = await _session.RevokeDeviceAccessRequest(teamId, deviceId);
            return response != null;
        }

        /// <returns>Return null if invocation failed</returns>
        public async Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId)
        {
            // ExecuteAndCaptureAsync does not throw after the retries run out; Result is then the
            // default, so callers get null.
            return (await _retryPolicy.ExecuteAndCaptureAsync(() =>
                _session.InvokeDeviceAccess(teamId, mostReliableMacAddress, Environment.MachineName))).Result;
        }

        /// <summary>
        /// Method for device initiate closing,
        /// Revoke its access and raise events.
        /// </summary>
        /// <param name="teamId">team to revoke from</param>
        public async Task RevokeCurrentDevice(TeamId teamId)
        {
            // Unsubscribes before revoking so the access-change notice caused by this revoke is
            // not handled by this instance.
            UnsubscribeToDeviceAccessEvents();
            // Revokes only when this computer is listed for the team in the local cache; a stale
            // cache skips the server call.
            if (userDevicesList.Find(d => d.team_id == teamId)?.devices.Find(dev => dev.device_id == mostReliableMacAddress) != null)
            {
                await RevokeDeviceAccess(teamId, mostReliableMacAddress);
            }
            Logger.GetLogger<DeviceLimitManager>().Information("Current device was revoked");
        }

        /// <summary>
        /// call invoke api or notify the user that his team is full
        /// </summary>
        /// <param name="teamId">Id of the team to check for available device space</param>
        /// <param name="currentTeamDevices">if null -> team has no registered devices</param>
        /// <returns>True if device access in team is granted, False if the team is full</returns>
        private async Task<bool> HandleDeviceAccess(TeamId teamId, RmpUserDevices currentTeamDevices)
        {
            if (currentTeamDevices != null)//Check if current teams devices list is not empty
            {
                //Check if team device limit has been reached
                if (CheckDeviceTeamAccessAvailability(currentTeamDevices, teamId, mostReliableMacAddress))
                {
                    // Reports success even when the invoke returned null; UpdateUserDevices
                    // ignores a null result.
                    UpdateUserDevices(await InvokeDeviceAccess(teamId));
                    return true;
                }
                else
                {
                    onSignInTeamIsFull?.Invoke(this, currentTeamDevices);
                    return false;
                }
            }
            else//Empty team simply invoke device access
            {
                var response = await InvokeDeviceAccess(teamId);
                if (response == null)
                {
                    Logger.GetLogger<DeviceLimitManager>().Warning($"InvokeDeviceAccess for mac: {mostReliableMacAddress} in team: {teamId}, failed");
                }

                UpdateUserDevices(response);
                return true;
            }
        }

        public RmpDevice GetActiveUserDevice()
        {
            var devices = GetUserDevices();
            RmpDevice nearestActiveDevice = null;
            // Starts at a very large float so the first device always becomes the candidate. With
            // no devices the result is null.
            var currentTimeDistance = (float)long.MaxValue;
            foreach (RmpDevice d in devices)
            {
                // The distance is measured in ticks, not milliseconds, and compares against local
                // DateTime.Now. Float precision is coarse at tick scale, so close times can
                // compare equal.
                var miliSecondsPassed = Mathf.Abs((float)(d.time_invoked.Ticks - DateTime.Now.Ticks));

                if (miliSecondsPassed < currentTimeDistance)
                {
                    currentTimeDistance = miliSecondsPassed;
                    nearestActiveDevice = d;
                }
            }

            return nearestActiveDevice;
        }

        /// <returns>All available devices for the current logged in user</returns>
        public List<RmpDevice> GetUserDevices()
        {
            var userId = _session.userId;

            List<RmpDevice> devices = new List<RmpDevice>();
            foreach (RmpUserDevices devicesPerTeam in userDevicesList)
            {
                if (devicesPerTeam.user_id != userId)
                    continue;
                foreach (RmpDevice d in devicesPerTeam.devices)
                {
                    devices.Add(d);
                }
            }
            return devices;
        }

        /// <summary>
        /// Refresh the device manager's team list and invoke device access
        /// </summary>
        /// <param name="teamId">selected team's id to invoke at</param>
        /// <returns>True if current device has join the team</returns>
        public async Task<bool> HandleSelectTeam(TeamId teamId)
        {
            //Refresh local team device list
            await RefreshUserDevicesList(teamId);
            var userId = _session.userId;

            // This lookup matches on team only, while selectedTeamDevices below also matches on
            // user. If the lookup finds a list for another user, the later disconnect is
            // skipped.
            var devices = userDevicesList.Find(d => d.team_id == teamId);
            if (devices != null && devices.devices.Count > 0)
            {
                var curr = devices.devices.Find(d => d.device_id == mostReliableMacAddress);
                if (curr != null) //If current device is in the team's devices list
                {
                    //remove current device from the list in order to check if the device limit was reached or not.
                    devices.devices.Remove(curr);
                }

                //If %previous team devices count% is more than or equals to the team's device limit
                if (devices.devices.Count >= devices.device_limit)
                {
                    //Concern with the earliest invoked device, removing it from devices list,
                    // leaving space for invoking new device
                    RmpDevice nearestDevice = devices.devices.OrderBy(d => d.time_invoked).First();
                    // Sends a revoke request for the earliest-invoked device rather than revoking
                    // it directly.
                    await RevokeDeviceRequest(teamId, nearestDevice.device_id);
                }

                var selectedTeamDevices = userDevicesList.Find(d => d.team_id == teamId && d.user_id == userId);
                // Revokes every device of this user in the team. After the removal above, this
                // computer is no longer in that list, so it is not revoked here.
                if (selectedTeamDevices != null)
                    await DisconnectAllUserDevices(selectedTeamDevices);
            }

            //update team list and invoke device access
            return await HandleDeviceAccess(teamId, devices);
        }

        public void SubscribeToDeviceAccessEvents()
        {
            _session.notifier.onDeviceRevokeRequestReceived += Notifier_onDeviceRevokeRequestReceived;
            _session.notifier.onDeviceAccessChanges += Notifier_onDeviceAccessChanges;
        }

        public void UnsubscribeToDeviceAccessEvents()
        {
            _session.notifier.onDeviceRevokeRequestReceived -= Notifier_onDeviceRevokeRequestReceived;
            _session.notifier.onDeviceAccessChanges -= Notifier_onDeviceAccessChanges;
        }

        public RmpDevice GetCurrentDevice()
        {
            return GetUserDevices().Find(device => device.device_id == mostReliableMacAddress);
        }

        public Task<bool> HasUserOtherDevicesConnected()
        {
            // Compares against a freshly read MAC address instead of mostReliableMacAddress.
            var currentDevice = NetworkHelper.GetMostReliableMAC();

            foreach (RmpUserDevices rmpUserDevices in userDevicesList)
            {
                foreach (RmpDevice rmpDevice in rmpUserDevices.devices)
                {
                    if (rmpDevice.device_id != currentDevice)
                        return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// If % session.userId ==  newUserDevice.user_id %,
        /// meaning the user data he logs in with has arrived from the notification system it will check 
        /// if i have any devices that has arrived from the notification system which are no longer needed
        /// it will revoke them
        /// </summary>
        /// <param name="userId">copy (if actually null) of the current logged in user id</param>
        /// <param name="newUserDevices">device limit that came from the notification system</param>
        public async Task SanitizeUserDevicesList(UserId userId, RmpUserDevices newUserDevices)
        {
            List<RmpDevice> toRemove = new List<RmpDevice>();
            foreach (RmpUserDevices userDevices in userDevicesList)
            {
                if (userDevices.user_id == userId)
                {
                    // Walks the incoming devices once per matching cached entry. toRemove prevents
                    // a device from being revoked twice when several entries match userId.
                    foreach (RmpDevice userDevice in newUserDevices.devices)
                    {
                        if (userDevice.device_id != mostReliableMacAddress && !toRemove.Contains(userDevice))
                        {
                            try
                            {
                                await RevokeDeviceAccess(newUserDevices.team_id, userDevice.device_id);
                            }
                            catch (ApiException e) when (e.Result == ApiException.ApiResult.ResourceNotFound)
                            {
                                //Device has been already removed from team
                            }
                            toRemove.Add(userDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check if device team has reached its limit signIn devices
        /// </summary>
        /// <param name="currentTeamDevices">team to check device limit</param>
        /// <returns>True if team is not full or if device is part of the team's devices, False if it has reached the limit</returns>
        private bool CheckDeviceTeamAccessAvailability(RmpUserDevices currentTeamDevices, TeamId teamId, string deviceId)
        {
            // The device limit is not reached yet.
            if (currentTeamDevices.device_limit > currentTeamDevices.devices.Count)
                return true;
            foreach (RmpDevice currentDevices in currentTeamDevices.devices)
            {
                // At or over the limit, this computer may still sign in when it is already
                // registered.
                if (currentDevices.device_id == deviceId)
                    return true;
            }

            return false;
        }

        private void UpdateUserDevices(RmpUserDevices toUpdate)
        {
            if (toUpdate == null) return;
            // Matches on team only, so a notice for a team replaces that team's cached entry
            // whatever its user.
            int index = userDevicesList.FindIndex(d => d.team_id == toUpdate.team_id);
            if (index == -1)
                userDevicesList.Add(toUpdate);
            else
                userDevicesList[index] = toUpdate;
        }

        private void Notifier_onDeviceRevokeRequestReceived(object sender, RmpRevokeDeviceRequest e)
        {
            // Subscribers are raised before the cache is updated, so during the event the revoked
            // device is still listed.
            onRevokeDeviceRequest?.Invoke(this, e);
            RmpUserDevices devicePerTeam = userDevicesList.Find(d => d.team_id == e.team_id);
            RmpDevice device = devicePerTeam?.devices.Find(d => d.device_id == e.device_id);
            if (devicePerTeam == null)
                return;
            // If the device is not found, device is null and Remove(null) leaves the list
            // unchanged.
            devicePerTeam.devices.Remove(device);

        }

        private void Notifier_onDeviceAccessChanges(object sender, RmpUserDevices e)
        {
            // Updates the cache first, so subscribers see the new state.
            UpdateUserDevices(e);
            onDeviceAccessChanges?.Invoke(this, e);
        }

        /// <summary>
        /// This method is for disconnecting all the devices of the user
        /// </summary>
        /// <param name="userDevices">user teams with device</param>
        private async Task DisconnectAllUserDevices(RmpUserDevices userDevices)
        {
            foreach (RmpDevice rmpDevice in userDevices.devices)
            {
                try
                {
                    await RevokeDeviceAccess(userDevices.team_id, rmpDevice.device_id);
                }
                catch (ApiException e) when (e.Result == ApiException.ApiResult.ResourceNotFound)
                {
                }
            }
        }
    }
}
