/*
 * Points the entity at an AnimatableComponent to use as its retargeting source, held in a
 * serialized ComponentReference. SetTarget is the Syncable way to change that target, and the
 * guid-based path members locate this component for synchronization.
 */
using Entities.Synchronization;
using Entities.Connection;
using MessagePack;
using Entities.Components.Reference;

namespace Entities.Components.Animation
{
	[MessagePackObject]
	public class RetargetedSkinSourceComponent : DependableEntityComponent, ISynchronizedMemberPathSegment
	{
		public const string SET_TARGET = "set-target";


		[Key("target-ref")]
		public ComponentReference<AnimatableComponent> target { get; private set; } = new ComponentReference<AnimatableComponent>();


		[IgnoreMember]
		public override string FriendlyName => "Custom Retargeting Source";


		[Syncable(SET_TARGET)]
		public void SetTarget(AnimatableComponent targetComponent)
		{
			target.component = targetComponent;
		}


		[IgnoreMember]
		public string PathSegment => guid.ToString();
		[IgnoreMember]
		public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
	}
}
