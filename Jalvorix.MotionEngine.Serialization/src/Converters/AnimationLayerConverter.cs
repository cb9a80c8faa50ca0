/*
 * Converts an AnimationLayer to and from a JSON object with a fixed property order: name, enabled,
 * action, blendMode, range, holdLastFrame, blend, timeTransform, tags. Read pulls each property in
 * that order through the reader extension methods, builds the layer, then appends the tags. Write
 * emits the same order and writes null for an absent action, range, blend or time transform.
 * Nested values go through JsonSerializer with the caller's options, so any converter registered
 * there for those types applies.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class AnimationLayerConverter : JsonConverter<AnimationLayer>
{
    public override AnimationLayer Read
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

          reader.Read();
          var name = reader.ReadStringProperty("name");
          // A layer cannot be built without a name, because it is a constructor argument.
          if (name == null)
                throw new JsonException("'name' property cannot be null for AnimationLayer");

          var enabled        = reader.ReadBoolean("enabled");
          var action         = reader.ReadProperty<AnimationAction>("action", options);
          var blendMode      = reader.ReadRequiredProperty<BlendMethod.BlendMode>("blendMode", options);
          var range          = reader.ReadProperty<TimeRange?>("range", options);
          var holdLastFrame  = reader.ReadBoolean("holdLastFrame");
          // The blend curve is read as the non-generic ICurve and then narrowed with `as`. A curve
          // that is not an ICurve<float> becomes null instead of failing.
          var blend          = reader.ReadProperty<ICurve>("blend", options) as ICurve<float>;
          var timeTransform  = reader.ReadProperty<ITimeTransformer>("timeTransform", options);
          // A missing or null tags value becomes an empty list, so AddRange always receives a
          // list.
          var tags = reader.ReadPropertyOrDefault<List<string>>("tags", options) ?? new List<string>();

          var layer = new AnimationLayer(name)
                      {
                            Enabled = enabled,
                            Action  = action,
                            BlendMode = blendMode,
                            Range    = range,
                            HoldLastFrame = holdLastFrame,
                            Blend         = blend,
                            TimeTransform = timeTransform
                      };
          // Tags are appended to the layer's own collection rather than assigned, since the
          // initializer cannot set them.
          layer.Tags.AddRange(tags);

          return layer;
    }

    public override void Write
    (
          Utf8JsonWriter        writer,
          AnimationLayer        value,
          JsonSerializerOptions options
    )
    {
          writer.WriteStartObject();
          writer.WriteString("name", value.Name);
          writer.WriteBoolean("enabled", value.Enabled);
          writer.WritePropertyName("action");
          if (value.Action is not null)
                JsonSerializer.Serialize(writer, value.Action, options);
          else
                writer.WriteNullValue();
          writer.WritePropertyName("blendMode");
          // blendMode is serialized with null options, so the converters and naming policies in
          // the caller's options do not apply to it. Under default settings the enum is written as
          // its number.
          JsonSerializer.Serialize(writer, value.BlendMode, (JsonSerializerOptions)null);
          writer.WritePropertyName("range");
          // range is a nullable value. Without a value it is written as an explicit null so the
          // property is still present.
          if (value.Range.HasValue)
                JsonSerializer.Serialize(writer, value.Range, options);
          else
                writer.WriteNullValue();
          writer.WriteBoolean("holdLastFrame", value.HoldLastFrame);
          writer.WritePropertyName("blend");
          if (value.Blend is not null)
                JsonSerializer.Serialize<ICurve>(writer, (ICurve)value.Blend, options);
          else
                writer.WriteNullValue();
          writer.WritePropertyName("timeTransform");
          if (value.TimeTransform is not null)
                JsonSerializer.Serialize(writer, value.TimeTransform, options);
          else
                writer.WriteNullValue();
          writer.WritePropertyName("tags");
          JsonSerializer.Serialize(writer, value.Tags, options);

          writer.WriteEndObject();
    }
}
