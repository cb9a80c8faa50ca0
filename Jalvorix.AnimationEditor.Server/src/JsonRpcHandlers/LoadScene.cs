/*
 * Loads a serialized scene into a motion engine world and an item indexer, starting from a stored
 * file record, a URL download, or a direct path. Both public entry points resolve a local path and
 * pass it to ObsoleteHandleAsync. That method picks a folder or zip source and deserializes the
 * overview and the world view. It then builds the world, indexes models, clips and segments by id,
 * and adds a default humanoid definition for each model lacking one. The overview read from the
 * source is returned with the world, for later saving.
 */
using System.IO.Compression;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.Serialization.Sources;
using HumanoidDefinition = Jalvorix.MotionEngine.MotionEngine.HumanoidDefinition;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

using Jalvorix.MotionEngine.WorldView;
using System.Threading.Tasks;

public static class LoadScene
{
    /// <summary>
    /// Names an already stored file record; UseZipSource tells whether its local path holds a zip
    /// or a folder.
    /// </summary>
    public class LoadParameters
    {
        public Guid FileInfoId { get; init; }
        
        public bool UseZipSource { get; init; }
    }
    
    /// <summary>
    /// Request for fetching a scene from a URL first; its metadata fields are copied into the file
    /// record passed to the download.
    /// </summary>
    public class DownloadAndLoadParameters
    {
        public Guid UserId { get; init; } 

        public Guid FileInfoId { get; init; }
        
        public string DownloadUrl { get; init; }

        public string SceneName { get; init; }
        public int NoOfClips { get; init; }
        
        public SceneImportSource ImportSource { get; init; }

        public string? Thumbnail { get; init; }
        
        public bool UseZipSource { get; init; }
    }
    
    public static async Task<(MotionEngineWorld world, ItemIndexer indexer, SceneOverview overview)>
        DownloadAndLoadSceneAsync(DownloadAndLoadParameters parameters, CancellationToken cancellationToken)
    {
        // The local path comes from the file record id and this fixed name; SaveScene calls the
        // same helper with the same name for its output.
        var localPath = SyncApiHandlers.GetTempFilePath(parameters.FileInfoId, "telridex-scene");
        
        // ImportSource must not be null: four of its fields are read here, and a null one throws
        // before any download starts.
        var fileInfo = new FileSyncing.FileInfo
        {
            Id = parameters.FileInfoId,
            UserId = parameters.UserId,
            LocalPath = localPath,
            SceneName = parameters.SceneName,
            NoOfClips = parameters.NoOfClips,
            ImportTeamId = parameters.ImportSource.TeamId,
            ImportProjectId = parameters.ImportSource.ProjectId,
            ImportSceneId = parameters.ImportSource.SceneId,
            ImportTimeUtc = parameters.ImportSource.ImportTime,
            Thumbnail = parameters.Thumbnail,
            TimestampUtc = DateTime.UtcNow,
        };

        var downloadUrl = new FileSyncing.DownloadUrl(parameters.DownloadUrl);
        // The download is awaited in full before loading, since the loader reads from
        // fileInfo.LocalPath.
        await SyncApiHandlers.DownloadFileAsync(fileInfo, downloadUrl);

        var loadParams = new ObsoleteParameters
        {
            SourcePath = fileInfo.LocalPath,
            UseZipSource = parameters.UseZipSource,
        };
        return await ObsoleteHandleAsync(loadParams, cancellationToken);
    }

    public static async Task<(MotionEngineWorld world, ItemIndexer indexer, SceneOverview overview)> HandleAsync(
        LoadParameters parameters,
        CancellationToken cancellationToken)
    {
        // An empty Guid is refused up front instead of being looked up.
        if (parameters.FileInfoId == Guid.Empty)
            throw new ArgumentException("Must not be empty Guid", nameof(parameters.FileInfoId));

        var fileInfo = await SyncApiHandlers.GetFileInfoAsync(parameters.FileInfoId);
        // A missing record is an error, not an empty scene.
        if (fileInfo == null)
            throw new InvalidOperationException($"File with FileInfoId: {parameters.FileInfoId} not exists");

        var loadParams = new ObsoleteParameters
        {
            SourcePath = fileInfo.LocalPath,
            UseZipSource = parameters.UseZipSource,
        };
        return await ObsoleteHandleAsync(loadParams, cancellationToken);
    }
    

