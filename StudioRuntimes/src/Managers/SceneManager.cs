/*
 * Keeps the loaded scenes keyed by scene ID and tracks which one is active. OpenScene builds and
 * loads a scene on a worker thread the first time it is opened and reuses it afterwards. It then
 * makes the scene active, subscribes the session notifier to its asset events and raises
 * onSceneLoaded; UnloadScene reverses these steps. Asset notifications arrive through
 * Notifier_onSceneAssetEvent, and only take creations by other users in the active scene reach the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Entities.Persistence.Texture;
using BeldaRel;
using BeldaRel.ObjectPersistence;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Scene;

namespace StudioRuntimes.Managers
{
    public class SceneManager : ISceneManager
    {
        private static readonly ILogger s_logger = Logger.GetLogger<SceneManager>();
        public event EventHandler<IStudioScene> onSceneLoaded;
        public event EventHandler<string> onSceneUnloaded;

        private readonly ILogger _logger;

        /// <summary>
        /// Holds every loaded scene, not only the active one; entries are removed only by
        /// UnloadScene or by a failed load in OpenScene.
        /// </summary>
        private readonly Dictionary<SceneId, StudioScene> _sceneIdToStudioSceneDictionary =
            new Dictionary<SceneId, StudioScene>();

        private readonly Session _session;

        public SceneId activeSceneId { get; private set; }

        internal SceneManager(ILogger logger, Session session, TempPersistence persistence, LocalTextureLibrary localTextureLibrary)
        {
            _logger = logger.ForContext<SceneManager>();
            _session = session;
            _session.notifier.onSceneAssetEvent += Notifier_onSceneAssetEvent;
        }

        public void Dispose()
        {
            _session.notifier.onSceneAssetEvent -= Notifier_onSceneAssetEvent;
        }

        public StudioScene GetActiveStudioScene()
        {
            // Returns null when no scene is active or when the active ID has no loaded scene.
            return activeSceneId != null && _sceneIdToStudioSceneDictionary.TryGetValue(activeSceneId, out var scene) ? scene : null;
        }

        public IStudioScene GetActiveIStudioScene()
        {
            return GetActiveStudioScene();
        }

        public StudioScene GetSceneFromId(SceneId sceneId)
        {
            return _sceneIdToStudioSceneDictionary.ContainsKey(sceneId)
                ? _sceneIdToStudioSceneDictionary[sceneId]
                : null;
        }

        /// <summary>
        /// Exceptions thrown in an async void handler would escape to the caller's synchronization
        /// context, so they are caught and logged here instead.
        /// </summary>
        private async void Notifier_onSceneAssetEvent(object sender, RmpAsset rmpAsset)
        {
            try
            {
                await SceneAssetEventHandlerLocal(rmpAsset, rmpAsset.operation.ToOperation());
            }
            catch (Exception e)
            {
                s_logger.Error(e, "[SceneManager] AssetEventHandlerLocal threw an exception, see following log:");
            }
        }

        private async Task SceneAssetEventHandlerLocal(RmpAsset asset, RmpOperation operation)
        {
            // Events for scenes other than the active one are only logged.
            if (asset.scene_id == activeSceneId &&
                _sceneIdToStudioSceneDictionary.TryGetValue(asset.scene_id, out StudioScene scene))
            {
                // Only TAKE assets created by another user are forwarded; the asset type string is
                // compared with the upper-cased enum name, so "TAKE" matches and "take" does not.
                if (asset.asset_type == Enum.GetName(typeof(RmpAssetType), RmpAssetType.TAKE).ToUpper() && asset.created_by != _session.userId && operation == RmpOperation.CREATE)
                {
                    await scene.HandleSceneAssetCreateNotifications(asset);
                }
            }
            s_logger.Information($"[SceneManager] SceneAssetEventHandlerLocal: User:{_session.userId} Received message:{operation}:{asset.AssetType}:{asset.asset_id} and " +
                                               $" folderPath:{asset.folder_path}");
        }

        /// <summary>
        /// Reports 0.02 at the start and 1 at the end; values in between come from LoadWorld
        /// through the same progress object.
        /// </summary>
        internal async Task<StudioScene> OpenScene(SceneAPI sceneAPI, IProgress<float> progress = null)
        {
            progress?.Report(0.02f);
            // An already loaded scene skips loading but is still made active, resubscribed and
            // announced again.
            if (!_sceneIdToStudioSceneDictionary.ContainsKey(sceneAPI.SceneId))
            {
                var studioScene = new StudioScene(_logger, sceneAPI);
                // The scene is registered before loading, so the catch below removes it when
                // loading fails; this leaves no half-loaded entry and lets a later open try again.
                _sceneIdToStudioSceneDictionary.Add(sceneAPI.SceneId, studioScene);

                try
                {
                    await Task.Run(async () =>
                    {
                        await studioScene.LoadWorld(progress);

                        // After loading, playback is set to time zero so the scene opens at its
                        // start.
                        studioScene.world.PlaybackAtTime(EntityTypes.TimeLong.zero);
                    });
                }
                catch
                {
                    _sceneIdToStudioSceneDictionary.Remove(sceneAPI.SceneId);
                    throw;
                }
            }

            activeSceneId = sceneAPI.SceneId;
            // The subscription task is not awaited, so a failure there does not stop the scene
            // from opening.
            TaskHelper.FireAndForgetExecute(_session.notifier.SubscribeToSceneAssetEvents(sceneAPI.SceneId));
            progress?.Report(1);

            onSceneLoaded?.Invoke(this, _sceneIdToStudioSceneDictionary[sceneAPI.SceneId]);
            return _sceneIdToStudioSceneDictionary[sceneAPI.SceneId];
        }

        internal void UnloadScene(SceneId sceneId)
        {
            if (!_sceneIdToStudioSceneDictionary.TryGetValue(sceneId, out StudioScene studioScene))
            {
                throw new KeyNotFoundException($"Scene with id {sceneId} is not loaded");
            }
            // Captured before removal because both the unsubscribe step and the reset of
            // activeSceneId depend on it.
            bool isActive = Equals(sceneId, activeSceneId);
            if (isActive)
            {
                _session.notifier.UnsubscribeToSceneAssetEvents();
            }
            // Listeners are told about the unload before the scene is disposed and removed from
            // the dictionary.
            onSceneUnloaded?.Invoke(this, sceneId.Value);
            studioScene.Dispose();
            _sceneIdToStudioSceneDictionary.Remove(sceneId);
            // Clears the active scene only when the scene unloaded was the active one.
            if (isActive)
            {
                activeSceneId = null;
            }
        }
    }
}
