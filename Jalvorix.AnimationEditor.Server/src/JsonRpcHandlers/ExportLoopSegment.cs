/*
 * Exports a looping segment of a clip to an FBX or GLB file. Handle checks the request, resolves
 * the clip and builds LoopParameters from the client flags, the segment and an optional transition
 * time. BuildLoopSegmentClip, applied to a copy of the world view, returns a new world, the looped
 * clip and the time range to export. That world may then be rebuilt for the Mixamo or HumanIK
 * skeleton. It is then written with the same converters and writers as a full-clip export.
 */
using Jalvorix.AnimationEditor.Server.models;
using Jalvorix.AnimationEditor.StudioToMotionEngine;
using Jalvorix.MotionEngine.FbxRepresentation;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.MotionEngine.Helpers;
using Jalvorix.MotionEngine.StudioModel;
using Jalvorix.MotionEngine.StudioFileReader;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using Serilog;
using System;
using System.IO;
using Jalvorix.AnimationEditor.Server.Extensions;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;
public static class ExportLoopSegment
{
    public class Parameters
    {
        public string ClipId { get; set; }
        public string FilePath { get; set; }
        public bool ApplyLoopMagic { get; set; }
        public bool ApplyClosedLoop { get; set; }
        public bool ApplyStartFromOrigin { get; set; }
        public bool ApplyLockAxis { get; set; }
        /// <summary>
        /// Required. It must hold at least two ticks with the first less than the second; further
        /// elements are ignored. The empty default fails on indexing.
        /// </summary>
        public long[] Segment { get; set; } = [];
        /// <summary>
        /// Null uses a 100 ms transition. Zero is allowed; negatives throw.
        /// </summary>
        public long? TransitionTimeTicks { get; set; }

        public string FileFormat { get; set; }
        public Skeleton Skeleton { get; set; }
    }

    public static void Handle(ILogger logger, ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ClipId, $"{nameof(parameters)}.{nameof(Parameters.ClipId)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.FilePath, $"{nameof(parameters)}.{nameof(Parameters.FilePath)}");

        // The segment is checked before the clip lookup, so a bad segment is reported even for an
        // unknown clip id.
        if (parameters.Segment[0] >= parameters.Segment[1])
        {
            throw new ArgumentException("Segment is illshaped. X must be less than Y.", nameof(parameters));
        }

        if (!itemIndexer.TryGetIndexedClip(parameters.ClipId, out var clipIndex))
        {
            throw new InvalidOperationException($"Clip with given id '{parameters.ClipId}' cannot be found");
        }

        if (parameters.TransitionTimeTicks != null)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(parameters.TransitionTimeTicks.Value, $"{nameof(parameters)}.{nameof(Parameters.TransitionTimeTicks)}.{nameof(Nullable<long>.Value)}");
        }

        var segmentDto = new TimeRange(TimeStruct.FromTicks(parameters.Segment[0]), TimeStruct.FromTicks(parameters.Segment[1]));
        // Becomes the Feather of the loop. For example, a null value yields OneMillisecond times
        // 100.
        var transitionTime = parameters.TransitionTimeTicks == null ? TimeStruct.OneMillisecond * 100 : TimeStruct.FromTicks(parameters.TransitionTimeTicks.Value);
 
        var loopParameters = new LoopParameters
        {
            Segment = segmentDto,
            ApplyLoopMagic = parameters.ApplyLoopMagic,
            StartFromOrigin = parameters.ApplyStartFromOrigin,
            LockAxis = parameters.ApplyLockAxis,
            CloseLoop = parameters.ApplyClosedLoop,
            Feather = transitionTime,
        };
        // The export uses the returned scaledTimeRange, not the requested segment, together with
        // the returned world and clip.
        var (copiedWorld, copiedClip, scaledTimeRange) = motionEngineWorld.CopyWorldView().BuildLoopSegmentClip(clipIndex.IndexedClip, loopParameters);

        // Newton exports the looped world as built. The switch has no default, so any other
        // skeleton value also leaves the world unchanged.
        switch (parameters.Skeleton)
        {
            case Skeleton.Newton:
                break;
            case Skeleton.Mixamo:
            case Skeleton.HumanIK:
                {
                    // Mixamo bakes from Stickton3 and HumanIK from Stickton4. The view is rebuilt
                    // around the looped copy of the clip, not the indexed one.
                    var bakeIdentity = BakeConverter.ConvertFromSticktonWorld(parameters.Skeleton == Skeleton.Mixamo ? LegacyModelReader.LoadStickton3(logger) : LegacyModelReader.LoadStickton4(logger));
                    copiedWorld = copiedWorld.CreateExportViewForSkeleton(bakeIdentity, copiedClip, parameters.Skeleton);
                    break;
                }
        }

        // Exact lowercase match on "fbx" or "glb", checked only after the loop clip has been
        // built.
        switch (parameters.FileFormat)
        {
            case "fbx":
                {
                    var fbxScene = FbxNodeConverter.ConvertScene(copiedWorld, scaledTimeRange);
                    FbxWriter.WriteModelToFile(fbxScene, parameters.FilePath, FbxWriter.FileFormat.Binary);
                    break;
                }
            case "glb":
                {
                    var glbScene = GLTFNodeConverter.ConvertScene(copiedWorld, scaledTimeRange);

                    // Disposing the writer at the end of the block closes the file.
                    using var glbFile = new StreamWriter(parameters.FilePath);
                    GLTFWriter.WriteModelToByteStream(glbScene, glbFile.BaseStream);
                    break;
                }
            default:
                throw new ArgumentException($"Unrecognized file format '{parameters.FileFormat}', only 'fbx' and 'glb' are currently supported.");
        }
    }
}