    /// <summary>
    /// Raw load request: a path plus the flag that chooses folder or zip reading.
    /// </summary>
    public class ObsoleteParameters
    {
        public string SourcePath { get; init; }
        public bool UseZipSource { get; init; }
    }
    

    public static async Task<(MotionEngineWorld world, ItemIndexer indexer, SceneOverview overview)>
        ObsoleteHandleAsync(ObsoleteParameters parameters, CancellationToken cancellationToken)
    {
        ISerializeSourceManager source;
        // False reads SourcePath as a folder and true reads it as a zip file, so the flag must
        // match what is on disk.
        if (!parameters.UseZipSource)
            source = new FolderSerializeSourceManager(parameters.SourcePath);
        else
            source = new ZipFileSerializeSourceManager(parameters.SourcePath);

        // Deserialize yields both the scene overview and the world view; the overview is only
        // passed back, while the view feeds the world and the index.
        var (sceneOverview, worldView) = await WorldViewSerializer.Deserialize(source, cancellationToken);

        var motionEngineWorld = MotionEngineWorld.ConstructFromWorldView(worldView);
        var indexer = new ItemIndexer();

        // Models and clips are keyed by their Id turned to a string, while segments use their Id
        // as the key directly, so lookups must use the same form.
        foreach (var animationModel in worldView.GetItems<AnimationModel>())
        {
            indexer.CacheWithKey(animationModel, animationModel.Id.ToString());
        }

        foreach (var clip in worldView.GetItems<MotionEngine.Lacs.AnimationClip>())
        {
            indexer.CacheWithKey(clip, clip.Id.ToString());
        }

        foreach (var clipSegment in worldView.GetItems<ClipSegment>())
        {
            indexer.CacheWithKey(clipSegment, clipSegment.Id);
        }
        

        // Models that arrived with a humanoid definition keep it; every other model gets one built
        // from the fixed table below.
        foreach (var model in worldView.GetItems<AnimationModel>())
        {
            
            // The lookup compares each definition's Model with this model by == and rescans the
            // whole list for every model.
            if (worldView.GetItems<HumanoidDefinition>()
                    .FirstOrDefault(df => df.Model == model) != null)
                continue;

            // The map pairs each HumanBone with a bone name in the model, and the finger names
            // shift by one level: the thumb's Proximal maps to LeftFinger1Metacarpal and its
            // Middle to LeftFinger1Proximal. Thumbs get three entries, while the other fingers get
            // four. A fresh map is built for every model lacking a definition.
            var humanBuilder = new HumanoidMap(new Dictionary<HumanBone, string>()
            {
                { HumanBone.Hips, "Hips" },
                { HumanBone.Spine, "Spine1" },
                { HumanBone.Chest, "Spine2" },
                { HumanBone.UpperChest, "Spine3" },
                { HumanBone.UpperSpine, "Spine4" },
                { HumanBone.Neck, "Neck" },
                { HumanBone.Head, "Head" },
                { HumanBone.LeftUpperLeg, "LeftThigh" },
                { HumanBone.LeftLowerLeg, "LeftShin" },
                { HumanBone.LeftFoot, "LeftFoot" },
                { HumanBone.LeftToes, "LeftToe" },
                { HumanBone.RightUpperLeg, "RightThigh" },
                { HumanBone.RightLowerLeg, "RightShin" },
                { HumanBone.RightFoot, "RightFoot" },
                { HumanBone.RightToes, "RightToe" },
                { HumanBone.LeftShoulder, "LeftShoulder" },
                { HumanBone.LeftUpperArm, "LeftArm" },
                { HumanBone.LeftLowerArm, "LeftForeArm" },
                { HumanBone.LeftHand, "LeftHand" },
                { HumanBone.RightShoulder, "RightShoulder" },
                { HumanBone.RightUpperArm, "RightArm" },
                { HumanBone.RightLowerArm, "RightForeArm" },
                { HumanBone.RightHand, "RightHand" },

                { HumanBone.LeftHandThumbProximal, "LeftFinger1Metacarpal" },
                { HumanBone.LeftHandThumbMiddle, "LeftFinger1Proximal" },
                { HumanBone.LeftHandThumbDistal, "LeftFinger1Distal" },
                { HumanBone.LeftHandIndexProximal, "LeftFinger2Metacarpal" },
                { HumanBone.LeftHandIndexMiddle, "LeftFinger2Proximal" },
                { HumanBone.LeftHandIndexIntermediate, "LeftFinger2Medial" },
                { HumanBone.LeftHandIndexDistal, "LeftFinger2Distal" },
                { HumanBone.LeftHandMiddleProximal, "LeftFinger3Metacarpal" },
                { HumanBone.LeftHandMiddleMiddle, "LeftFinger3Proximal" },
                { HumanBone.LeftHandMiddleIntermediate, "LeftFinger3Medial" },
                { HumanBone.LeftHandMiddleDistal, "LeftFinger3Distal" },
                { HumanBone.LeftHandRingProximal, "LeftFinger4Metacarpal" },
                { HumanBone.LeftHandRingMiddle, "LeftFinger4Proximal" },
                { HumanBone.LeftHandRingIntermediate, "LeftFinger4Medial" },
                { HumanBone.LeftHandRingDistal, "LeftFinger4Distal" },
                { HumanBone.LeftHandLittleProximal, "LeftFinger5Metacarpal" },
                { HumanBone.LeftHandLittleMiddle, "LeftFinger5Proximal" },
                { HumanBone.LeftHandLittleIntermediate, "LeftFinger5Medial" },
                { HumanBone.LeftHandLittleDistal, "LeftFinger5Distal" },

                { HumanBone.RightHandThumbProximal, "RightFinger1Metacarpal" },
                { HumanBone.RightHandThumbMiddle, "RightFinger1Proximal" },
                { HumanBone.RightHandThumbDistal, "RightFinger1Distal" },
                { HumanBone.RightHandIndexProximal, "RightFinger2Metacarpal" },
                { HumanBone.RightHandIndexMiddle, "RightFinger2Proximal" },
                { HumanBone.RightHandIndexIntermediate, "RightFinger2Medial" },
                { HumanBone.RightHandIndexDistal, "RightFinger2Distal" },
                { HumanBone.RightHandMiddleProximal, "RightFinger3Metacarpal" },
                { HumanBone.RightHandMiddleMiddle, "RightFinger3Proximal" },
                { HumanBone.RightHandMiddleIntermediate, "RightFinger3Medial" },
                { HumanBone.RightHandMiddleDistal, "RightFinger3Distal" },
                { HumanBone.RightHandRingProximal, "RightFinger4Metacarpal" },
                { HumanBone.RightHandRingMiddle, "RightFinger4Proximal" },
                { HumanBone.RightHandRingIntermediate, "RightFinger4Medial" },
                { HumanBone.RightHandRingDistal, "RightFinger4Distal" },
                { HumanBone.RightHandLittleProximal, "RightFinger5Metacarpal" },
                { HumanBone.RightHandLittleMiddle, "RightFinger5Proximal" },
                { HumanBone.RightHandLittleIntermediate, "RightFinger5Medial" },
                { HumanBone.RightHandLittleDistal, "RightFinger5Distal" },
            });

            // The definition is added to the world only; nothing here puts it in the indexer.
            motionEngineWorld.Add(MotionEngine.MotionEngine.HumanoidDefinition.BuildFromMap(model, humanBuilder));
        }

        // The overview returned is the one read from the source, which SaveScene needs to write
        // the scene back.
        return (motionEngineWorld, indexer, sceneOverview);
    }
}
