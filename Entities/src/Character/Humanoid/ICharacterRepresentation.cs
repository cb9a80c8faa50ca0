/*
 * Declares a factory that builds a view over an entity hierarchy, and that view's checks and apply
 * step.
 */
namespace Entities.Character.Humanoid
{
    public interface ICharacterRepresentation
    {
        ICharacterView GetNewView(Entity hierarchy);
    }

    public interface ICharacterView
    {
        Entity GetHierarchy();
        int GetNumberOfBonesMapped();
        bool IsValid();
        void ApplyRepresentation();
    }
}
