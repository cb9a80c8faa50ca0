// Stand-in for the cloud client library's value objects (the library is not in this repository):
// each id wraps a string, compares by value, and is written to JSON as the plain string.
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    public abstract class StringValueObject<TSelf> : IEquatable<TSelf> where TSelf : StringValueObject<TSelf>
    {
        public string Value { get; }

        protected StringValueObject(string value)
        {
            Value = value;
        }

        public bool Equals(TSelf other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is TSelf other && Equals(other);

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public override string ToString() => Value;

        public static bool operator ==(StringValueObject<TSelf> left, StringValueObject<TSelf> right)
        {
            if (left is null) return right is null;
            return right is not null && left.GetType() == right.GetType() && string.Equals(left.Value, right.Value, StringComparison.Ordinal);
        }

        public static bool operator !=(StringValueObject<TSelf> left, StringValueObject<TSelf> right) => !(left == right);

        public static explicit operator string(StringValueObject<TSelf> valueObject) => valueObject?.Value;
    }

    /// <summary>Writes a value object as its string and reads it back through the type's FromString.</summary>
    public sealed class StringValueObjectJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType.BaseType is { IsGenericType: true } baseType &&
                                                             baseType.GetGenericTypeDefinition() == typeof(StringValueObject<>);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var text = reader.TokenType == JsonToken.String ? (string)reader.Value : Convert.ToString(reader.Value);
            return objectType.GetMethod("FromString", new[] { typeof(string) })!.Invoke(null, new object[] { text });
        }
    }
}
