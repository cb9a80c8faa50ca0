/*
 * Builds an export world from locally synced scene assets and hands it to the exporter chosen by
 * the export options. ExecuteTask blocks on AssembleExportWorld. That method loads the scene data,
 * then loads every entity, action, clip and clip-group asset into a new World and deserializes it.
 * It then replays each asset's stored modifications up to a timestamp cutoff, resolves
 * dependencies and points textures at local files. Assembly reports progress from 0 to 0.20, and
 * the exporter's own progress is scaled into the remaining 0.80. Modification failures are
 * collected as text and written to an error log next to the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Entities;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Components.Material;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Persistence.Texture;
using EntityMathematics;
using EntitiesExporters.Export;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using EntityTypes.Texture;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;
using TaskManagement;

namespace StudioRuntimes
{


    public class ExportTaskUsingLocalSyncFiles : ITask
    {
        /// <summary>
        /// Scene coordinates passed to every persistence call.
        /// </summary>
        private readonly TeamId _teamId;
        private readonly ProjectId _projectId;
        private readonly SceneId _sceneId;
        private readonly ExportTask _exportTask;
        /// <summary>
        /// Cutoff for replay: only modifications whose timestamp is at or below this value are
        /// applied.
        /// </summary>
        private readonly long _timestamp;
        /// <summary>
        /// Each id list is visited twice, once to load the asset and once to apply its
        /// modifications, so progress counts every id twice.
        /// </summary>
        private readonly AssetId[] _clipAssetIds;
        private readonly AssetId[] _clipGroupAssetIds;
        private readonly AssetId[] _actionAssetIds;
        private readonly AssetId[] _entityAssetIds;

        private readonly IScenePersistence _scenePersistence;
        private readonly LocalTextureLibrary _localTextureLibrary;

        /// <summary>
        /// Never assigned, so it stays 0 and assembly progress runs from 0 to 0.20.
        /// </summary>
        private readonly float _assembleProgressStart;
        /// <summary>
        /// Share of overall progress given to world assembly; exporter progress fills the range
        /// above it.
        /// </summary>
        private readonly float _assembleProgressEnd = 0.20f;


        public ExportTaskUsingLocalSyncFiles(
            IScenePersistence scenePersistence,
            LocalTextureLibrary localTextureLibrary,
            TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            ExportTask exportTask,
            long timestamp,
            AssetId[] clipAssetIds,
            AssetId[] clipGroupAssetIds,
            AssetId[] actionAssetIds,
            AssetId[] entityAssetIds)
        {
            _scenePersistence = scenePersistence;
            _localTextureLibrary = localTextureLibrary;

            _teamId = teamId;
            _projectId = projectId;
            _sceneId = sceneId;
            _exportTask = exportTask;
            _timestamp = timestamp;
            _clipAssetIds = clipAssetIds;
            _clipGroupAssetIds = clipGroupAssetIds;
            _actionAssetIds = actionAssetIds;
            _entityAssetIds = entityAssetIds;
        }

        public void ExecuteTask(IProgress<float> progressor, System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Collects modification failures from assembly; if it is non-empty, an error log file
            // is written.
            var errors = new List<string>();
            // Blocks on the async assembly; GetResult rethrows the original exception rather than
            // an AggregateException.
            var world = AssembleExportWorld(_scenePersistence, progressor, errors, cancellationToken).GetAwaiter().GetResult();

            ExporterEnum desiredExporter = _exportTask.Options.ToExporterEnum();
            bool exporterFound = false;

            cancellationToken.ThrowIfCancellationRequested();

            // Only the first exporter whose type matches the requested one is used.
            foreach (ExporterWrapper exporterWrapper in new ExportersEnumerable())
            {
                if (exporterWrapper.ExporterType == desiredExporter)
                {
                    exporterFound = true;

                    if (progressor != null)
                    {
                        Progress<float> transcodertogressor = new Progress<float>();
                        // Rescales exporter progress into the range above assembly: v = 0.5 gives
                        // 0.20 + 0.80 × 0.5 = 0.60. Reports of 0 are ignored.
                        transcodertogressor.ProgressChanged += (sender, v) =>
                        {
                            if (v > 0)
                            {
                                progressor.Report(_assembleProgressEnd + (1 - _assembleProgressEnd) * v);
                            }
                        };

                        exporterWrapper.Export(world, _exportTask, transcodertogressor);
                    }
                    else
                    {
                        exporterWrapper.Export(world, _exportTask, null);
                    }

                    break;
                }
            }

            // The log is written before the missing-exporter check, so it is kept even when the
            // export then throws.
            if (errors.Count > 0)
            {
                var exportedPath = Path.GetFullPath(_exportTask.ExportDirectory);
                // Example: directory "out" and file name "scene" give the absolute form of
                // out/scene_errors.txt, which is stored on the export task.
                _exportTask.GeneratedLogFilePath = Path.Combine(exportedPath, _exportTask.FileName + "_errors.txt");
            
                File.WriteAllLines(_exportTask.GeneratedLogFilePath, errors);
            }

            if (!exporterFound)
            {
                throw new ExporterNotFoundException();
            }
        }

        private async System.Threading.Tasks.Task<Entities.Persistence.World> AssembleExportWorld(IScenePersistence scenePersistence, IProgress<float> progressor, List<string> errors = null, System.Threading.CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Scene data is loaded before any individual asset of the scene.
            await scenePersistence.LoadSceneData(_teamId, _projectId, _sceneId);

            // Example: 3 entities, 1 action, 0 clips and 1 clip group give 10 steps, so the first
            // step reports Lerp(0, 0.20, 0.1) = 0.02. With no assets no loop runs, so the division
            // is never reached.
            float totalCount = (_entityAssetIds.Length + _actionAssetIds.Length + _clipAssetIds.Length + _clipGroupAssetIds.Length) * 2;
            float currentAt = 0;

            var world = new Entities.Persistence.World();

            // Assets load in the order entities, actions, clips, clip groups; each one is added to
            // the world and deserialized against it.
            foreach (var entityAssetId in _entityAssetIds)
            {
                await LoadAsset<Entity>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp);

                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityActionId in _actionAssetIds)
            {
                await LoadAsset<BaseAction>(scenePersistence, world, _teamId, _projectId, _sceneId, entityActionId, _timestamp);

                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityAssetId in _clipAssetIds)
            {
                await LoadAsset<BaseClip>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp);

                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityAssetId in _clipGroupAssetIds)
            {
                await LoadAsset<ClipGroup>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp);

                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            // Runs once every asset is in the world and before any modification is replayed.
            world.OnDeserialize();

            // Replays stored modifications in the same type order as loading; failures go into
            // errors instead of stopping assembly.
            foreach (var entityAssetId in _entityAssetIds)
            {
                await ApplyModifications<Entity>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp, errors);
                
                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityActionId in _actionAssetIds)
            {
                await ApplyModifications<BaseAction>(scenePersistence, world, _teamId, _projectId, _sceneId, entityActionId, _timestamp, errors);
                
                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityAssetId in _clipAssetIds)
            {
                await ApplyModifications<BaseClip>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp, errors);
                
                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            foreach (var entityAssetId in _clipGroupAssetIds)
            {
                await ApplyModifications<ClipGroup>(scenePersistence, world, _teamId, _projectId, _sceneId, entityAssetId, _timestamp, errors);
                
                cancellationToken.ThrowIfCancellationRequested();
                
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, ++currentAt / totalCount));
            }

            // Dependencies are resolved after all modifications, and texture paths are rewritten
            // on the resulting entities.
            world.ResolveWorldDependencies();
            
            UpdateTexturesLocalPaths(world);

            cancellationToken.ThrowIfCancellationRequested();
            return world;
        }

        /// <summary>
        /// Walks every entity under every root and replaces each material texture with one whose
        /// path is the local library's file for its md5. Type, asset id, texture id and md5 are
        /// kept.
        /// </summary>
        private void UpdateTexturesLocalPaths(World world)
        {
            foreach (var rootEntity in world.RootEntities)
            {
                foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    List<MaterialComponent> materials = entity.GetComponents<MaterialComponent>();
                    // A null component list is skipped.
                    if (materials != null)
                    {
                        foreach (MaterialComponent material in materials)
                        {
                            // Values are copied first because the loop writes back into the same
                            // map, keyed by texture type.
                            var textures = new List<Texture>(material.textures.Values);
                            foreach (var txtr in textures)
                            {
                                material.textures[txtr.type] = new Texture(_localTextureLibrary.GetLocalTexturePath(txtr.md5), txtr.type, txtr.assetId, txtr.textureId, txtr.md5);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads one asset and throws if persistence returns null. The asset is added to the world,
        /// then clips and actions deserialize against the world, and entities deserialize each
        /// entity in their hierarchy. An asset of none of these kinds is only added.
        /// </summary>
        private async System.Threading.Tasks.Task<T> LoadAsset<T>(IScenePersistence scenePersistence, World world, TeamId teamid, ProjectId projectId, SceneId sceneId,
            AssetId assetId, long timestamp) where T : SceneElement
        {
            var asset = await scenePersistence.LoadSceneAsset<T>(teamid, projectId, sceneId, assetId);
            if (asset == null)
            {
                throw new InvalidOperationException($"LoadSceneAsset returned null for teamid={teamid}, projectid={projectId}, sceneid={sceneId}, assetid={assetId} and T={nameof(T)}");
            }

            world.Add(asset);

            if (asset is BaseClip clip)
            {
                clip.Deserialize(world);
            }

            if (asset is BaseAction action)
            {
                action.Deserialize(world);
            }

            if (asset is Entity entity)
            {
                foreach (var hierarchyEntity in new AllEntitiesInHierarchyEnumerable(entity))
                {
                    hierarchyEntity.SetWorldAndDeserialize(world);
                }
            }

            return asset;
        }

        /// <summary>
        /// Keeps only changes at or below the cutoff and sorts them by timestamp, then Index. With
        /// cutoff 6, changes at 9, 5 (Index 1) and 5 (Index 0) leave 5/0 then 5/1. A change that
        /// returns false or throws is logged with its id and the loop continues; with a null errors
        /// list the message is dropped.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyModifications<T>(IScenePersistence scenePersistence, World world, TeamId teamid, ProjectId projectId, SceneId sceneId,
            AssetId assetId, long timestamp, List<string> errors = null) where T : SceneElement
        {
            var modifications = await scenePersistence.LoadSceneAssetModifications(teamid, projectId, sceneId, assetId, -1);
            modifications.assetChanges = modifications.assetChanges.FindAll(x => x.timestamp <= timestamp);
            modifications.assetChanges = modifications.assetChanges.OrderBy(x => x.timestamp).ThenBy(x => x.Index).ToList();
            foreach (var change in modifications.assetChanges)
            {
                try
                {
                    var propertyChange = change.propertyChange;
                    if (!world.ApplyChange(propertyChange))
                    {
                        errors?.Add($"Failed to apply modification Id: {change.id} to Type: {typeof(T)}");
                    }
                }
                catch (Exception e)
                {
                    errors?.Add($"Failed to apply modification Id: {change.id} to Type: {typeof(T)} with error: {e}");
                }
            }
        }

        /// <summary>
        /// Identifies the task by its export file name.
        /// </summary>
        public override string ToString()
        {
            return _exportTask.FileName;
        }
    }

    /// <summary>
    /// Thrown by ExecuteTask when no listed exporter matches the requested type.
    /// </summary>
    [Serializable]
    public class ExporterNotFoundException : Exception
    {
        public ExporterNotFoundException()
        {
        }

        public ExporterNotFoundException(string message) : base(message)
        {
        }

        public ExporterNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
