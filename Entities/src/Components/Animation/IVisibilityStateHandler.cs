/*
 * Declares a callback that receives an entity's new visibility state.
 */
using Entities.Helper.Enums;

namespace Entities.Components.Animation
{
    public interface IVisibilityStateHandler
    {
        void OnEntityVisibilityStateChange(EntityVisibilityState newState);
    }
}
