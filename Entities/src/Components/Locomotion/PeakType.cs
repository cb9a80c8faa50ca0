/*
 * Classifies a detected peak as none, maximum or minimum.
 */
namespace Entities.Components.Locomotion
{
    public enum PeakType
    {
        None = 0,
        Maximum = 1,
        Minimum = 2
    }
}
