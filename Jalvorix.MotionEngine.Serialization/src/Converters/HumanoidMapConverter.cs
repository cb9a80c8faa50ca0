/*
 * Serializes a HumanoidMap as its Map dictionary from HumanBone to string, leaving both directions
 * to the serializer with the same options; how those options write HumanBone dictionary keys sets
 * the key format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.HumanoidBones;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class HumanoidMapConverter: JsonConverter<HumanoidMap>
{
	public override HumanoidMap Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		return new HumanoidMap(
			JsonSerializer.Deserialize<Dictionary<HumanBone,string>>(ref reader, options)
		);
	}

	public override void Write(Utf8JsonWriter writer, HumanoidMap value, JsonSerializerOptions options)
	{
		JsonSerializer.Serialize(writer, value.Map, options);
	}
}
