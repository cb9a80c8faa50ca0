// Stand-in for the cloud client library's TeamId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class TeamId : StringValueObject<TeamId>
    {
        protected TeamId(string value) : base(value) { }

        public static TeamId FromString(string value) => new TeamId(value);

        public static TeamId FromGuid(Guid value) => new TeamId(value.ToString());

        public static TeamId New() => FromGuid(Guid.NewGuid());
    }
}
