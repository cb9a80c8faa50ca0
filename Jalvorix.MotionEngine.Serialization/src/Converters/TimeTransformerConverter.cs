/*
 * Serializes an ITimeTransformer as {"$type": class name, ...fields}, where TimeOffset is the
 * single supported type and stores its StartTime as a tick count under "startTime". Read and Write
 * both select the type by simple class name, and both throw JsonException for any other name.
 * Adding a transformer type therefore needs a case in each switch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class TimeTransformerConverter : JsonConverter<ITimeTransformer>
    {
        public override ITimeTransformer Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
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
            if (prop != "$type")
            {
                throw new JsonException($"Expected property name to be '$type', got '{prop}'");
            }

            reader.Read();
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException($"Expected string token, got {reader.TokenType}");
            }

            var type = reader.GetString();

            // Moves past the $type string onto the next property, where the type-specific reads
            // begin.
            reader.Read();
            ITimeTransformer result;
            switch (type)
            {
                case "TimeOffset":
                    // The number is cast to long, so for example 1500 gives a StartTime at tick
                    // 1500 and any fraction is dropped.
                    var startTime = reader.ReadNumber("startTime");
                    result = new TimeOffset { StartTime = TimeStruct.FromTicks((long)startTime) };
                    break;
                default:
                    throw new JsonException("Unknown type " + type);
            }

            // ReadNumber leaves the reader on EndObject, so only step forward when it has not.
            if (reader.TokenType != JsonTokenType.EndObject)
            {
                reader.Read(); // Read object end token
            }
            return result;
        }

        public override void Write(Utf8JsonWriter writer, ITimeTransformer value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            var type = value.GetType().Name;
            writer.WriteString("$type", type);
            switch (type)
            {
                case "TimeOffset":
                    // Unlike the other converters, the tick count is written without a cast to
                    // double.
                    writer.WriteNumber("startTime", ((TimeOffset)value).StartTime.Ticks);
                    break;
                default:
                    throw new JsonException("Unknown type " + type);
            }

            writer.WriteEndObject();
        }
    }
}
