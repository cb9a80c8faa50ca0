/*
 * Reads and writes a NodeAttribute as a two-property wrapper object, {"$type": name, "value":
 * payload}, where the name is the runtime class name and the payload is the concrete attribute
 * serialized with the same options. Read demands the two properties in exactly that order and
 * picks the concrete type from the name. Write produces the same layout, so its output feeds
 * straight back into Read. Only the two mesh attribute types carry a payload; any other type is
 * written with a null value and read back as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using Jalvorix.MotionEngine.Mesh;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class NodeAttributeConverter : JsonConverter<NodeAttribute>
    {
        /// <summary>
        /// Returns with the reader on the wrapper's closing brace, where System.Text.Json requires
        /// a converter to leave it. A JSON null is returned as a null attribute at once, with the
        /// reader still on that null token.
        /// </summary>
        public override NodeAttribute? Read(ref Utf8JsonReader reader, System.Type typeToConvert,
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

            var value = reader.GetString();
            reader.Read(); // Read the value property name token

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException($"Expected property name, got {reader.TokenType}");
            }

            var propName = reader.GetString();
            if (propName != "value")
            {
                throw new JsonException($"Expected property name to be 'value', got '{propName}'");
            }

            reader.Read(); // Read start object token
            // An unknown "$type" gives a null attribute, and its payload is skipped to its last token.
            var nodeAttribute = value switch
            {
                nameof(SkinnedMeshAttribute) => JsonSerializer.Deserialize<SkinnedMeshAttribute>(ref reader,
                    options),
                nameof(StaticMeshAttribute) => JsonSerializer.Deserialize<StaticMeshAttribute>(ref reader, options),
                _ => default(NodeAttribute)
            };
            // A known type whose payload is JSON null also lands here. Skip on a non-container
            // token leaves the reader where it is, so the following Read still reaches the
            // wrapper's closing brace.
            if (nodeAttribute is null)
            {
                reader.Skip();
            }
            reader.Read(); // Read end object token

            return nodeAttribute;
        }

        public override void Write(Utf8JsonWriter writer, NodeAttribute value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("$type", value.GetType().Name);
            writer.WritePropertyName("value");
            // Serializing as the concrete type keeps this JsonConverter<NodeAttribute> from being
            // chosen again for the payload, since a generic converter by default claims only its
            // exact type argument.
            switch (value)
            {
                case SkinnedMeshAttribute smAttr:
                    JsonSerializer.Serialize(writer, smAttr, options);
                    break;
                case StaticMeshAttribute statMeshAttr:
                    JsonSerializer.Serialize(writer, statMeshAttr, options);
                    break;
                default:
                    writer.WriteNullValue();
                    break;
            }

            writer.WriteEndObject();
        }
    }
}
