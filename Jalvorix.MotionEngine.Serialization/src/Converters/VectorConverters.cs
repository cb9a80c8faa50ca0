/*
 * Maps the System.Numerics vector, quaternion and 4x4 matrix types to flat JSON number arrays of
 * fixed length: two, three, four, four and sixteen elements. Each Read expects the reader on the
 * opening bracket, reads exactly that many numbers as doubles, narrows them to float, and then
 * requires the closing bracket. Each Write widens the components to double in the same order.
 * Because every float is representable as a double, a value written here reads back unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Numerics;
using System;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class Vector2Converter : JsonConverter<Vector2>
    {
        /// <summary>
        /// Example: [1.5, -2] becomes Vector2(1.5, -2). A shorter array fails at GetDouble on the
        /// closing bracket, which throws InvalidOperationException rather than JsonException. A
        /// longer array fails the EndArray check.
        /// </summary>
        public override Vector2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            reader.Read();
            double x = reader.GetDouble();
            reader.Read();
            double y = reader.GetDouble();
            // This last Read must land on the closing bracket, which is also where a converter has
            // to leave the reader when it returns.
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException($"Expected EndArray, found {reader.TokenType}");
            }

            // Narrowing to float rounds numbers with more precision than float holds, and a
            // magnitude beyond float range becomes infinity.
            return new Vector2((float)x, (float)y);
        }

        public override void Write(Utf8JsonWriter writer, Vector2 value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue((double)value.X);
            writer.WriteNumberValue((double)value.Y);
            writer.WriteEndArray();
        }
    }

    public class Vector3Converter : JsonConverter<Vector3>
    {
        /// <summary>
        /// Same shape as the two-component reader with a third number, so [0, 1, 0] yields
        /// Vector3.UnitY.
        /// </summary>
        public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            reader.Read();
            double x = reader.GetDouble();
            reader.Read();
            double y = reader.GetDouble();
            reader.Read();
            double z = reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException($"Expected EndArray, found {reader.TokenType}");
            }

            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Component order X, Y, Z must match the order Read assigns them.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue((double)value.X);
            writer.WriteNumberValue((double)value.Y);
            writer.WriteNumberValue((double)value.Z);
            writer.WriteEndArray();
        }
    }

    public class Vector4Converter : JsonConverter<Vector4>
    {
        /// <summary>
        /// Four numbers in X, Y, Z, W order; for example, [1, 0, 0, 1] yields a Vector4 with X and
        /// W set to 1.
        /// </summary>
        public override Vector4 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            reader.Read();
            double x = reader.GetDouble();
            reader.Read();
            double y = reader.GetDouble();
            reader.Read();
            double z = reader.GetDouble();
            reader.Read();
            double w = reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException($"Expected EndArray, found {reader.TokenType}");
            }

            return new Vector4((float)x, (float)y, (float)z, (float)w);
        }

        public override void Write(Utf8JsonWriter writer, Vector4 value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue((double)value.X);
            writer.WriteNumberValue((double)value.Y);
            writer.WriteNumberValue((double)value.Z);
            writer.WriteNumberValue((double)value.W);
            writer.WriteEndArray();
        }
    }

    public class QuaternionConverter : JsonConverter<Quaternion>
    {
        /// <summary>
        /// Components are taken in X, Y, Z, W order, the order of the System.Numerics constructor,
        /// so the scalar part is last and [0, 0, 0, 1] is the identity rotation. The values are not
        /// normalised on reading.
        /// </summary>
        public override Quaternion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            reader.Read();
            double x = reader.GetDouble();
            reader.Read();
            double y = reader.GetDouble();
            reader.Read();
            double z = reader.GetDouble();
            reader.Read();
            double w = reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException($"Expected EndArray, found {reader.TokenType}");
            }

            return new Quaternion((float)x, (float)y, (float)z, (float)w);
        }

        public override void Write(Utf8JsonWriter writer, Quaternion value, JsonSerializerOptions options)
        {
            // W is written last, so the array feeds straight back into Read without reordering.
            writer.WriteStartArray();
            writer.WriteNumberValue((double)value.X);
            writer.WriteNumberValue((double)value.Y);
            writer.WriteNumberValue((double)value.Z);
            writer.WriteNumberValue((double)value.W);
            writer.WriteEndArray();
        }
    }

    public class Matrix4x4Converter : JsonConverter<Matrix4x4>
    {
        /// <summary>
        /// The sixteen numbers are read row by row, M11 to M14 first and M41 to M44 last, matching
        /// the Matrix4x4 constructor's parameter order and the order Write emits.
        /// </summary>
        public override Matrix4x4 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            reader.Read();
            float m11 = (float)reader.GetDouble();
            reader.Read();
            float m12 = (float)reader.GetDouble();
            reader.Read();
            float m13 = (float)reader.GetDouble();
            reader.Read();
            float m14 = (float)reader.GetDouble();
            reader.Read();
            float m21 = (float)reader.GetDouble();
            reader.Read();
            float m22 = (float)reader.GetDouble();
            reader.Read();
            float m23 = (float)reader.GetDouble();
            reader.Read();
            float m24 = (float)reader.GetDouble();
            reader.Read();
            float m31 = (float)reader.GetDouble();
            reader.Read();
            float m32 = (float)reader.GetDouble();
            reader.Read();
            float m33 = (float)reader.GetDouble();
            reader.Read();
            float m34 = (float)reader.GetDouble();
            reader.Read();
            // In System.Numerics the translation sits in M41, M42 and M43, so for a transform
            // matrix these are the 13th to 15th numbers of the array.
            float m41 = (float)reader.GetDouble();
            reader.Read();
            float m42 = (float)reader.GetDouble();
            reader.Read();
            float m43 = (float)reader.GetDouble();
            reader.Read();
            float m44 = (float)reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException($"Expected EndArray, found {reader.TokenType}");
            }

            // Example: the identity matrix arrives as [1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1].
            return new Matrix4x4(
                m11, m12, m13, m14,
                m21, m22, m23, m24,
                m31, m32, m33, m34,
                m41, m42, m43, m44);
        }

        public override void Write(Utf8JsonWriter writer, Matrix4x4 value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            // Write emits the same row-by-row sequence; reordering these lines would transpose or
            // scramble matrices on reload.
            writer.WriteNumberValue((double)value.M11);
            writer.WriteNumberValue((double)value.M12);
            writer.WriteNumberValue((double)value.M13);
            writer.WriteNumberValue((double)value.M14);
            writer.WriteNumberValue((double)value.M21);
            writer.WriteNumberValue((double)value.M22);
            writer.WriteNumberValue((double)value.M23);
            writer.WriteNumberValue((double)value.M24);
            writer.WriteNumberValue((double)value.M31);
            writer.WriteNumberValue((double)value.M32);
            writer.WriteNumberValue((double)value.M33);
            writer.WriteNumberValue((double)value.M34);
            writer.WriteNumberValue((double)value.M41);
            writer.WriteNumberValue((double)value.M42);
            writer.WriteNumberValue((double)value.M43);
            writer.WriteNumberValue((double)value.M44);
            writer.WriteEndArray();
        }
    }
}
