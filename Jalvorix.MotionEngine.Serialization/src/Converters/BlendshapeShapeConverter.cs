/*
 * Serializes BlendshapeShape in one direction only. Write emits name, frameWeight and isAbsolute
 * directly and hands vertices, normals and tangents to the serializer with the same options, while
 * Read always throws NotSupportedException.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Mesh;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class BlendshapeShapeConverter: JsonConverter<BlendshapeShape>
{
	public override BlendshapeShape Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// Any attempt to deserialize a BlendshapeShape through options that contain this converter
		// fails here.
		throw new NotSupportedException("Reading BlendshapeShape is not supported.");
	}

	public override void Write(Utf8JsonWriter writer, BlendshapeShape value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		writer.WriteString("name", value.Name);
		writer.WriteNumber("frameWeight", value.FrameWeight);
		writer.WriteBoolean("isAbsolute", value.IsAbsolute);
		
		writer.WritePropertyName("vertices");
		JsonSerializer.Serialize(writer, value.Vertices, options);

		writer.WritePropertyName("normals");
		JsonSerializer.Serialize(writer, value.Normals, options);

		writer.WritePropertyName("tangents");
		JsonSerializer.Serialize(writer, value.Tangents, options);

		writer.WriteEndObject();
	}
}
