/*
 * Converts IAnimationPath values to and from JSON, handling only the NodeAnimationPath case. Write
 * emits an object whose first property is a "$type" tag, followed by "segments",
 * "attributeSegment" and "propertySegment" in that fixed order. Read walks the tokens in exactly
 * that order and throws JsonException on any deviation. The attribute and property segments are
 * passed back to the serializer with the same options, so whatever converters those options hold
 * decide their shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.Nodes.AnimationPath;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class AnimationPathConverter : JsonConverter<IAnimationPath>
{
	/// <summary>
	/// Expects the reader on the value's first token and leaves it on the closing EndObject, the
	/// last token of this value; a JSON null yields null without reading further.
	/// </summary>
	public override IAnimationPath Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType == JsonTokenType.Null)
		{
			return null;
		}
		
		if (reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Expected start object token, got {reader.TokenType}");
		}
		
		// Properties are read by position, not looked up by name, so "$type" must be the first
		// property; a document such as {"segments":[...],"$type":...} is rejected here.
		reader.Read();
		if (reader.TokenType != JsonTokenType.PropertyName)
		{
			throw new JsonException($"Expected property name, got {reader.TokenType}");
		}
		
		var unionType = reader.GetString();
		if (unionType != "$type")
		{
			throw new JsonException($"Expected property name to be '$type', got '{unionType}'");
		}
		
		reader.Read();
		if (reader.TokenType != JsonTokenType.String)
		{
			throw new JsonException($"Expected string token, got {reader.TokenType}");
		}

		var type = reader.GetString();
		switch (type)
		{
			case "NodeAnimationPath":
			{
				reader.Read();
				if(reader.TokenType != JsonTokenType.PropertyName)
				{
					throw new JsonException($"Expected property name, got {reader.TokenType}");
				}
				
				var propertyName = reader.GetString();
				if(propertyName != "segments")
				{
					throw new JsonException($"Expected property name to be 'segments', got '{propertyName}'");
				}
				
				reader.Read();
				if(reader.TokenType != JsonTokenType.StartArray)
				{
					throw new JsonException($"Expected start array token, got {reader.TokenType}");
				}
				
				var segments = new List<NodeSegment>();
				// Collects strings until EndArray; an empty array gives a path with no node
				// segments, and any non-string element, such as a number or null, throws.
				while (reader.Read())
				{
					if (reader.TokenType == JsonTokenType.EndArray)
					{
						break;
					}
					
					if (reader.TokenType != JsonTokenType.String)
					{
						throw new JsonException($"Expected string token, got {reader.TokenType}");
					}
					
					var v = reader.GetString()!;
					segments.Add(new NodeSegment(v));
				}
				
				// Steps off the array's EndArray onto the next property name.
				reader.Read();
				if (reader.TokenType != JsonTokenType.PropertyName)
				{
					throw new JsonException($"Expected property name, got {reader.TokenType}");
				}
				
				var attributeName = reader.GetString();
				if(attributeName != "attributeSegment")
				{
					throw new JsonException($"Expected property name to be 'attributeSegment', got '{attributeName}'");
				}
				
				// Moves onto the value's first token, where Deserialize expects the reader;
				// Deserialize leaves it on that value's last token, so the following Read reaches
				// the next property name.
				reader.Read();
				var attribute = JsonSerializer.Deserialize<AttributeSegment>(ref reader, options);
				
				reader.Read();
				if (reader.TokenType != JsonTokenType.PropertyName)
				{
					throw new JsonException($"Expected property name, got {reader.TokenType}");
				}

				var propertyName2 = reader.GetString();
				if (propertyName2 != "propertySegment")
				{
					throw new JsonException($"Expected property name to be 'propertySegment', got '{propertyName2}'");
				}
				
				reader.Read();
				// A JSON null here, which Write emits when PropertySegment is null, comes back as
				// null.
				var property = JsonSerializer.Deserialize<INodeAttributePropertySegment>(ref reader, options);
				
				// Advances to the outer object's EndObject, the final token of this value.
				reader.Read();
				
				return new NodeAnimationPath(segments.ToArray())
				{
					AttributeSegment = attribute,
					PropertySegment = property
				};
			}
			default:
				throw new JsonException($"Unsupported animation path type '{type}'");
		}
	}

	/// <summary>
	/// Only NodeAnimationPath is supported; any other implementation throws
	/// InvalidOperationException. Read demands the properties in the order they are written here.
	/// </summary>
	public override void Write(Utf8JsonWriter writer, IAnimationPath value, JsonSerializerOptions options)
	{
		switch (value)
		{
			case NodeAnimationPath nodeAnimationPath:
			{
				writer.WriteStartObject();
				writer.WriteString("$type", "NodeAnimationPath");
				writer.WriteStartArray("segments");
				foreach (var segment in nodeAnimationPath.Segments)
				{
					writer.WriteStringValue(segment.Name);
				}
				writer.WriteEndArray();
				writer.WritePropertyName("attributeSegment");
				JsonSerializer.Serialize(writer, nodeAnimationPath.AttributeSegment, options);
				writer.WritePropertyName("propertySegment");
				
				// Writes an explicit null rather than omitting the property, because Read requires
				// propertySegment to be present.
				if (nodeAnimationPath.PropertySegment != null)
				{
					JsonSerializer.Serialize(writer, nodeAnimationPath.PropertySegment, options);
				}
				else
				{
					writer.WriteNullValue();
				}
				
				writer.WriteEndObject();
				break;
			}
			default:
				throw new InvalidOperationException($"Unsupported animation path type '{value.GetType().Name}'");
		}
	}
}
