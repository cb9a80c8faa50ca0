// Stand-in for the cloud client library's FolderId value object (the library is not in this repository).
using System;
using Newtonsoft.Json;

namespace JalvorixTeams.models.ValueObjects
{
    [JsonConverter(typeof(StringValueObjectJsonConverter))]
    public class FolderId : StringValueObject<FolderId>
    {
        protected FolderId(string value) : base(value) { }

        /// <summary>A null or empty string is the empty folder id.</summary>
        public static FolderId FromString(string value) => string.IsNullOrEmpty(value) ? EmptyFolderId : new FolderId(value);

        public static FolderId FromGuid(Guid value) => new FolderId(value.ToString());

        public static FolderId New() => FromGuid(Guid.NewGuid());

        /// <summary>The id of "no folder": an element at the root.</summary>
        public static FolderId EmptyFolderId { get; } = new FolderId(string.Empty);
    }
}
