/*
 * Writes one clip to an FBX or GLB file, either the whole clip or a tick range of it, posed on a
 * chosen skeleton. Handle resolves the clip by id through the item indexer and checks the optional
 * segment. It then builds an export view from a copy of the world view. For Newton that copy is
 * filtered down to the clip, its models and no face mesh. For Mixamo and HumanIK it is rebuilt
 * around a baked skeleton identity. The selected format then picks the converter and writer.
 * HandleGetExportSkeletonOptions lists the skeleton choices a client can send in
 * Parameters.Skeleton.
 */
using Jalvorix.AnimationEditor.StudioToMotionEngine;
using Jalvorix.MotionEngine.FbxRepresentation;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.MotionEngine.Helpers;
using Jalvorix.MotionEngine.StudioModel;
using Jalvorix.MotionEngine.StudioFileReader;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using Serilog;
using System;
using System.IO;
using System.Linq;
using Jalvorix.AnimationEditor.Server.Extensions;
using Jalvorix.AnimationEditor.Server.models;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ExportAnimation
{
    public class Parameters
    {
        public string ClipId { get; set; }
        public string FilePath { get; set; }
        public string FileFormat { get; set; }
        public Skeleton Skeleton { get; set; }
        /// <summary>
        /// Null means the whole clip. Otherwise it must hold exactly two ticks, start before end.
        /// </summary>
        public long[]? Segment { get; set; }
    }

    /// <summary>
    /// Builds one option per Skeleton value. It uses the value's OptionAttribute name and
    /// description when present, and falls back to the enum name and an empty description.
    /// </summary>
    public static SkeletonOption[] HandleGetExportSkeletonOptions()
    {
        return Enum.GetValues<Skeleton>().Select(e =>
        {
            var attribute = e.GetAttribute<OptionAttribute>();
            return new SkeletonOption(attribute?.Name ?? e.ToString(), e.ToString(), attribute?.Description ?? "");
        }).ToArray();
    }

    public static void Handle(ILogger logger, ItemIndexer itemIndexer, MotionEngineWorld motionEngineWorld, Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.ClipId, $"{nameof(parameters)}.{nameof(Parameters.ClipId)}");
        ArgumentException.ThrowIfNullOrWhiteSpace(parameters.FilePath, $"{nameof(parameters)}.{nameof(Parameters.FilePath)}");

        if (!itemIndexer.TryGetIndexedClip(parameters.ClipId, out var clipIndex))
        {
            throw new InvalidOperationException($"Clip with given id '{parameters.ClipId}' cannot be found");
        }

        if (parameters.Segment != null)
        {
            // Length is checked before the order check indexes both elements, so a one-element
            // array fails here instead of going out of range.
            if (parameters.Segment.Length != 2)
            {
                throw new ArgumentException("Segments should be exactly 2", nameof(parameters.Segment));
            }

            // Equal bounds are rejected too, so a segment always spans at least one tick.
            if (parameters.Segment[0] >= parameters.Segment[1])
            {
                throw new ArgumentException("Segment is ill-shaped. First segment must be less than second segment.", nameof(parameters.Segment));
            }
        }

        // Default range runs from tick 0 to the clip's Duration. For example, Segment [100, 500]
        // replaces it with ticks 100 to 500.
        long startingtime = 0;
        long endingTime = clipIndex.IndexedClip.Duration.Ticks;
        if (parameters.Segment != null)
        {
            startingtime = parameters.Segment[0];
            endingTime = parameters.Segment[1];
        }
        var selectedTimeRange = new TimeRange(TimeStruct.FromTicks(startingtime), TimeStruct.FromTicks(endingTime));

        // All filters and view changes below act on this copy, not on the view held by
        // motionEngineWorld.
        var worldView = motionEngineWorld.CopyWorldView();
        switch (parameters.Skeleton)
        {
            case Skeleton.Newton:
            {
                // Keeps only this clip, then only the models that clip animates, then drops the
                // face mesh.
                worldView.AttachItemFilter((AnimationClip clip) => clip == clipIndex.IndexedClip);
                WorldViewHelper.AttachModelFilterForClip(worldView, clipIndex.IndexedClip);
                worldView.FilterNewtonFaceMesh();
                break;
            }
            case Skeleton.Mixamo:
            case Skeleton.HumanIK:
            {
                // Mixamo bakes from Stickton3 and HumanIK from Stickton4. The resulting identity
                // drives a new export view that replaces the copy.
                var bakeIdentity = BakeConverter.ConvertFromSticktonWorld(parameters.Skeleton == Skeleton.Mixamo ? LegacyModelReader.LoadStickton3(logger) : LegacyModelReader.LoadStickton4(logger));
                worldView = worldView.CreateExportViewForSkeleton(bakeIdentity, clipIndex.IndexedClip, parameters.Skeleton);
                break;
            }
            default:
                // The skeleton is checked before the file format, so a bad skeleton is reported
                // even when the format is also wrong.
                throw new ArgumentException($"Unrecognized skeleton type '{parameters.Skeleton}', only '{nameof(Skeleton.Newton)}', '{nameof(Skeleton.Mixamo)}' and '{nameof(Skeleton.HumanIK)}' are currently supported.", nameof(Skeleton));
        }

        // The match is exact and case-sensitive: only lowercase "fbx" and "glb" are accepted. The
        // check runs after the view work above has been done.
        switch (parameters.FileFormat)
        {
            case "fbx":
                {
                    var fbxScene = FbxNodeConverter.ConvertScene(worldView, selectedTimeRange);
                    // FBX output is always written in the binary FBX format.
                    FbxWriter.WriteModelToFile(fbxScene, parameters.FilePath, FbxWriter.FileFormat.Binary);
                    break;
                }
            case "glb":
                {
                    var glbScene = GLTFNodeConverter.ConvertScene(worldView, selectedTimeRange);

                    // The StreamWriter is used only for its underlying stream. The using disposes
                    // it, and so the file, when this case block ends.
                    using var glbFile = new StreamWriter(parameters.FilePath);
                    GLTFWriter.WriteModelToByteStream(glbScene, glbFile.BaseStream);
                    break;
                }
            default:
                throw new ArgumentException($"Unrecognized file format '{parameters.FileFormat}', only 'fbx' and 'glb' are currently supported.");
        }
    }
}
