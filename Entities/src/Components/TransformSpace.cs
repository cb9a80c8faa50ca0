/*
 * Names two coordinate spaces, Self (0) and World (1).
 */
namespace Entities.Components
{
    public enum TransformSpace
    {
        Self = 0,
        World = 1
    }
}
