/*
 * Maps a CurveCollection's dictionary from animation path to curve onto JSON as
 * {"curves":[{"path":...,"curve":...},...]}, with each key written as a full object beside its
 * value. Each path and curve is passed back to the serializer with the same options, so the
 * IAnimationPath and ICurve converters held there decide their shape. A null Curves dictionary is
 * written as "curves": null, and Read then returns a null collection rather than an empty one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public class CurveCollectionConverter : JsonConverter<CurveCollection>
{
	public override CurveCollection Read(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if(reader.TokenType == JsonTokenType.Null)
		{
			return null;
		}
		
		if(reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Expected StartObject, found {reader.TokenType}");
		}
		
		// Only the single property "curves" is accepted, and it must be the first property.
		reader.Read();
		if (reader.TokenType != JsonTokenType.PropertyName)
		{
			throw new JsonException($"Expected PropertyName for 'curves', found {reader.TokenType}");
		}
		
		var propertyName = reader.GetString();
		if (propertyName != "curves")
		{
			throw new JsonException($"Expected property name to be 'curves', found {propertyName}");
		}
		
		reader.Read();
		// For "curves": null the reader is moved onto the closing EndObject before returning, so
		// the whole object is consumed; the result is null, not a CurveCollection with null
		// Curves.
		if(reader.TokenType == JsonTokenType.Null)
		{
			reader.Read();
			return null;
		}
		
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException($"Expected StartArray for 'curves', found {reader.TokenType}");
		}
		
		var curves = new Dictionary<IAnimationPath, ICurve>();
		while (reader.Read())
		{
			if (reader.TokenType == JsonTokenType.EndArray)
			{
				break;
			}
			
			if (reader.TokenType != JsonTokenType.StartObject)
			{
				throw new JsonException($"Expected StartObject for 'curve', found {reader.TokenType}");
			}
			
			IAnimationPath? path = null;
			ICurve? curve = null;
			// Inside each pair object, "path" and "curve" may appear in either order; this loop
			// ends on that object's EndObject.
			while (reader.Read())
			{
				if (reader.TokenType == JsonTokenType.EndObject)
				{
					break;
				}
				
				if (reader.TokenType != JsonTokenType.PropertyName)
				{
					throw new JsonException($"Expected PropertyName for 'path' or 'curve', found {reader.TokenType}");
				}
				
				var propertyName2 = reader.GetString();
				reader.Read();
				
				switch (propertyName2)
				{
					case "path":
						path = JsonSerializer.Deserialize<IAnimationPath>(ref reader, options);
						break;
					case "curve":
						curve = JsonSerializer.Deserialize<ICurve>(ref reader, options);
						break;
					default:
						throw new JsonException($"Unexpected property name {propertyName2}");
				}
			}
			
			// A pair that lacks either member, or whose member is JSON null, is rejected.
			if(path == null || curve == null)
			{
				throw new JsonException("Missing path or curve");
			}
			
			// Dictionary.Add throws ArgumentException when two entries have paths that compare
			// equal under the key type's equality.
			curves.Add(path, curve);
		}

		// Moves from the array's EndArray onto the outer EndObject, the last token of this value.
		reader.Read();
		
		return new CurveCollection()
		{
			Curves = curves
		};
	}

	public override void Write(Utf8JsonWriter writer, CurveCollection value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();

		if (value.Curves == null)
		{
			writer.WriteNull("curves");
		}
		else
		{
			writer.WriteStartArray("curves");
			
			foreach (var item in value.Curves)
			{
				writer.WriteStartObject();
				writer.WritePropertyName("path");
				JsonSerializer.Serialize(writer, item.Key, options);
				
				writer.WritePropertyName("curve");
				JsonSerializer.Serialize(writer, item.Value, options);
				writer.WriteEndObject();
			}
			
			writer.WriteEndArray();
		}

		writer.WriteEndObject();
	}
}
