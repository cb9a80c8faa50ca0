/*
 * Reads and writes a scene Node as an object with four properties in fixed order: "name",
 * "transform", an "attributes" array and a "children" array, the last holding nested nodes in the
 * same shape. Read creates the node, applies the local position, rotation and scale from the
 * transform, appends the attributes, and attaches each child to the new node. Write emits the same
 * order, handing attributes to whatever converter the options supply and recursing directly into
 * itself for children.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using Jalvorix.MotionEngine.Nodes;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class NodeConverter : JsonConverter<Node>
    {
        /// <summary>
        /// Property names are checked one by one rather than looked up, so reordered or missing
        /// properties throw JsonException. A JSON null node is rejected as well, since only
        /// StartObject is accepted.
        /// </summary>
        public override Node? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"Expected StartObject token, found {reader.TokenType}");
            }

            reader.Read();
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException($"Expected PropertyName token, got {reader.TokenType}");
            }

            var prop = reader.GetString();
            if (prop != "name")
            {
                throw new JsonException($"Expected property name to be 'name', got '{prop}'");
            }

            reader.Read();
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException($"Expected string token, got {reader.TokenType}");
            }

            var name = reader.GetString();
            if (name == null)
            {
                throw new JsonException("Expected name to be non-null");
            }

            reader.Read();
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException($"Expected PropertyName token, got {reader.TokenType}");
            }

            prop = reader.GetString();
            if (prop != "transform")
            {
                throw new JsonException($"Expected property name to be 'transform', got '{prop}'");
            }

            reader.Read();
            // The transform is decoded by ReadTransform and encoded by WriteTransform in Write, so
            // the two must agree on its layout. The Read that follows moves on to the "attributes"
            // property name.
            var (pos, rot, scale) = reader.ReadTransform();
            reader.Read();

            var node = new Node(name);
            node.SetLocalPosition(pos);
            node.SetLocalRotation(rot);
            node.SetLocalScale(scale);

            prop = reader.GetString();
            if (prop != "attributes")
            {
                throw new JsonException($"Expected property name to be 'attributes', got '{prop}'");
            }

            reader.Read(); // Read attributes token
            // The array goes through the options, so each element is decoded by whatever converter
            // they resolve for NodeAttribute. A null array leaves Attributes unchanged.
            var attributes = JsonSerializer.Deserialize<NodeAttribute[]>(ref reader, options);
            reader.Read(); // Read children property name token
            if (attributes != null)
            {
                node.Attributes.AddRange(attributes);
            }

            prop = reader.GetString();
            if (prop != "children")
            {
                throw new JsonException($"Expected property name to be 'children', got '{prop}'");
            }

            reader.Read(); // Read children token
            // Children are deserialized through the options as a Node array and are each built
            // fully before being parented to this node.
            var children = JsonSerializer.Deserialize<Node[]>(ref reader, options);
            reader.Read(); // Read end object token
            // A null children array is treated as empty, so the node is returned without children.
            children ??= Array.Empty<Node>();
            foreach (var child in children)
            {
                child.SetParent(node, false);
            }

            return node;
        }

        public override void Write(Utf8JsonWriter writer, Node value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("name", value.Name);
            writer.WriteTransform("transform", value);
            writer.WriteStartArray("attributes");
            foreach (var attribute in value.Attributes)
            {
                JsonSerializer.Serialize(writer, attribute, options);
            }

            writer.WriteEndArray();
            writer.WriteStartArray("children");
            foreach (var child in value.Children)
            {
                // Calling Write directly keeps every descendant in this converter's format,
                // whatever the options hold.
                Write(writer, child, options);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}
