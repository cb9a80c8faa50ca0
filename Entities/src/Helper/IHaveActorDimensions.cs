/*
 * Declares reading, setting and min/max range queries for actor dimensions, plus total height; one
 * read overload also reports whether the value was auto-set.
 */
namespace Entities.Helper
{
    using Entities.Components;
    using EntityTypes.Animation;

    public interface IHaveActorDimensions
    {
        float GetDimensionValue(ActorProfileHelper.Dimension dimension);
        float GetDimensionValue(ActorProfileHelper.Dimension dimension, out bool isAutosetValue);
        float GetTotalHeight();
        void SetDimension(ActorProfileHelper.Dimension dimension, float value);
        void GetMinimumMaximum(ActorProfileHelper.Dimension dimension, out float min, out float max);
    }
}
