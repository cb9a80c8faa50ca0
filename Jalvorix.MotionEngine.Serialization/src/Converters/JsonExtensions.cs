/*
 * Provides Utf8JsonReader and Utf8JsonWriter helpers that the converters use to read and write
 * JSON token by token. The writers emit vectors and quaternions as plain number arrays and a node
 * transform as an object of three such arrays, and the readers expect those exact layouts in a
 * fixed property order. The reader helpers follow two position rules. ReadVector3 and
 * ReadQuaternion start on the token before the property name and stop on the array's EndArray.
 * ReadStringProperty, the Consume methods, ReadNumber, ReadBoolean and the Read*Property methods
 * start on the current token and leave the reader on the token after what they consumed, so calls
 * chain without extra Read calls.
 */
using System.Numerics;
using System.Text.Json;
using Jalvorix.MotionEngine.Nodes;

namespace Jalvorix.MotionEngine.Serialization.Converters;

public static class JsonExtensions
{
	/// <summary>
	/// Writes a Vector3 as a named three-element array [x, y, z], widening each float to double;
	/// e.g. (1, 2, 3) becomes "name":[1,2,3].
	/// </summary>
	public static void WriteVector3(this Utf8JsonWriter jsonWriter, string name, Vector3 v)
	{
		jsonWriter.WriteStartArray(name);
		jsonWriter.WriteNumberValue((double)v.X);
		jsonWriter.WriteNumberValue((double)v.Y);
		jsonWriter.WriteNumberValue((double)v.Z);
		jsonWriter.WriteEndArray();
	}
	
	/// <summary>
	/// Same layout as WriteVector3 with W last, which is the order ReadQuaternion reads.
	/// </summary>
	public static void WriteQuaternion(this Utf8JsonWriter jsonWriter, string name, Quaternion q)
	{
		jsonWriter.WriteStartArray(name);
		jsonWriter.WriteNumberValue((double)q.X);
		jsonWriter.WriteNumberValue((double)q.Y);
		jsonWriter.WriteNumberValue((double)q.Z);
		jsonWriter.WriteNumberValue((double)q.W);
		jsonWriter.WriteEndArray();
	}
	
	/// <summary>
	/// Reads the property name first, so the reader must sit on the token just before it. On return
	/// the reader is on the array's closing token, and the next Read reaches the following
	/// property.
	/// </summary>
	public static Vector3 ReadVector3(this ref Utf8JsonReader reader, string expectedPropertyName)
	{
		reader.Read();
		var propertyName = reader.GetString();
		if (propertyName != expectedPropertyName)
		{
			throw new JsonException($"Expected {expectedPropertyName}, got {propertyName}");
		}
	
		reader.Read();
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException($"Expected StartArray, got {reader.TokenType}");
		}
		
		reader.Read();
		// Numbers are read as double and narrowed to float, the reverse of the widening in
		// WriteVector3.
		var x = reader.GetDouble();
		
		reader.Read();
		var y = reader.GetDouble();
		
		reader.Read();
		var z = reader.GetDouble();
		
		reader.Read();
	
