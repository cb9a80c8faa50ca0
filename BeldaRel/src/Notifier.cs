/*
 * Turns callback subscriptions on the team, rmp and motion library apis into C# events that
 * callers attach to. Each Subscribe method stores the ids it used, and the matching Unsubscribe
 * method reads them back later. The internal setters first unsubscribe from the api object they
 * are about to replace. Subscription tasks are awaited together, and in most methods a false
 * result is logged with its position in the list instead of being thrown. A Subscribe method
 * returns without doing anything when the api it needs is not set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BeldaRel;
using JalvorixTeams;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;

namespace BeldaRel {
    public class Notifier {
        private TeamApi _teamApi;
        private RmpApi _rmpApi;
        private MotionLibraryApi _molibApi;
        private TeamId _teamId;
        private UserId _userId;
        private string _deviceId;
        private SceneId _sceneId;

        private readonly ILogger _logger;

        public event EventHandler<RmpAsset> onAssetChanged;
        public event EventHandler<RmpAsset> onSceneAssetEvent;
        public event EventHandler<RmpProject> onProjectChanged;
        public event EventHandler<RmpScene> onSceneChanged;
        public event EventHandler<RmpRevokeDeviceRequest> onDeviceRevokeRequestReceived;
        public event EventHandler<RmpUserDevices> onDeviceAccessChanges;
        public event EventHandler<RmpOrder> onCheckoutTeamCart;
        public event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;

        /// <summary>
        /// Reads false while no team api is set, and a value assigned then is dropped, so it has to
        /// be set again after SetTeamApi.
        /// </summary>
        public bool ReceiveOwnEvents {
            get => _teamApi?.ProcessSubscriptionsFromSelf ?? false;

            set {
                if (_teamApi != null) {
                    _teamApi.ProcessSubscriptionsFromSelf = value;
                }
            }
        }


        public Notifier(ILogger logger, TeamApi teamApi) {
            _logger  = logger;
            _teamApi = teamApi;
        }

        /// <summary>
        /// Unsubscribes from the old api using the stored team id before swapping. The stored ids
        /// stay, so later Unsubscribe calls still use them.
        /// </summary>
        internal void SetTeamApi(TeamApi teamApi) {
            UnsubscribeToTeamEvents();
            _teamApi = teamApi;
        }

        internal void SetRmpApi(RmpApi rmpApi) {
            UnsubscribeToDeviceLimitingEvents();
            _rmpApi = rmpApi;
        }

        internal void SetMolibApi(MotionLibraryApi molibApi) {
            UnsubscribeToMolibApiEvents();
            _molibApi = molibApi;
        }

        /// <summary>
        /// _sceneId keeps only the latest scene passed here, and that is the one
        /// UnsubscribeToSceneAssetEvents releases.
        /// </summary>
        public async Task SubscribeToSceneAssetEvents(SceneId sceneId) {
            if (_teamApi == null || sceneId == null) {
                return;
            }

            _sceneId = sceneId;

            var sceneAssetEventsTask = _teamApi.SubscribeToSceneAssetEvents(sceneId, rmpAsset => { onSceneAssetEvent?.Invoke(this, rmpAsset); });

            var tasks = new List<Task<bool>> {
                sceneAssetEventsTask
            };

            await Task.WhenAll(tasks);
            // The logged index is the task's position in the list, so 0 here means the scene asset
            // subscription.
            for (var taskIndex = 0; taskIndex < tasks.Count; taskIndex++) {
                if (!tasks[taskIndex].Result) {
                    _logger.Error($"Subscribing to TeamEvent has failed.{taskIndex}");
                }
            }
        }

        /// <summary>
        /// Returns without subscribing when either the team api or the rmp api is missing. The two
        /// results are not checked, and exceptions reach the caller because there is no catch here.
        /// </summary>
        public async Task SubscribeToDeviceLimitingEvents(UserId userId, string deviceId) {
            if (_teamApi == null || _rmpApi == null) {
                return;
            }

            _deviceId = deviceId;
            _userId   = userId;

            var o1 = _rmpApi.SubscribeToRevokeDeviceRequests(userId, deviceId, deviceRevokeRequest => { onDeviceRevokeRequestReceived?.Invoke(this, deviceRevokeRequest); });
            var o2 = _rmpApi.SubscribeToDeviceAccessChanges(userId, deviceAccessChanges => { onDeviceAccessChanges?.Invoke(this, deviceAccessChanges); });

            await Task.WhenAll(o1, o2);
        }

        public async Task SubscribeToTeamEvents(TeamId teamId) {
            if (_teamApi == null) {
                return;
            }

            try {
                // The team id is stored before any subscription starts, so UnsubscribeToTeamEvents
                // can release it even when a subscription fails or throws.
                _teamId = teamId;

                var assetEventsTask = _teamApi.SubscribeToAssetEvents(teamId, asset => { onAssetChanged?.Invoke(this, asset); });
                var projectEventsTask = _teamApi.SubscribeToProjectEvents(teamId, project => { onProjectChanged?.Invoke(this, project); });
                var sceneEventsTask = _teamApi.SubscribeToSceneEvents(teamId, scene => { onSceneChanged?.Invoke(this, scene); });

                var tasks = new List<Task<bool>> {
                    assetEventsTask,
                    projectEventsTask,
                    sceneEventsTask
                };

                await Task.WhenAll(tasks);
                // Index 0 is asset events, 1 is project events and 2 is scene events, following
                // the list order above.
                for (var taskIndex = 0; taskIndex < tasks.Count; taskIndex++) {
                    if (!tasks[taskIndex].Result) {
                        _logger.Error($"Subscribing to TeamEvent has failed.{taskIndex}");
                    }
                }
            } catch (Exception e) {
                _logger.Error(e, "Failed to subscribe to team events");
            }
        }

        /// <summary>
        /// This method does not store teamId. UnsubscribeToMolibApiEvents uses the _teamId last
        /// stored by SubscribeToTeamEvents.
        /// </summary>
        public async Task SubscribeToTeamLibraryEvents(TeamId teamId) {
            if (_molibApi == null) {
                return;
            }

            try {
                var task1         = _molibApi.SubscribeToTeamCartCheckout(teamId, teamCartCheckout => { onCheckoutTeamCart?.Invoke(this, teamCartCheckout); });
                var teamTopUpTask = _molibApi.SubscribeToTeamBalanceTopUp(teamId, teamBalanceTopUp => { onTeamBalanceTopUp?.Invoke(this, teamBalanceTopUp); });

                var tasks = new List<Task<bool>> {
                    task1,
                    teamTopUpTask
                };

                await Task.WhenAll(tasks);
                for (var taskIndex = 0; taskIndex < tasks.Count; taskIndex++) {
                    if (!tasks[taskIndex].Result) {
                        _logger.Error($"Subscribing to Team Library Event has failed.{taskIndex}");
                    }
                }
            } catch (Exception e) {
                _logger.Error(e, "Failed to subscribe to library events");
            }
        }

        // clears up our subscriptions for team assignment changes
        public void UnsubscribeToTeamEvents() {
            if (_teamApi == null) {
                return;
            }

            // Until SubscribeToTeamEvents has stored a team id there is nothing to release, so
            // this returns early.
            if (_teamId == null) {
                return;
            }

            _teamApi.UnsubscribeToAssetEvents(_teamId);
            _teamApi.UnsubscribeToProjectEvents(_teamId);
            _teamApi.UnsubscribeToSceneEvents(_teamId, null);
        }

        public void UnsubscribeToSceneAssetEvents() {
            if (_sceneId != null) {
                _teamApi?.UnsubscribeToSceneAssetEvents(_sceneId);
            }

            // Cleared even when no team api is set, so a repeated call does nothing.
            _sceneId = null;
        }

        public void UnsubscribeToDeviceLimitingEvents() {
            if (_rmpApi == null) {
                return;
            }

            // Uses the user and device ids stored by SubscribeToDeviceLimitingEvents.
            _rmpApi.UnsubscribeToRevokeDeviceRequests(_userId, _deviceId);
            _rmpApi.UnsubscribeToDeviceAccessChanges(_userId);
        }

        public void UnsubscribeToMolibApiEvents() {
            if (_molibApi == null) {
                return;
            }

            _molibApi.UnsubscribeToTeamCartCheckout(_teamId);
            _molibApi.UnsubscribeToTeamBalanceTopUp(_teamId);
        }
    }
}
