using Entities.Components.Animation;

namespace Entities.Animation.CustomProperties
{
    /// <summary>
    /// An interface to a component that is an animatable.
    /// </summary>
    public interface IHaveCustomProperties
    {
        /// <summary>
        /// Looks up one custom property on the component by its name.
        /// </summary>
        BaseCustomProperty GetPropertyByName(string name);
    }
}
