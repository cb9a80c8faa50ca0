/*
 * Imports the first animation of a glTF file as a new AnimationClip with a single layer named
 * "BakedLayer". That layer holds rotation curves for channels with a rotation sampler and position
 * curves only for the node named "Hips". The clip is bound through a ClipTarget to the first
 * AnimationModel in the world, or to a freshly loaded default humanoid model when none exists. The
 * clip and its binding are then added to the world view and the clip is indexed by its GUID. Any
 * exception is logged and returned as an unsuccessful result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jalvorix.AnimationEditor.Server.Extensions;
using Jalvorix.AnimationEditor.Server.Helpers;
using Jalvorix.AnimationEditor.Server.RpcModels;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;
using Serilog;
using SharpGLTF.Schema2;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class ImportGltfClip
{
    public class Parameters
    {
        public required string ImportFilePath { get; init; }
        /// <summary>
        /// When blank, the name of the file's first animation is used; ClipNameSuffix is appended
        /// in either case.
        /// </summary>
        public string ClipName { get; init; }
        public AnimationClipSource? ClipSource { get; init; }
        public string ClipNameSuffix { get; init; }
        public bool IsDebugJsonOutputEnabled { get; init; }
        public string DebugJsonOutputPath { get; init; }
    }

    public static async Task<ImportGltfClipResult> HandleAsync(
        ILogger logger,
        ItemIndexer itemIndexer,
        MotionEngineWorld motionEngineWorld,
        Parameters parameters)
    {
        try
        {
            // The reader only opens the file; the glTF reader gets its raw BaseStream.
            using var readStream = new StreamReader(parameters.ImportFilePath);
            var gltfModel = GLTFReader.ReadModelFromByteStream(readStream.BaseStream);

            // The same key names the curve collection inside the layer and the last step of the
            // ClipTarget path, which is how the binding finds these curves.
            var referenceKey = new AnimatableReferenceKey("mainTarget");
            var clip = BuildAnimationClip(referenceKey, gltfModel, parameters);

            var model = motionEngineWorld.WorldView.GetItems<AnimationModel>().FirstOrDefault()
                        ?? CreateNewAnimationModel(itemIndexer, motionEngineWorld);
            var clipTarget = new ClipTarget(clip, model,
                MotionEngine.Lacs.AnimatableCollection.AnimatablePathFactory.PathFor().Layer("BakedLayer").Key(referenceKey.Key));

            motionEngineWorld.WorldView.AddItemToSource(clip);
            motionEngineWorld.WorldView.AddItemToSource(clipTarget);
            // The "D" format gives the hyphenated 36-character GUID, and the same string is
            // returned as ClipId, so clients can look the clip up with it.
            itemIndexer.CacheWithKey(clip, clip.Id.ToString("D"));

            // The debug write happens after registration, so if it throws, the result reports
            // failure even though the clip is already in the world.
            if (parameters.IsDebugJsonOutputEnabled && !string.IsNullOrEmpty(parameters.DebugJsonOutputPath))
            {
                await WriteDebugJsonOutput(clip, parameters.DebugJsonOutputPath);
            }

            return new ImportGltfClipResult { ClipId = clip.Id.ToString("D"), IsSuccessful = true };
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to import GLTF clip");
            return new ImportGltfClipResult { ClipId = null, IsSuccessful = false, ErrorMessage = ex.Message };
        }
    }

    private static AnimationClip BuildAnimationClip(AnimatableReferenceKey referenceKey, GLTFModel gltfModel,
        Parameters parameters)
    {
        var clipNameBuilder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(parameters.ClipName))
            clipNameBuilder.Append(parameters.ClipName);
        else
            clipNameBuilder.Append(gltfModel.ModelRoot.LogicalAnimations[0].Name);

        var clipDuration = gltfModel.ModelRoot.LogicalAnimations[0].Duration;

        if (!string.IsNullOrWhiteSpace(parameters.ClipNameSuffix))
            clipNameBuilder.Append(parameters.ClipNameSuffix);
        var clip = new AnimationClip(clipNameBuilder.ToString()) { Id = Guid.NewGuid(), ClipSource = parameters.ClipSource };

        var layer = BuildAnimationLayer(referenceKey, clipDuration,
            gltfModel.ModelRoot.LogicalAnimations[0].Channels);
        clip.Layers.Add(layer);

        return clip;
    }

    private static AnimationModel CreateNewAnimationModel(ItemIndexer itemIndexer,
        MotionEngineWorld motionEngineWorld)
    {
        // The default model comes with humanoid maps, and each map is added to the world as a
        // HumanoidDefinition bound to that model.
        var (model, humanoidMaps) = DefaultModelLoader.LoadDefaultModelWithHumanoidMaps();

        motionEngineWorld.Add(model);
        itemIndexer.CacheWithKey(model, model.Id.ToString("D"));

        foreach (var humanoidMap in humanoidMaps)
            motionEngineWorld.Add(HumanoidDefinition.BuildFromMap(model, humanoidMap, null));

        return model;
    }

    private static AnimationLayer BuildAnimationLayer(AnimatableReferenceKey referenceKey, float duration,
        IReadOnlyList<AnimationChannel> animationChannels)
    {
        var layer = new AnimationLayer("BakedLayer")
        {
            Enabled = true,
            Action = new AnimationAction
            {
                CurveCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>
                {
                    { referenceKey, new CurveCollection { Curves = new Dictionary<IAnimationPath, ICurve>(), } },
                },
                Constraints = new List<IAnimationConstraint>(),
            },
        };

        // The null-forgiving operator holds because the collection for this key was created just
        // above with an empty dictionary.
        var curves = layer.Action.CurveCollection[referenceKey].Curves!;
        foreach (var animationChannel in animationChannels)
        {
            var nodeAnimationPath = new NodeAnimationPath(
                GetPathSegments(animationChannel.TargetNode)
                    .Select(name => new NodeSegment(name))
                    .ToArray());
            
            // A case-sensitive exact match, so only a node named exactly "Hips" gets translation
            // curves.
            if (animationChannel.TargetNode.Name.Equals("Hips"))
            {
                AddPositionCurves(curves, animationChannel, nodeAnimationPath);
            }

            AddRotationCurves(curves, animationChannel, nodeAnimationPath);
        }

        return layer;
    }

    private static void AddPositionCurves(
        Dictionary<IAnimationPath, ICurve> curves,
        AnimationChannel channel,
        NodeAnimationPath path)
    {
        var sampler3 = channel.GetTranslationSampler();
        if (sampler3 is null)
            return;

        path.PropertySegment = new LocalPositionSegment();
        var curve = new SimpleVector3Curve();
        foreach (var keyframe in sampler3.GetLinearKeys())
        {
            var (t, point) = keyframe;
            // X is mirrored while Y and Z are kept, e.g. (1, 2, 3) becomes (-1, 2, 3); rotations
            // are converted by FromGltfToEngine instead.
            var convertedPoint = new Vector3(-point.X, point.Y, point.Z);
            curve.AddKey(TimeStruct.FromSeconds(t), convertedPoint);
        }

        // TryAdd keeps the first curve stored under an equal path and silently drops a later one.
        curves.TryAdd(path, curve);
    }

    private static void AddRotationCurves(
        Dictionary<IAnimationPath, ICurve> curves,
        AnimationChannel channel,
        NodeAnimationPath path)
    {
        var sampler = channel.GetRotationSampler();
        if (sampler is null)
            return;

        path.PropertySegment = new LocalRotationSegment(false);
        var curve = new RealQuaternionCurve();
        foreach (var keyframe in sampler.GetLinearKeys())
        {
            var (t, q) = keyframe;
            curve.AddKey(TimeStruct.FromSeconds(t), q.FromGltfToEngine());
        }

        curves.TryAdd(path, curve);
    }

    /// <summary>
    /// Returns the names from just below the scene root down to the node, root-most first when
    /// enumerated. For Root &gt; Armature &gt; Hips &gt; Spine and node Spine, it pushes Spine,
    /// Hips, Armature, and the stack enumerates as Armature, Hips, Spine. Unnamed nodes are
    /// skipped, and a node that is itself the root gives an empty stack.
    /// </summary>
    private static Stack<string> GetPathSegments(Node node)
    {
        var stack = new Stack<string>();
        var root = node;
        while (root.VisualParent is not null) 
            root = root.VisualParent;
        
        for (var n = node; n is not null; n = n.VisualParent)
        {
            if (ReferenceEquals(n, root))
                break;

            if (!string.IsNullOrEmpty(n.Name))
                stack.Push(n.Name);
        }

        return stack;
    }

    private static async Task WriteDebugJsonOutput(AnimationClip clip, string outputPath)
    {
        // StreamWriter without append overwrites any existing file at the path, and the whole clip
        // is serialized before anything is written.
        await using var writer = new StreamWriter(outputPath);
        var json = JsonSerializer.Serialize(clip, OptionsFactory.Instance);
        await writer.WriteAsync(json);
    }
}
