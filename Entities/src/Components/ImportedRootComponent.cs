/*
 * Serializable marker component that carries no data beyond its display name.
 */
using MessagePack;

namespace Entities.Components
{
	[MessagePackObject]
	public class ImportedRootComponent : EntityComponent
	{
		[IgnoreMember]
		public override string FriendlyName => "Imported Root Component";
	}
}
