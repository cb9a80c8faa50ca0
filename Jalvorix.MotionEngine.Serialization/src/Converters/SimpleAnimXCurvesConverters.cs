/*
 * Encodes two curve types as JSON arrays of keys, each key itself a fixed-length array of numbers.
 * A quaternion key is [ticks, x, y, z, w]. A float key is [value, ticks, tangentInX, tangentInY,
 * tangentOutX, tangentOutY], with the value ahead of the time. Read walks the outer array key by
 * key, adding each key to a new curve in document order. Write emits the keys in the order the
 * curve's Keys yields them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using System.Numerics;
using Jalvorix.MotionEngine.AnimX;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public sealed class RealQuaternionCurveConverter : JsonConverter<RealQuaternionCurve>
    {
        public string CurveTypeName => "realQuaternionCurve";

        /// <summary>
        /// An empty outer array yields an empty curve with no keys.
        /// </summary>
        public override RealQuaternionCurve Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType is not JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            var curve = new RealQuaternionCurve();

            while (reader.Read())
            {
                if (reader.TokenType is JsonTokenType.EndArray)
                {
                    break;
                }

                reader.ConsumeStartArray();

                // Ticks travel as a JSON number and are cast to long, so a fractional tick count
                // is truncated toward zero.
                var time = TimeStruct.FromTicks((long)reader.ReadNumber());

                var x = (float)reader.ReadNumber();
                var y = (float)reader.ReadNumber();
                var z = (float)reader.ReadNumber();
                var w = (float)reader.ReadNumber();
                // Example: the key [0, 0, 0, 0, 1] adds the identity rotation at tick 0.
                curve.AddKey(time, new Quaternion(x, y, z, w));
                // After the fifth number the reader must be on the key's closing bracket, so a key
                // with extra numbers throws.
                if (reader.TokenType != JsonTokenType.EndArray)
                {
                    throw new JsonException($"Expected EndArray, found {reader.TokenType}");
                }
            }

            return curve;
        }


        public override void Write(Utf8JsonWriter writer, RealQuaternionCurve value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var key in value.Keys)
            {
                writer.WriteStartArray();
                // Each field is widened to double. A float survives that round trip exactly, while
                // a tick count above 2^53 is rounded.
                writer.WriteNumberValue((double)key.Time.Ticks);
                writer.WriteNumberValue((double)key.Value.X);
                writer.WriteNumberValue((double)key.Value.Y);
                writer.WriteNumberValue((double)key.Value.Z);
                writer.WriteNumberValue((double)key.Value.W);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }
    }

    public class SimpleFloatCurveConverter : JsonConverter<SimpleFloatCurve>
    {
        public string CurveTypeName => "simpleFloatCurve";

        public override SimpleFloatCurve Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType is not JsonTokenType.StartArray)
            {
                throw new JsonException($"Expected StartArray, found {reader.TokenType}");
            }

            var curve = new SimpleFloatCurve();

            while (reader.Read())
            {
                if (reader.TokenType is JsonTokenType.EndArray)
                {
                    break;
                }

                reader.ConsumeStartArray();

                // Unlike the quaternion layout, the value comes first and the time second.
                // Swapping these two reads would misread every saved key.
                var value = (float)reader.ReadNumber();
                var time = TimeStruct.FromTicks((long)reader.ReadNumber());

                var tangentInX = (float)reader.ReadNumber();
                var tangentInY = (float)reader.ReadNumber();
                // Example: the key [2, 100, 1, 0, 1, 0] adds value 2 at tick 100, with both
                // tangents (1, 0).
                var tangentIn = new Tangent(tangentInX, tangentInY);

                var tangentOutX = (float)reader.ReadNumber();
                var tangentOutY = (float)reader.ReadNumber();
                var tangentOut = new Tangent(tangentOutX, tangentOutY);

                curve.AddKey(time, value, tangentIn, tangentOut);
                if (reader.TokenType != JsonTokenType.EndArray)
                {
                    throw new JsonException($"Expected EndArray, found {reader.TokenType}");
                }
            }

            return curve;
        }


        public override void Write(Utf8JsonWriter writer, SimpleFloatCurve value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var key in value.Keys)
            {
                writer.WriteStartArray();
                // Field order here must mirror Read: value, then ticks, then the in and out
                // tangent components.
                writer.WriteNumberValue((double)key.Value);
                writer.WriteNumberValue((double)key.Time.Ticks);
                writer.WriteNumberValue((double)key.TangentIn.X);
                writer.WriteNumberValue((double)key.TangentIn.Y);
                writer.WriteNumberValue((double)key.TangentOut.X);
                writer.WriteNumberValue((double)key.TangentOut.Y);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }
    }
}
