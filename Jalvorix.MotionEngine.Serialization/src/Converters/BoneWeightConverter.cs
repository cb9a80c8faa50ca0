/*
 * Reads and writes BoneWeight as an object with a "weights" float array and an "indices" int
 * array. It writes through the array helpers in JsonExtensions and reads each array through the
 * serializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Mesh;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class BoneWeightConverter : JsonConverter<BoneWeight>
{
	public override BoneWeight Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// A JSON null is rejected by this check, since it is not a StartObject token.
		if (reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Expected StartObject, found {reader.TokenType}");
		}

		// Both arrays start empty, so a missing property, or one set to JSON null, leaves an empty
		// array rather than null; e.g. {"weights":[0.5,0.5]} gives two weights and no indices.
		var weights = Array.Empty<float>();
		var indices = Array.Empty<int>();
		while (reader.Read())
		{
			if (reader.TokenType == JsonTokenType.EndObject)
			{
				return new BoneWeight { Weights = weights, Indices = indices };
			}

			if (reader.TokenType != JsonTokenType.PropertyName)
			{
				throw new JsonException($"Expected PropertyName, found {reader.TokenType}");
			}

			var propertyName = reader.GetString() ?? throw new JsonException("Expected name of property, got null");
			reader.Read();
			// Properties may come in any order; if one repeats, the last value wins, and any other
			// name throws.
			switch (propertyName)
			{
			case "weights":
				weights = JsonSerializer.Deserialize<float[]>(ref reader, options) ?? Array.Empty<float>();
				break;
			case "indices":
				indices = JsonSerializer.Deserialize<int[]>(ref reader, options) ?? Array.Empty<int>();
				break;
			default:
				throw new JsonException($"Unexpected property {propertyName}, expected weights or indices.");
			}
		}

		// Reached only when the input runs out before the object's closing brace.
		throw new JsonException("Unexpected end of JSON while reading BoneWeight.");
	}

	public override void Write(Utf8JsonWriter writer, BoneWeight value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		writer.WriteFloatArray(value.Weights, "weights");
		writer.WriteIntArray(value.Indices, "indices");
		writer.WriteEndObject();
	}
}
