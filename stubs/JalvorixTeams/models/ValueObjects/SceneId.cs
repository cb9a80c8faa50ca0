// Stand-in for the cloud client library's SceneId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class SceneId : StringValueObject<SceneId>
    {
        protected SceneId(string value) : base(value) { }

        public static SceneId FromString(string value) => new SceneId(value);

        public static SceneId FromGuid(Guid value) => new SceneId(value.ToString());

        public static SceneId New() => FromGuid(Guid.NewGuid());
    }
}
