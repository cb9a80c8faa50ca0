/*
 * Converts node attribute property segments to and from a flat JSON object. Its first property,
 * "$type", holds the runtime class name, and what follows depends on that type: a blendshape
 * weight segment adds "blendshapeName", a local rotation segment adds the boolean "isEuler", and
 * position and scale segments add nothing. Read dispatches on four literal type names and throws
 * JsonException for any other. Write dispatches on the runtime type and throws
 * InvalidOperationException outside those four. Because $type comes from GetType().Name, a value
 * reads back only when its class name equals one of the four literals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using Jalvorix.MotionEngine.Nodes.AnimationPath;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class NodeAttributePropertySegmentConverter : JsonConverter<INodeAttributePropertySegment>
    {
        /// <summary>
        /// Properties must come in the fixed order Write produces. After the type-specific part
        /// only one more Read is made, so the object has to end there. JSON null yields a null
        /// segment.
        /// </summary>
        public override INodeAttributePropertySegment? Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"Expected start object token, got {reader.TokenType}");
            }

            reader.Read(); // Read property name token
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException($"Expected property name, got {reader.TokenType}");
            }

            var propertyName = reader.GetString();
            if (propertyName != "$type")
            {
                throw new JsonException($"Expected property name to be '$type', got '{propertyName}'");
            }

            reader.Read(); // Read type token
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException($"Expected string token, got {reader.TokenType}");
            }

            var typeName = reader.GetString();

            INodeAttributePropertySegment? result;
            switch (typeName)
            {
                // Example: {"$type":"BlendshapeWeightSegment","blendshapeName":"smile"} reaches
                // this case with the reader on the type string and leaves it on the name value
                // "smile".
                case "BlendshapeWeightSegment":
                    // Property name
                    reader.Read();
                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        throw new JsonException($"Expected property name, got {reader.TokenType}");
                    }

                    // Name property
                    var name = reader.GetString();
                    if (name != "blendshapeName")
                    {
                        throw new JsonException(
                            $"Expected property name to be 'blendshapeName', got '{name}'");
                    }

                    // Name value
                    reader.Read();
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        throw new JsonException($"Expected string token, got {reader.TokenType}");
                    }

                    // GetString cannot return null here because the token was just checked to be a
                    // string, which the null-forgiving operator relies on.
                    result = new Jalvorix.MotionEngine.Mesh.BlendshapeWeightSegment(reader.GetString()!);
                    break;
                case "LocalRotationSegment":
                {
                    // Property name
                    reader.Read();
                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        throw new JsonException($"Expected property name, got {reader.TokenType}");
                    }

                    var prop = reader.GetString();
                    if (prop != "isEuler")
                    {
                        throw new JsonException(
                            $"Expected property name to be 'isEuler', got '{prop}'");
                    }

                    reader.Read();
                    // JSON booleans arrive as two distinct token types, so both are accepted
                    // before GetBoolean, which throws on any other token.
                    if (reader.TokenType != JsonTokenType.True && reader.TokenType != JsonTokenType.False)
                    {
                        throw new JsonException($"Expected boolean token, got {reader.TokenType}");
                    }

                    result = new LocalRotationSegment(reader.GetBoolean());
                    break;
                }
                // Position and scale segments carry no data, so the reader is still on the $type
                // string when the final Read below runs.
                case "LocalPositionSegment":
                    result = new LocalPositionSegment();
                    break;
                case "LocalScaleSegment":
                    result = new LocalScaleSegment();
                    break;
                default:
                    throw new JsonException($"Unsupported node attribute property segment type '{typeName}'");
            }

            // Moves onto the object's closing brace, where a converter must leave the reader. For
            // every supported case this is the token right after the last value consumed.
            reader.Read();
            return result;
        }

        public override void Write(Utf8JsonWriter writer, INodeAttributePropertySegment value,
            JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            var typeName = value.GetType().Name;
            writer.WriteString("$type", typeName);
            // The default branch throws rather than writing a bare $type, and Read rejects any
            // name outside its four literals anyway.
            switch (value)
            {
                case Jalvorix.MotionEngine.Mesh.BlendshapeWeightSegment bwSegment:
                    writer.WriteString("blendshapeName", bwSegment.Name);
                    break;
                case LocalRotationSegment lrSegment:
                    writer.WriteBoolean("isEuler", lrSegment.IsEuler);
                    break;
                case LocalPositionSegment or LocalScaleSegment:
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Unsupported node attribute property segment type '{typeName}'");
            }

            writer.WriteEndObject();
        }
    }
}
