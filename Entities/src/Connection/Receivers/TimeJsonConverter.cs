/*
 * Writes Time as a bare JSON number of seconds and reads it back through Convert.ToSingle, so 1.5
 * round-trips as new Time(1.5f).
 */
using System;
using EntityTypes;
using Newtonsoft.Json;

namespace Entities.Connection.Receivers
{
    public class TimeJsonConverter : JsonConverter<Time>
    {
        public override void WriteJson(JsonWriter writer, Time value, JsonSerializer serializer)
        {
            writer.WriteValue(value.GetSeconds());
        }

        public override Time ReadJson(JsonReader reader, Type objectType, Time existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return new Time(Convert.ToSingle(reader.Value));
        }
    }
}
