/*
 * Wraps each supported curve in an envelope {"$type": runtime class name, "curve": body}, so the
 * concrete class can be recovered when reading through the ICurve interface. The body is
 * serialized as the concrete type, so that type's own handling in options decides its layout. Both
 * directions accept only the four curve classes listed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.SimpleAnimXCurves;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class CurveConverter : JsonConverter<ICurve>
{
	public override ICurve Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// ConsumeStartObject moves onto the first property name, which ReadStringProperty checks
		// is "$type" before advancing past its value; the tag must therefore come first.
		reader.ConsumeStartObject();
		var curveType = reader.ReadStringProperty("$type");

		if (curveType == null)
		{
			throw new JsonException("Expected $type property, got null");
		}
		
		reader.ConsumePropertyName("curve");
		// Tags are matched with nameof, and Write produces them with GetType().Name, so renaming
		// one of these classes changes its tag and data written under the old name no longer
		// reads.
		ICurve? curve = curveType switch
		{
			nameof(SimpleFloatCurve) => JsonSerializer.Deserialize<SimpleFloatCurve>(ref reader, options),
			nameof(SimpleQuaternionCurve) => JsonSerializer.Deserialize<SimpleQuaternionCurve>(ref reader, options),
			nameof(SimpleVector3Curve) => JsonSerializer.Deserialize<SimpleVector3Curve>(ref reader, options),
			nameof(RealQuaternionCurve) => JsonSerializer.Deserialize<RealQuaternionCurve>(ref reader, options),
			_ => throw new JsonException($"Unsupported curve type '{curveType}'")
		};

		if(curve == null)
		{
			throw new JsonException($"Failed to deserialize curve of type '{curveType}'");
		}
		
		// Deserialize leaves the reader on the body's last token; this Read steps onto the
		// envelope's EndObject.
		reader.Read();
		return curve;
	}

	public override void Write(Utf8JsonWriter writer, ICurve value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		writer.WriteString("$type", value.GetType().Name);
		writer.WritePropertyName("curve");
		
		switch (value)
		{
			case SimpleFloatCurve floatCurve:
				JsonSerializer.Serialize(writer, floatCurve, options);
				break;
			case SimpleQuaternionCurve quaternionCurve:
				JsonSerializer.Serialize(writer, quaternionCurve, options);
				break;
			case SimpleVector3Curve vector3Curve:
				JsonSerializer.Serialize(writer, vector3Curve, options);
				break;
			case RealQuaternionCurve realQuaternionCurve:
				JsonSerializer.Serialize(writer, realQuaternionCurve, options);
				break;
			default:
				throw new InvalidOperationException($"Unsupported curve type '{value.GetType().Name}'");
		}
		
		writer.WriteEndObject();
	}
}
