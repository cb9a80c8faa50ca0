// Stand-in for the cloud client library's ProjectId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class ProjectId : StringValueObject<ProjectId>
    {
        protected ProjectId(string value) : base(value) { }

        public static ProjectId FromString(string value) => new ProjectId(value);

        public static ProjectId FromGuid(Guid value) => new ProjectId(value.ToString());

        public static ProjectId New() => FromGuid(Guid.NewGuid());
    }
}
