/*
 * Converts an AnimationAction to and from a JSON object shaped like {"name": ..., "curves": {key:
 * curveCollection, ...}}. Read walks the tokens in a fixed order: first name, then curves. Each
 * property inside curves becomes an AnimatableReferenceKey, and its value is deserialized as a
 * CurveCollection with the same options. Write emits the same shape, so its output can be read
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class AnimationActionConverter : JsonConverter<AnimationAction>
{
    public override AnimationAction Read
    (
          ref Utf8JsonReader   reader,
          Type              typeToConvert,
          JsonSerializerOptions options
    )
    {
          if (reader.TokenType == JsonTokenType.Null)
                return null!;

          if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException($"Expected StartObject, found {reader.TokenType}");

          // The dictionary starts out empty, so an empty "curves" object yields an action with no
          // curves rather than a null collection.
          var animationAction = new AnimationAction()
                                {
                                      CurveCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>()
                                };
          reader.Read();

          // "name" must be the first property; any other token here fails the read.
          if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException($"Expected PropertyName for 'name', found {reader.TokenType}");

          var name = JsonExtensions.ReadStringProperty(ref reader, "name");
          animationAction.Name = name;

          if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException($"Expected PropertyName for 'curves', found {reader.TokenType}");

          // After the name is read, the reader must sit on the next property, and that property
          // has to be "curves". Any extra property in between fails the read.
          var propertyName = reader.GetString();
          if (propertyName != "curves")
                throw new JsonException($"Expected property name to be 'curves', found {propertyName}");

          reader.Read();

          if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException($"Expected StartObject for 'curves', found {reader.TokenType}");

          // Each pass reads one property name and then its nested value. The closing brace of
          // "curves" ends the loop.
          while (reader.Read())
          {
                if (reader.TokenType == JsonTokenType.EndObject)
                      break;

                if (reader.TokenType != JsonTokenType.PropertyName)
                      throw new JsonException($"Expected PropertyName for 'curve', found {reader.TokenType}");

                var key = reader.GetString();
                reader.Read(); // Move to the start of the curve object

                // Deserialize consumes the whole curve value and leaves the reader on its last
                // token. The next Read therefore lands on the next key or on the closing brace.
                var curve = JsonSerializer.Deserialize<CurveCollection>(ref reader, options);
                // A null curve is dropped. A repeated key makes Dictionary.Add throw
                // ArgumentException.
                if (curve != null)
                      animationAction.CurveCollection.Add(new AnimatableReferenceKey(key!), curve);
          }

          // Move past the 'curves' object to the end of the action object
          reader.Read();

          // The reader now rests on the action's closing brace, which is where System.Text.Json
          // expects a converter's Read to stop.
          return animationAction;

    }

    public override void Write
    (
          Utf8JsonWriter        writer,
          AnimationAction       value,
          JsonSerializerOptions options
    )
    {
          writer.WriteStartObject();
          writer.WriteString("name", value.Name);

          // The curves object is always written, and left empty when CurveCollection is null, so
          // Read always finds it.
          writer.WriteStartObject("curves");
          if (value.CurveCollection is not null)
          {
                foreach (var pair in value.CurveCollection)
                {
                      // Entries whose key string is null are skipped, because a JSON property name
                      // cannot be null.
                      if (pair.Key.Key is null) continue;

                      writer.WritePropertyName(pair.Key.Key);
                      JsonSerializer.Serialize(writer, pair.Value, options);
                }
          }
          writer.WriteEndObject();


          writer.WriteEndObject();
    }
}
