/*
 * Converts an AnimatablePath to and from a JSON object with two properties, layerSegmentName and
 * key. Write emits the name of the path's first segment and the path's key. Read passes those two
 * values back through AnimatablePathFactory to build the path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class AnimatablePathConverter : JsonConverter<AnimatablePath>
{
    public override AnimatablePath Read
    (
          ref Utf8JsonReader   reader,
          Type              typeToConvert,
          JsonSerializerOptions options
    )
    {
          // A JSON null gives a null path instead of an exception.
          if (reader.TokenType == JsonTokenType.Null)
                return null!;

          if (reader.TokenType != JsonTokenType.StartObject)
          {
                throw new JsonException($"Expected start object token, got {reader.TokenType}");
          }

          // Moves from StartObject onto the first property name. Read then calls
          // ReadStringProperty for layerSegmentName and then key, the same order Write emits them
          // in.
          reader.Read();
          var segmentName = reader.ReadStringProperty("layerSegmentName");
          var key         = reader.ReadStringProperty("key");

          return AnimatablePathFactory.PathFor()
                                            .Layer(segmentName!)
                                            .Key(key);
    }

    public override void Write
    (
          Utf8JsonWriter        writer,
          AnimatablePath        value,
          JsonSerializerOptions options
    )
    {
          writer.WriteStartObject();
          writer.WritePropertyName("layerSegmentName");
          // Only Segments[0] is written, so the path needs at least one segment here.
          JsonSerializer.Serialize(writer, value.Segments[0].Name, options);
          writer.WritePropertyName("key");
          JsonSerializer.Serialize(writer, value.Key, options);
          writer.WriteEndObject();
    }
}
