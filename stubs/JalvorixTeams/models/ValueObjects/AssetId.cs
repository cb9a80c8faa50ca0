// Stand-in for the cloud client library's AssetId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class AssetId : StringValueObject<AssetId>
    {
        protected AssetId(string value) : base(value) { }

        public static AssetId FromString(string value) => new AssetId(value);

        public static AssetId FromGuid(Guid value) => new AssetId(value.ToString());

        public static AssetId New() => FromGuid(Guid.NewGuid());
    }
}
