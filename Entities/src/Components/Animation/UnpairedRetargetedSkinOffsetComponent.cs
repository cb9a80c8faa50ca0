/*
 * Stores one position offset for an entity, serialized under the key "pos_offset". Outside code
 * can change it only through the Syncable SetPositionOffset method. The path members give the
 * component's guid-based synchronization path under its entity.
 */
using System.Numerics;
using Entities.Synchronization;
using Entities.Connection;
using MessagePack;

namespace Entities.Components.Animation
{
	[MessagePackObject]
	public class UnpairedRetargetedSkinOffsetComponent : EntityComponent, ISynchronizedMemberPathSegment
	{
		public const string SET_POSITION_OFFSET = "set-pos-offset";


		/// <summary>
		/// The offset starts at zero, and the private setter means only SetPositionOffset changes
		/// it from outside code.
		/// </summary>
		[Key("pos_offset")]
		public Vector3 Offset { get; private set; } = Vector3.Zero;


		[IgnoreMember]
		public override string FriendlyName => "Position Offset Component";


		[Syncable(SET_POSITION_OFFSET)]
		public void SetPositionOffset(Vector3 offset)
        {
			Offset = offset;
        }


		[IgnoreMember]
		public string PathSegment => guid.ToString();
		[IgnoreMember]
		public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
	}
}