		return new Vector3((float)x, (float)y, (float)z);
	}
	
	/// <summary>
	/// Same pattern as ReadVector3, with a fourth element, W, read last.
	/// </summary>
	public static Quaternion ReadQuaternion(this ref Utf8JsonReader reader, string expectedPropertyName)
	{
		reader.Read();
		var propertyName = reader.GetString();
		if (propertyName != expectedPropertyName)
		{
			throw new JsonException($"Expected {expectedPropertyName}, got {propertyName}");
		}
	
		reader.Read();
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException($"Expected StartArray, got {reader.TokenType}");
		}
		
		reader.Read();
		var x = reader.GetDouble();
		
		reader.Read();
		var y = reader.GetDouble();
		
		reader.Read();
		var z = reader.GetDouble();
		
		reader.Read();
		var w = reader.GetDouble();
		
		reader.Read();
	
		return new Quaternion((float)x, (float)y, (float)z, (float)w);
	}
	
	/// <summary>
	/// Unlike ReadVector3, expects the reader to be on the property name already. It returns the
	/// string value, or null for a JSON null, and leaves the reader on the token after that value.
	/// </summary>
	public static string ReadStringProperty(this ref Utf8JsonReader reader, string expectedPropertyName)
	{
		var propertyName = reader.GetString();
		if (propertyName != expectedPropertyName)
		{
			throw new JsonException($"Expected {expectedPropertyName}, got {propertyName}");
		}
	
		reader.Read();
		var value = reader.GetString();
		reader.Read();
		
		return value;
	}
	
	
	/// <summary>
	/// Writes the node's local position, rotation and scale as an object of three arrays, in the
	/// order ReadTransform reads them back.
	/// </summary>
	public static void WriteTransform(this Utf8JsonWriter jsonWriter, string propertyName, Node node)
	{
		jsonWriter.WriteStartObject(propertyName);
		jsonWriter.WriteVector3("localPositionXYZ", node.LocalPosition);
		jsonWriter.WriteQuaternion("localRotationXYZW", node.LocalRotation);
		jsonWriter.WriteVector3("localScaleXYZ", node.LocalScale);
		jsonWriter.WriteEndObject();
	}

	/// <summary>
	/// Starts on the transform object's StartObject, reads the three arrays by position and ends on
	/// its EndObject, returning a (position, rotation, scale) tuple; properties in another order
	/// throw.
	/// </summary>
	public static (Vector3, Quaternion, Vector3) ReadTransform(this ref Utf8JsonReader reader)
	{
		if (reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Expected StartObject, got {reader.TokenType}");
		}

		var localPosition = reader.ReadVector3("localPositionXYZ");
		var localRotation = reader.ReadQuaternion("localRotationXYZW");
		var localScale = reader.ReadVector3("localScaleXYZ");

		reader.Read();
		return (localPosition, localRotation, localScale);
	}

	/// <summary>
	/// Checks that the current token is the named property and moves onto its value, where
	/// JsonSerializer.Deserialize and the token checks in the methods below expect the reader.
	/// </summary>
	public static void ConsumePropertyName(this ref Utf8JsonReader reader, string expectedPropertyName)
	{
		if (reader.TokenType != JsonTokenType.PropertyName)
		{
			throw new JsonException($"Expected PropertyName, got {reader.TokenType}");
		}

		var propertyName = reader.GetString();
		if (propertyName != expectedPropertyName)
		{
			throw new JsonException($"Expected property {expectedPropertyName}, got {propertyName}");
		}

		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume property name {expectedPropertyName}");
		}
	}

	/// <summary>
	/// Variant for optional properties: a wrong token or name returns false without moving the
	/// reader, so the same token can be tested against the next expected name.
	/// </summary>
	public static bool TryConsumePropertyName(this ref Utf8JsonReader reader, string expectedPropertyName)
	{
		if (reader.TokenType != JsonTokenType.PropertyName)
		{
			return false;
		}

		var propertyName = reader.GetString();
		if (propertyName != expectedPropertyName)
		{
			return false;
		}

		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume property name {expectedPropertyName}");
		}

		return true;
	}

	/// <summary>
	/// With a name, the property is consumed first; without one, the reader must already be on the
	/// number. The reader ends on the next token, and input that ends right after the number
	/// throws.
	/// </summary>
	public static double ReadNumber(this ref Utf8JsonReader reader, string? expectedPropertyName = null)
	{
		if (expectedPropertyName != null)
		{
			ConsumePropertyName(ref reader, expectedPropertyName);
		}

		if (reader.TokenType != JsonTokenType.Number)
		{
			throw new JsonException($"Expected Number, got {reader.TokenType}");
		}

		var value = reader.GetDouble();
			
		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume number {expectedPropertyName}");
		}

		return value;
	}

	/// <summary>
	/// Same pattern as ReadNumber, for true and false tokens.
	/// </summary>
	public static bool ReadBoolean(this ref Utf8JsonReader reader, string? expectedPropertyName = null)
	{
		if (expectedPropertyName != null)
		{
			ConsumePropertyName(ref reader, expectedPropertyName);
		}

		if (reader.TokenType != JsonTokenType.True && reader.TokenType != JsonTokenType.False)
		{
			throw new JsonException($"Expected True or False token, got {reader.TokenType}");
		}

		var value = reader.GetBoolean();
			
		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume boolean {expectedPropertyName}");
		}

		return value;
	}
	
	/// <summary>
	/// A JSON null gives default(T) without calling the serializer; otherwise Deserialize leaves
	/// the reader on the value's last token. In both cases the final Read moves past the value.
	/// </summary>
	public static T ReadProperty<T>(this ref Utf8JsonReader reader, string expectedPropertyName, JsonSerializerOptions options)
	{
		ConsumePropertyName(ref reader, expectedPropertyName);
		T? value;
		
		if (reader.TokenType != JsonTokenType.Null)
		{
			value = JsonSerializer.Deserialize<T>(ref reader, options);
		}
		else
		{
			value = default;
		}
		
		reader.Read();
		return value;
	}
	
	/// <summary>
	/// If the current property is not the named one, returns defaultValue and leaves the reader
	/// where it is, so optional properties can be skipped in sequence; a JSON null that is present
	/// also yields defaultValue.
	/// </summary>
	public static T ReadPropertyOrDefault<T>(this ref Utf8JsonReader reader, string expectedPropertyName,
		JsonSerializerOptions options, T defaultValue = default)
	{
		var value = defaultValue;
		if (reader.TryConsumePropertyName(expectedPropertyName))
		{
			value = reader.TokenType == JsonTokenType.Null
				? defaultValue
				: JsonSerializer.Deserialize<T>(ref reader, options);
			
			reader.Read();
		}

		return value;
	}
	
	/// <summary>
	/// Rejects a null result, whether it comes from JSON null or from a deserializer returning
	/// null. For a non-nullable value type T the check never fires, so a JSON null for an int
	/// property returns 0.
	/// </summary>
	public static T ReadRequiredProperty<T>(this ref Utf8JsonReader reader, string expectedPropertyName,
		JsonSerializerOptions options)
	{
		var value = reader.ReadProperty<T>(expectedPropertyName, options);
		if (value == null)
		{
			throw new JsonException($"Expected non-null deserialized value for property {expectedPropertyName}");
		}

		return value;
	}

	/// <summary>
	/// Optionally consumes the named property, then requires StartObject and moves onto the
	/// object's first token, so passing a name handles a nested object in one call.
	/// </summary>
	public static void ConsumeStartObject(this ref Utf8JsonReader reader, string? expectedPropertyName = null)
	{
		if (expectedPropertyName != null)
		{
			reader.ConsumePropertyName(expectedPropertyName);
		}
		
		if (reader.TokenType != JsonTokenType.StartObject)
		{
			throw new JsonException($"Expected StartObject, got {reader.TokenType}");
		}

		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume start object {expectedPropertyName}");
		}
	}

	/// <summary>
	/// Requires EndObject and steps past it; the Read result is not checked, so this also succeeds
	/// on the document's final token.
	/// </summary>
	public static void ConsumeEndObject(this ref Utf8JsonReader reader)
	{
		if (reader.TokenType != JsonTokenType.EndObject)
		{
			throw new JsonException($"Expected EndObject, got {reader.TokenType}");
		}

		reader.Read();
	}

	/// <summary>
	/// Array counterpart of ConsumeStartObject, leaving the reader on the first element, or on
	/// EndArray for an empty array.
	/// </summary>
	public static void ConsumeStartArray(this ref Utf8JsonReader reader, string? expectedPropertyName = null)
	{
		if (expectedPropertyName != null)
		{
			reader.ConsumePropertyName(expectedPropertyName);
		}
		
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException($"Expected StartArray, got {reader.TokenType}");
		}

		if (!reader.Read())
		{
			throw new JsonException($"Unexpected end of JSON, trying to consume start array {expectedPropertyName}");
		}
	}

	public static void ConsumeEndArray(this ref Utf8JsonReader reader)
	{
		if (reader.TokenType != JsonTokenType.EndArray)
		{
			throw new JsonException($"Expected EndArray, got {reader.TokenType}");
		}

		reader.Read();
	}
	
	/// <summary>
	/// With a name, writes the array as a property inside an object; with null, writes it unnamed,
	/// as an array element or a top-level value. Each float is widened to double before it is
	/// written.
	/// </summary>
	public static void WriteFloatArray(this Utf8JsonWriter jsonWriter, float[] array, string? name = null)
	{
		if (name != null)
		{
			jsonWriter.WriteStartArray(name);
		}
		else
		{
			jsonWriter.WriteStartArray();
		}

		foreach (var element in array)
		{
			jsonWriter.WriteNumberValue((double)element);
		}

		jsonWriter.WriteEndArray();
	}

	/// <summary>
	/// Follows the same naming rule as WriteFloatArray; BoneWeightConverter uses it for bone
	/// indices.
	/// </summary>
	public static void WriteIntArray(this Utf8JsonWriter jsonWriter, int[] array, string? name = null)
	{
		if (name != null)
		{
			jsonWriter.WriteStartArray(name);
		}
		else
		{
			jsonWriter.WriteStartArray();
		}

		foreach (var element in array)
		{
			var floatValue = (float)element;
			jsonWriter.WriteNumberValue(floatValue);
		}

		jsonWriter.WriteEndArray();
	}
}
