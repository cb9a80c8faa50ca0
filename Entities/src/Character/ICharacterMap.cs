namespace Entities.Character
{
    /// <summary>
    /// Marks a map that ties the bones of a character's skeleton to body bones (by joint index, as
    /// SkeletalBoneMap, or by bone name, as HumanoidCharacterBoneMap).
    /// </summary>
    public interface ICharacterMap
    {
    }
}
