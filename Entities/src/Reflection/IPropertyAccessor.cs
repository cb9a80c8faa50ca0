using System.Collections.Generic;

namespace Entities.Reflection
{
    /// <summary>
    /// The interface allows accessing properties by the means of accesssing a property directly
    /// via its path (useful over network), or to get its accessor, which means that you have direct access
    /// to the member, which is useful when accessing things in-frame.
    /// </summary>
    public interface IPropertyAccessor
    {
        /// <summary>
        /// Paths from GetAllPaths are the valid keys for GetValue and SetValue.
        /// </summary>
        object GetValue( string path );
        void SetValue( string path, object value );
        IReadOnlyList<string> GetAllPaths();
    }
}
