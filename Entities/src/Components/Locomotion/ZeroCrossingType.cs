/*
 * Classifies a sign change as none, positive-to-negative or negative-to-positive.
 */
namespace Entities.Components.Locomotion
{
    public enum ZeroCrossingType
    {
        None = 0,
        PositiveToNegative = 1,
        NegativeToPositive = 2
    }
}
