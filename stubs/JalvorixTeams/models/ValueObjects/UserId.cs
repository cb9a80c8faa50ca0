// Stand-in for the cloud client library's UserId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class UserId : StringValueObject<UserId>
    {
        protected UserId(string value) : base(value) { }

        public static UserId FromString(string value) => new UserId(value);

        public static UserId FromGuid(Guid value) => new UserId(value.ToString());

        public static UserId New() => FromGuid(Guid.NewGuid());
    }
}
