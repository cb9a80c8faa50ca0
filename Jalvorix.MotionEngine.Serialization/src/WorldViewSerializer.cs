/*
 * Saves a world view's animation models, humanoid definitions, clips, clip targets and clip
 * segments as a set of JSON files through a target manager, and rebuilds a world from such files
 * through a source manager. Serialize first writes "scene-properties.json", a header listing each
 * model file, each clip file and one segment file per clip, then writes those files in that order.
 * Deserialize reads that header and walks its lists: models first, then the meshes found in their
 * node attributes, then clips, whose targets look up loaded models by Guid, then segments, which
 * look up loaded clips by id string. That order is required, since each later stage resolves
 * references against what the earlier stage loaded.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalvorix.MotionEngine.Common;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Serialization.Converters;
using Jalvorix.MotionEngine.Serialization.Sources;
using Jalvorix.MotionEngine.Serialization.Targets;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using AnimationClip = Jalvorix.MotionEngine.Serialization.Dto.AnimationClip;

namespace Jalvorix.MotionEngine.Serialization;

public class WorldViewSerializer
{
    /// <summary>
    /// Used only by the writing methods; the static Deserialize entry point passes a
    /// NullSerializeTargetManager here.
    /// </summary>
    private readonly ISerializeTargetManager _targetManager;
    /// <summary>
    /// Used only by the reading methods; the static Serialize entry point passes a
    /// NullSerializeSourceManager here.
    /// </summary>
    private readonly ISerializeSourceManager _sourceManager;
    
    /// <summary>
    /// Written into the header as FormatVersion on every save.
    /// </summary>
    private const string CURRENT_VERSION = "0.1.3";
    
    /// <summary>
    /// Compact output with validation on, so a writer call that would produce malformed JSON (for
    /// example a value without a property name) throws instead of writing it.
    /// </summary>
    private readonly JsonWriterOptions _writerOptions;
    private readonly JsonSerializerOptions _jsonOptions;

    public WorldViewSerializer(ISerializeTargetManager targetManager, ISerializeSourceManager sourceManager, ConverterPolicy converterPolicy = ConverterPolicy.Strict)
    {
        _targetManager = targetManager;
        _sourceManager = sourceManager;
    
    
        _writerOptions = new JsonWriterOptions
        {
            Indented            = false,
            SkipValidation      = false
        };
        
        _jsonOptions = OptionsFactory.Instance;
    }
    
    /// <summary>
    /// Cancellation is only checked between files, after each synchronous write, so a single large
    /// model or clip file is always written completely.
    /// </summary>
    public static async Task Serialize(
        SceneOverview                 overview,
        Jalvorix.MotionEngine.WorldView.IWorldView? worldView,
        ISerializeTargetManager       targetManager,
        CancellationToken             token)
    {
        ArgumentNullException.ThrowIfNull(worldView);
        
        var serializer = new WorldViewSerializer(targetManager, new NullSerializeSourceManager(),ConverterPolicy.Strict);
        // Called before the first target file is created.
        targetManager.Prepare();
        
        var models = worldView.GetItems<AnimationModel>()
            .ToReadOnlyList();
        
        // Each file name is derived from the model's Id, so a model with Id g is written to
        // "model-g.json". ToFrozenDictionary throws if the same model instance appears twice.
        var modelIdMap = models.ToFrozenDictionary(m => m, m => m.Id);
        
        var humanoidDefinitions = worldView.GetItems<HumanoidDefinition>()
            .ToReadOnlyList();
        
        var clips = worldView.GetItems<Lacs.AnimationClip>().ToReadOnlyList();
        var clipIdMap = clips.ToFrozenDictionary(c => c, c => c.Id);
        
        var clipTargets = worldView.GetItems<ClipTarget>().ToReadOnlyList();
        
        var clipSegments = worldView.GetItems<ClipSegment>().ToReadOnlyList();
        
        var serializationHeader = new SerializationHeader
        {
            FormatVersion = CURRENT_VERSION,
            SceneOverview = overview,
            Models        = models
                .Select(m => new ModelHeaderInfo($"model-{modelIdMap[m]}.json", m.Root.Name))
                .ToReadOnlyList(),
            Clips         = clips
                .Select(c => new ClipHeaderInfo($"clip-{clipIdMap[c]}.json", c.Name ?? throw new InvalidOperationException("Clip has no name"), c.Duration.GetSeconds<float>()))
                .ToReadOnlyList(),
            ClipSegments  = clipSegments
                .GroupBy(x => x.Clip.Id.ToString("D"))
                .Select(x => new ClipSegmentHeaderInfo(x.Key, $"clip-segment-{x.Key}.json"))
                .ToReadOnlyList()
        };
        
        await serializer.SerializeHeaderAsync(serializationHeader, token);

        foreach (var model in models)
        {
            // Only humanoid definitions whose Model is this exact model instance are stored with
            // it.
            serializer.SerializeHierarchy($"model-{modelIdMap[model]}.json", model, humanoidDefinitions.Where(hd=>hd.Model==model));
            token.ThrowIfCancellationRequested();
        }

        foreach (var clip in clips)
        {
            var filePath = $"clip-{clipIdMap[clip]}.json";
            // Clip targets are matched to the clip by reference; each target's model must be in
            // modelIdMap or WriteClipTargets throws.
            serializer.SerializeAnimationClip(filePath, clip, modelIdMap, clipTargets.Where(ct=>ct.Clip == clip));
            token.ThrowIfCancellationRequested();
        }
        
        // One file per clip that has segments; clips without segments get no segment file and no
        // header entry.
        foreach(var segmentsGroup in clipSegments.GroupBy(x=>x.Clip.Id))
        {
            var filePath = $"clip-segment-{segmentsGroup.Key:D}.json";
            serializer.SerializeClipSegments(filePath, segmentsGroup);
            token.ThrowIfCancellationRequested();
        }
    }

    public static async Task<(SceneOverview overview, IWorldView world)> Deserialize(
        ISerializeSourceManager sourceManager,
        CancellationToken cancellationToken)
    {
        // Called before any source is opened.
        sourceManager.Prepare();
        
        var serializer = new WorldViewSerializer(new NullSerializeTargetManager(), sourceManager, ConverterPolicy.Strict);
        
        var manifest = await serializer.DeserializeHeader(cancellationToken);
        
        var world = new MotionEngineWorld();
        // Keyed by the Guid stored in each model file; Add throws if two model files carry the
        // same id.
        var modelLookup = new Dictionary<Guid, AnimationModel>();
        // Keyed by the clip Guid in its default "D" string form, which matches the ClipId strings
        // the header stores for segment files.
        var clipLookup = new Dictionary<string, Lacs.AnimationClip>();
        var allMeshes = new List<MeshAsset>();
        foreach (var modelInfo in manifest.Models)
        {
            var modelPath = modelInfo.FilePath;
            var (model, humanoidMap) = serializer.DeserializeModel(modelPath);
            // Meshes are de-duplicated by name only within one model; a mesh name appearing in two
            // models is collected once per model.
            allMeshes.AddRange(CollectMeshesFromModel(model.Root));
            modelLookup.Add(model.Id, model);
            world.Add(model);
            
            // A fresh lookup per model, so skinned mesh bones can only resolve to nodes of their
            // own model's hierarchy.
            var nodeLookup = new Dictionary<string, Node>();
            // Must run before FixupAttributeRefs, which depends on the lookup being complete.
            FixupNodeRefs(model.Root, nodeLookup);
            FixupAttributeRefs(model.Root, nodeLookup);
            
            foreach(var map in humanoidMap)
            {
                world.Add(HumanoidDefinition.BuildFromMap(model, map, null));
            }
        }

        // Meshes are added after all models, in the order they were collected.
        foreach (var mesh in allMeshes)
        {
            world.Add(mesh);
        }

        
        foreach (var clipInfo in manifest.Clips)
        {
            var clipPath = clipInfo.FilePath;
            var (clip, aniTargets) = await serializer.DeserializeClip(clipPath, modelLookup, cancellationToken);
            clipLookup.Add(clip.Id.ToString(), clip);
            world.Add(clip);
            foreach (var t in aniTargets)
            {
                world.Add(t);
            }
        }

        foreach (var clipSegmentInfo in manifest.ClipSegments)
        {
            // A segment file whose clip id was not among the loaded clips stops the whole load.
            if (!clipLookup.TryGetValue(clipSegmentInfo.ClipId, out var clip))
            {
                throw new InvalidOperationException(
                    $"Could not find clip '{clipSegmentInfo.ClipId}' for segment");
            }
            var clipSegments = await serializer.DeserializeClipSegments(clip, clipSegmentInfo, cancellationToken);
            foreach(var segment in clipSegments)
            {
                world.Add(segment);
            }
        }

        return (manifest.SceneOverview, world.WorldView);
    }

    /// <summary>
    /// Walks the node tree depth first: a node's own attributes, then its children.
    /// </summary>
    private static IReadOnlyList<MeshAsset> CollectMeshesFromModel(Node node)
    {
        return CollectMeshesFromModel(node, new List<MeshAsset>());
    }
    
    private static IReadOnlyList<MeshAsset> CollectMeshesFromModel(Node node, List<MeshAsset> meshes)
    {
        foreach (var attribute in node.Attributes)
        {
            switch (attribute)
            {
                // Skinned and static mesh attributes must carry a mesh; any other attribute type
                // is ignored.
                case SkinnedMeshAttribute skinnedMesh:
                    if (skinnedMesh.Mesh == null)
                    {
                        throw new InvalidOperationException($"Skinned mesh attribute {skinnedMesh.Name} has no mesh");
                    }
                    meshes.Add(skinnedMesh.Mesh);
                    break;
                case StaticMeshAttribute staticMesh:
                    if (staticMesh.Mesh == null)
                    {
                        throw new InvalidOperationException("Static mesh attribute has no mesh");
                    }
                    meshes.Add(staticMesh.Mesh);
                    break;
            }
        }

        foreach (var child in node.Children)
        {
            CollectMeshesFromModel(child, meshes);
        }

        // Every recursive call also returns a filtered list, but only the outermost result is
        // used; DistinctBy keeps the first mesh seen for each name in visit order.
        return meshes.DistinctBy(mesh => mesh.Name).ToReadOnlyList();
    }

    /// <summary>
    /// Despite the name, only fills the lookup with every node in the tree, keyed by name; Add
    /// throws if two nodes share a name.
    /// </summary>
    private static void FixupNodeRefs(Node node, IDictionary<string, Node> nodeLookup)
    {
        nodeLookup.Add(node.Name, node);
        foreach (var child in node.Children)
        {
            FixupNodeRefs(child, nodeLookup);
        }
    }

    /// <summary>
    /// Replaces each node referenced by a skinned mesh, its RootBone and every entry in Bones, with
    /// the hierarchy node of the same name, so the attribute points into the model's own tree. Any
    /// name not in the lookup throws.
    /// </summary>
    private static void FixupAttributeRefs(Node node, IDictionary<string, Node> nodeLookup)
    {
        foreach (var attribute in node.Attributes)
        {
            switch (attribute)
            {
                case SkinnedMeshAttribute skinnedMesh:
                    if (skinnedMesh.RootBone != null)
                    {
                        if (nodeLookup.TryGetValue(skinnedMesh.RootBone.Name, out var rootBone))
                        {
                            skinnedMesh.RootBone = rootBone;
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                $"Could not find node '{skinnedMesh.RootBone.Name}' for skinned mesh root bone");
                        }
                    }

                    if (skinnedMesh.Bones is not null)
                    {
                        // Entries are replaced in place, so the Bones array keeps its length and
                        // order.
                        for (var i = 0; i < skinnedMesh.Bones.Length; i++)
                        {
                            if (nodeLookup.TryGetValue(skinnedMesh.Bones[i].Name, out var bone))
                            {
                                skinnedMesh.Bones[i] = bone;
                            }
                            else
                            {
                                throw new InvalidOperationException(
                                    $"Could not find node '{skinnedMesh.Bones[i].Name}' for skinned mesh bone");
                            }
                        }
                    }
                    
                    break;
                case StaticMeshAttribute:
                    break;
            }
        }
        
        foreach (var childNode in node.Children)
        {
            FixupAttributeRefs(childNode, nodeLookup);
        }
    }

    private async Task<SerializationHeader> DeserializeHeader(CancellationToken cancellationToken)
    {
        using var source = _sourceManager.CreateSource("scene-properties.json");
        // ParseAsync yields null when the file holds the JSON literal null, which the check below
        // rejects.
        var node = await JsonNode.ParseAsync(source.Source, cancellationToken: cancellationToken);
        if (node == null)
        {
            throw new JsonException("Could not parse scene-properties.json");
        }
        return SerializationHeader.FromJsonNode(node, _jsonOptions);
    }

    /// <summary>
    /// Reads properties in the sequence id, hierarchy, then humanoidmaps, the order
    /// SerializeHierarchy writes them.
    /// </summary>
    private (AnimationModel, List<HumanoidMap>) DeserializeModel(string modelPath)
    {
        using var source = _sourceManager.CreateSource(modelPath);
        // The whole source is read into memory because Utf8JsonReader works over a buffer rather
        // than a stream.
        var reader = new Utf8JsonReader(source.Source.ReadToEnd());
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected start of object when reading model");
        }
        // Moves from the StartObject token onto the first property.
        reader.Read();
        var idString = reader.ReadStringProperty("id");
        if(!Guid.TryParse(idString, out var modelId))
        {
            throw new JsonException($"Could not parse model id '{idString}' as a Guid");
        }
        var root = reader.ReadProperty<Node>("hierarchy", _jsonOptions);
        if (root == null)
        {
            throw new JsonException("Could not deserialize model root node");
        }

        // A model file without humanoid maps yields an empty list, so the caller adds no humanoid
        // definitions for it.
        var humanoidDefinitions =
            reader.ReadPropertyOrDefault<List<HumanoidMap>>("humanoidmaps", _jsonOptions, null) ?? new List<HumanoidMap>();
        // Advances past the last value read.
        reader.Read();
        return (new AnimationModel
        {
            Id   = modelId,
            Root = root
        }, humanoidDefinitions);
    }
    
    private async Task<(Lacs.AnimationClip, List<ClipTarget>)> DeserializeClip(
        string clipPath,
        Dictionary<Guid, AnimationModel> modelLookup,
        CancellationToken cancellationToken)
    {
        using var source = _sourceManager.CreateSource(clipPath);
        // DeserializeAsync returns null when the file holds the JSON literal null.
        var jsonClip = await JsonSerializer.DeserializeAsync<AnimationClip>(
            source.Source, _jsonOptions, cancellationToken);
        
        if (jsonClip == null)
        {
            throw new InvalidOperationException($"Could not deserialize clip from file '{clipPath}'");
        }
        
        var clip = new Lacs.AnimationClip(jsonClip.Name)
        {
            Id          = jsonClip.Id,
            ClipSource  = jsonClip.ClipSource
        };
        clip.Layers.AddRange(jsonClip.Layers);

        var clipTargets = new List<ClipTarget>();
        // Each target's model Guid must match a model loaded earlier; an unknown Guid throws.
        foreach (var jsonTarget in jsonClip.Targets)
        {
            if (!modelLookup.TryGetValue(jsonTarget.Target, out var target))
            {
                throw new InvalidOperationException(
                    $"Could not find model with id {jsonTarget.Target} for clip target");
            }
            
            clipTargets.Add(new ClipTarget(clip, target, jsonTarget.Path));
        }

        return (clip, clipTargets);
    }

    private async Task<List<ClipSegment>> DeserializeClipSegments(Lacs.AnimationClip clipRef, ClipSegmentHeaderInfo clipSegmentInfo,
        CancellationToken               cancellationToken)
    {
        var clipSegments = new List<ClipSegment>();
        using var source = _sourceManager.CreateSource(clipSegmentInfo.FilePath);
        var jsonClips = await JsonSerializer.DeserializeAsync<IReadOnlyList<Dto.ClipSegment>>(
            source.Source, _jsonOptions, cancellationToken);

        if (jsonClips == null)
        {
            throw new InvalidOperationException($"Could not deserialize clip segments from file '{clipSegmentInfo.FilePath}'");
        }

        // Ticks is read as a pair: index 0 becomes the range start and index 1 the end, the same
        // layout SerializeClipSegments writes.
        clipSegments.AddRange(jsonClips.Select(cs => new ClipSegment(cs.Id, clipRef, cs.TrackId, cs.Name)
        {
            Range = new TimeRange(TimeStruct.FromTicks(cs.Ticks[0]), TimeStruct.FromTicks(cs.Ticks[1])),
            ApplyLoopMagic = cs.ApplyLoopMagic,
            ApplyClosedLoop = cs.ApplyClosedLoop,
            ApplyLockAxis = cs.ApplyLockAxis,
            ApplyStartFromOrigin = cs.ApplyStartFromOrigin,
            TransitionTimeTicks = cs.TransitionTimeTicks
        }));
        
        return clipSegments;
    }

    /// <summary>
    /// Writes one object with the properties id, clipSource, name, layers and targets, which
    /// DeserializeClip reads back as the Dto.AnimationClip type.
    /// </summary>
    private void SerializeAnimationClip(string destFile, Lacs.AnimationClip clip, IDictionary<AnimationModel, Guid> modelIdMap,
        IEnumerable<ClipTarget> clipTargets)
    {
        using var target = _targetManager.CreateTarget(destFile);
        // Declared after the target, so the writer is disposed first and flushes its buffered
        // output into the target before the target itself is disposed.
        using var jsonWriter = new Utf8JsonWriter(target.Target, _writerOptions);
        jsonWriter.WriteStartObject();
        
        jsonWriter.WriteString("id", clip.Id.ToString());
        jsonWriter.WritePropertyName("clipSource");
        JsonSerializer.Serialize(jsonWriter, clip.ClipSource, _jsonOptions);
        
        jsonWriter.WriteString("name",clip.Name);
        jsonWriter.WritePropertyName("layers");
        JsonSerializer.Serialize(jsonWriter, clip.Layers, _jsonOptions);
        jsonWriter.WritePropertyName("targets");
        WriteClipTargets(jsonWriter, clipTargets, _jsonOptions, modelIdMap);
        jsonWriter.WriteEndObject();
    }

    private static void WriteClipTargets(
        Utf8JsonWriter jsonWriter,
        IEnumerable<ClipTarget> clipTargets,
        JsonSerializerOptions options,
        IDictionary<AnimationModel, Guid> modelIdMap)
    {
        // modelIdMap lookup throws KeyNotFoundException if a target refers to a model that was not
        // among the saved models.
        var jsonClipTargets = clipTargets
            .Select(ct => Dto.ClipTarget.FromClipTarget(ct, modelIdMap[ct.Target])).ToList();
        
        JsonSerializer.Serialize(jsonWriter, jsonClipTargets, options);
    }
    
    private async Task SerializeHeaderAsync(SerializationHeader header, CancellationToken token)
    {
        // Fixed name that DeserializeHeader opens on load.
        using var target = _targetManager.CreateTarget("scene-properties.json");
        await JsonSerializer.SerializeAsync(target.Target, header, _jsonOptions, token);
    }
    
    /// <summary>
    /// Writes one object with id, hierarchy and humanoidmaps in the order DeserializeModel expects
    /// to read them.
    /// </summary>
    private void SerializeHierarchy(
        string                         destFile,
        AnimationModel                 node,
        IEnumerable<HumanoidDefinition> boneMappings)
    {
        using var target = _targetManager.CreateTarget(destFile);
        // Disposed before the target, so its buffered JSON is flushed first.
        using var jsonWriter = new Utf8JsonWriter(target.Target, _writerOptions);
        jsonWriter.WriteStartObject();
        jsonWriter.WriteString("id", node.Id.ToString());
        
        jsonWriter.WritePropertyName("hierarchy");
        JsonSerializer.Serialize(jsonWriter, node.Root, _jsonOptions);
        
        jsonWriter.WritePropertyName("humanoidmaps");
        // An empty definitions sequence still writes the property.
        WriteHumanoidDefinitions(jsonWriter, boneMappings, _jsonOptions);
        jsonWriter.WriteEndObject();
    }
    
    private void SerializeClipSegments(string filename, IEnumerable<ClipSegment> clipSegments)
    {
        using var target = _targetManager.CreateTarget(filename);

        // A segment spanning ticks 0 to 48000 is stored as Ticks [0, 48000], start then end.
        var dtoClipSegments = clipSegments.Select(x => new Dto.ClipSegment
        {
            Id = x.Id,
            TrackId = x.TrackId,
            Name = x.Name,
            Ticks = [ x.Range.Start.Ticks, x.Range.End.Ticks ],
            ApplyLoopMagic = x.ApplyLoopMagic,
            ApplyClosedLoop = x.ApplyClosedLoop,
            ApplyStartFromOrigin = x.ApplyStartFromOrigin,
            ApplyLockAxis = x.ApplyLockAxis,
            TransitionTimeTicks = x.TransitionTimeTicks
        }).ToArray();
        
        JsonSerializer.Serialize(target.Target, dtoClipSegments);
    }
    
    private static void WriteHumanoidDefinitions(Utf8JsonWriter jsonWriter, IEnumerable<HumanoidDefinition> definitions, JsonSerializerOptions options)
    {
        var humanoidMaps = new List<HumanoidMap>();
        // Each definition is turned into a HumanoidMap, the form HumanoidDefinition.BuildFromMap
        // turns back into a definition on load.
        humanoidMaps.AddRange(definitions.Select(HumanoidDefinition.BuildToMap));
        IEnumerable<HumanoidMap> dtos = new DisposeWrapper<HumanoidMap>(humanoidMaps);
        JsonSerializer.Serialize(jsonWriter, dtos, options);
    }
}
