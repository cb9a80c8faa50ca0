/*
 * Loads the embedded default model JSON and reads it by hand with a Utf8JsonReader. It expects an
 * object whose properties come in a fixed order: id, then hierarchy, then the optional
 * humanoidmaps. It returns a new AnimationModel wrapping the deserialized root node, paired with
 * the humanoid maps, which fall back to an empty list.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Jalvorix.MotionEngine.Common;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Serialization;
using Jalvorix.MotionEngine.Serialization.Converters;

namespace Jalvorix.AnimationEditor.Server.Helpers;

public static class DefaultModelLoader
{
    public static (AnimationModel, List<HumanoidMap>) LoadDefaultModelWithHumanoidMaps()
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        
        var modelJson = executingAssembly.GetResource("Jalvorix.AnimationEditor.Server.Resources.DefaultModel.json");
        
        var buffer = Encoding.UTF8.GetBytes(modelJson);

        var reader = new Utf8JsonReader(buffer);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected start of object when reading model");
        }

        reader.Read(); // Read the type name now

        // An id that does not parse as a Guid aborts loading with a JsonException.
        var rawId = reader.ReadStringProperty("id")!;
        if (!Guid.TryParse(rawId, out var modelId))
        {
            throw new JsonException($"Could not parse model id '{rawId}' as a Guid");
        }

        // The same shared serializer options are used for both the node tree and the humanoid
        // maps.
        var options = OptionsFactory.Instance;

        var rootNode = reader.ReadProperty<Node>("hierarchy", options);
        if (rootNode is null)
        {
            throw new JsonException("Could not deserialize model root node");
        }

        // Missing humanoid maps are tolerated, and a null result becomes an empty list in the
        // returned tuple.
        var humanoidMaps = reader.ReadPropertyOrDefault<List<HumanoidMap>>("humanoidmaps", options);

        reader.Read(); // Get to obj end
        
        return (new AnimationModel
        {
            Id = Guid.NewGuid(),
            Root = rootNode
        }, humanoidMaps ?? new List<HumanoidMap>());
    }
}
