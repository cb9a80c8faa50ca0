/*
 * Lets callers supply their own bone-name map per instance, which GetNewView reads through the
 * override.
 */
using EntityTypes.Animation;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
	public class CustomCharacterRepresentation : BaseDirectCharacterRepresentation
	{
		public readonly HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap();

		protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap()
		{
			return characterBoneMap;
		}
	}
}
