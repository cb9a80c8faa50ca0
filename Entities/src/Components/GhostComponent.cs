/*
 * Ghost component whose UserProductID is excluded from serialization and lives only in memory.
 */
using MessagePack;

namespace Entities.Components
{
#pragma warning disable 1591
    [MessagePackObject(false)]
    public class GhostComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Ghost";
        [IgnoreMember]
        public string UserProductID { get; set; }
    }
}
