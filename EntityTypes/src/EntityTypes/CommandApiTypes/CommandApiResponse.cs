/*
 * Builds the replies of the Command API, each made of a response code, a text for it, a start time
 * and a list of extra parameters. ResponseMessage.Create takes the text from
 * CommandApiResponseText's table or from a caller's message, and SetStartTime can fill in the time
 * afterwards. DynamicParametersConverter handles the parameters array in both directions. On
 * reading, it narrows each JSON element to int, float or string, or rebuilds a Vector3 or
 * Quaternion from an object with X, Y, Z (and W) members. On writing, it serializes each element
 * in turn.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace EntityTypes.CommandApiTypes
{
    public static class CommandApiResponseText
    {
        /// <summary>
        /// Maps codes to user-facing texts; a code absent from this table is not an error, since
        /// GetText then falls back to the enum name.
        /// </summary>
        private static readonly Dictionary<CommandApiResponseCodes, string> _codes = new Dictionary<CommandApiResponseCodes, string>
        {
            [CommandApiResponseCodes.OK] = "Ok",
            [CommandApiResponseCodes.TryingToCalibrateFailed] = "No calibratable Actors found in the scene",
            [CommandApiResponseCodes.NoTrackableActors] = "No trackable Actors found in the scene",
            [CommandApiResponseCodes.AlreadyInProgress] = "Calibration is already ongoing",
            [CommandApiResponseCodes.AlreadyRecording] = "Recording is already ongoing",
            [CommandApiResponseCodes.NotRecording] = "No ongoing recording",
            [CommandApiResponseCodes.MustBeNumber] = "Must be a number",
            [CommandApiResponseCodes.ApiCommandNotFound] = "Invalid request",
            [CommandApiResponseCodes.InputNotFound] = "Command input is empty",
            [CommandApiResponseCodes.ConvertingToJsonFailed] = "Invalid data arrived for a command",
            [CommandApiResponseCodes.CannotParseBoneIndex] = "Invalid bone name",
            [CommandApiResponseCodes.InvalidPoseTimespanTypeConversion] = "Invalid time code format",
            [CommandApiResponseCodes.InvalidDeviceID] = "No Actor found paired to the specified device ID",
            [CommandApiResponseCodes.NoLiveActions] = "No live input devices in the scene",
            [CommandApiResponseCodes.NoPairedLiveActor] = "No live input devices in the scene have been paired to an Actor",
            [CommandApiResponseCodes.GlovesOnly] = "Input device is not a Smartsuit Pro.",
            [CommandApiResponseCodes.NoLocalWorldReference] = "Local world reference is not set",
            [CommandApiResponseCodes.SubscriptionPlanDoesNotAllow] = "Current team subscription plan does not support this command",
            [CommandApiResponseCodes.GenericError] = "Unexpected error",
            [CommandApiResponseCodes.PoseNotUpToDate] = "Motion Frame is not ready",
            [CommandApiResponseCodes.NoActorFound] = "No visible actor or character found by a given name",
        };

        public static string GetText(CommandApiResponseCodes code)
        {
            // A code missing from the table yields its enum ToString text, so the result is never
            // null.
            return _codes.TryGetValue(code, out string result) ? result : code.ToString();
        }
    }
    
    /// <summary>
    /// A workaround for the deserialisation issue, that prevents the Command API from returning the values back.
    /// All deserialized values are always returned as long, double, or string. This class converts the values
    /// back to original int, float and string types, which then gets exported as a JSON.
    /// </summary>
    internal class DynamicParametersConverter : JsonConverter
    {
        /// <summary>
        /// Applies to object[] and to any type assignable to it; ResponseMessage attaches this
        /// converter to its parameters property.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(object[]).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only a JSON array is read; any other token, such as null or an object, gives an
            // empty array instead.
            if (reader.TokenType == JsonToken.StartArray)
            {
                JArray jArray = JArray.Load(reader);
                // An empty JSON array also yields an empty object[] rather than null.
                if (jArray == null || jArray.Count == 0)
                    return new object[0];

                object[] objects = new object[jArray.Count];
                for (int i = 0; i < jArray.Count; i++)
                {
                    object obj;
                    // Each element is narrowed: JSON integers become int and JSON floats become
                    // float, so 2.5 comes back as 2.5f instead of a double or long.
                    switch (jArray[i].Type)
                    {
                        case JTokenType.Integer:
                            obj = jArray[i].Value<int>();
                            break;
                        case JTokenType.Float:
                            obj = jArray[i].Value<float>();
                            break;
                        case JTokenType.String:
                            obj = jArray[i].Value<string>();
                            break;
                        default:
                            // Anything else, such as a boolean, null, an object or a nested array,
                            // is rewritten as compact JSON and parsed without a target type, so
                            // objects come back as JObject and null stays null.
                            obj = JsonConvert.DeserializeObject(jArray[i].ToString(Formatting.None));
                            break;
                    }

                    // Records whether the element became a Vector3 or Quaternion; if it did not,
                    // the value chosen by the switch is stored instead.
                    bool wasVectorParsed = false;
                    if(obj is JObject jObj)
                    {
                        // Only an object with exactly three members named X, Y and Z becomes a
                        // Vector3, e.g. {"X":1,"Y":2,"Z":3} gives Vector3(1, 2, 3);
                        // {"x":1,"y":2,"z":3} stays a JObject because the names are matched
                        // case-sensitively.
                        if(jObj.Count == 3)
                        {
                            // Vector3
                            Vector3 vec3 = default;
                            wasVectorParsed = jObj.TryGetValue("X", out var token);
                            if(wasVectorParsed)
                            {
                                vec3.X = token.Value<float>();
                            }
                            // Once a name is missing the flag stays false, so later members are
                            // skipped and the partly filled vector is discarded.
                            wasVectorParsed &= jObj.TryGetValue("Y", out token);
                            if (wasVectorParsed)
                            {
                                vec3.Y = token.Value<float>();
                            }
                            wasVectorParsed &= jObj.TryGetValue("Z", out token);
                            if (wasVectorParsed)
                            {
                                vec3.Z = token.Value<float>();
                            }

                            if (wasVectorParsed)
                            {
                                objects[i] = vec3;
                            }
                        }
                        else if (jObj.Count == 5)
                        {
                            // Quaternion
                            Quaternion quat = default;
                            // An object with exactly five members becomes a Quaternion when X, Y,
                            // Z and W are all present; the fifth member's name and value are not
                            // checked.
                            wasVectorParsed = jObj.TryGetValue("X", out var token);
                            if (wasVectorParsed)
                            {
                                quat.X = token.Value<float>();
                            }
                            wasVectorParsed &= jObj.TryGetValue("Y", out token);
                            if (wasVectorParsed)
                            {
                                quat.Y = token.Value<float>();
                            }
                            wasVectorParsed &= jObj.TryGetValue("Z", out token);
                            if (wasVectorParsed)
                            {
                                quat.Z = token.Value<float>();
                            }
                            wasVectorParsed &= jObj.TryGetValue("W", out token);
                            if (wasVectorParsed)
                            {
                                quat.W = token.Value<float>();
                            }

                            if (wasVectorParsed)
                            {
                                objects[i] = quat;
                            }
                        }
                    }

                    // Elements not turned into a vector or quaternion keep the narrowed or parsed
                    // value from the switch.
                    if(!wasVectorParsed)
                    {
                        objects[i] = obj;
                    }
                }

                return objects;
            }

            return new object[0];
        }

        /// <summary>
        /// Writes each element through the calling serializer, so a Vector3 or Quaternion goes out
        /// in the serializer's usual form, not through the reading rules above.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var objects = value as object[];
            if (objects != null)
            {
                writer.WriteStartArray();
                foreach (var obj in objects)
                {
                    serializer.Serialize(writer, obj);
                }

                writer.WriteEndArray();
            }
            else
            {
                // A value that is not an object[] is written as an empty JSON object {}.
                writer.WriteStartObject();
                writer.WriteEndObject();
            }
        }
    }
    
    /// <summary>
    /// Command API result structure.
    /// </summary>
    [Serializable]
    public class ResponseMessage
    {
        /// <summary>
        /// Set only through the constructor; Create fills it from the code table or from a caller's
        /// message.
        /// </summary>
        public string description { get; private set; }

        /// <summary>
        /// Serialized as the enum member's name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CommandApiResponseCodes response_code { get; set; }

        /// <summary>
        /// Defaults to 0 when not given and can be changed later through SetStartTime.
        /// </summary>
        public long startTime { get; private set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns extra values.
        /// </summary>
        [JsonConverter(typeof(DynamicParametersConverter))]
        public object[] parameters { get; set; }

        public ResponseMessage(string description, CommandApiResponseCodes response_code, long startTime = 0)
        {
            this.description = description;
            this.response_code = response_code;
            this.startTime = startTime;
        }

        public void SetStartTime(long startTime)
        {
            this.startTime = startTime;
        }
        
        /// <summary>
        /// Uses the table text for the code, e.g. NotRecording gives "No ongoing recording", with a
        /// start time of 0.
        /// </summary>
        public static ResponseMessage Create(CommandApiResponseCodes code)
        {
            return new ResponseMessage(CommandApiResponseText.GetText(code), code);
        }
        
        /// <summary>
        /// Uses the given message in place of the table text and keeps the code as passed.
        /// </summary>
        public static ResponseMessage Create(CommandApiResponseCodes code, string message)
        {
            return new ResponseMessage(message, code);
        }
    }
}
