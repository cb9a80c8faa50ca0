/*
 * Stores a TimeRange as {"start": ticks, "end": ticks}. Ticks are written as doubles and cast back
 * to long on read, and the two properties are read by name in that order.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Serialization.Converters
{
    public class TimeRangeConverter : JsonConverter<TimeRange>
    {
        public override TimeRange Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"Expected StartObject, found {reader.TokenType}");
            }

            // Moves off the opening brace so the named reads begin at the first property.
            reader.Read();
            
            var start = reader.ReadNumber("start");
            var end = reader.ReadNumber("end");
            
            return new TimeRange(TimeStruct.FromTicks((long)start), TimeStruct.FromTicks((long)end));
        }

        public override void Write(Utf8JsonWriter writer, TimeRange value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("start", (double)value.Start.Ticks);
            writer.WriteNumber("end", (double)value.End.Ticks);
            writer.WriteEndObject();
        }
    }
}
