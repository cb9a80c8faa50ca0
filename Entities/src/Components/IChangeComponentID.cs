using System;

namespace Entities.Components
{
    /// <summary>
    /// Components contain references to other components in the world, 
    /// and when a reference component is re-ided, it needs a handle for
    /// updating all the references, this interface observes this.
    /// </summary>
    internal interface IChangeComponentID
    {
        /// <summary>
        /// Any stored reference equal to oldId must be rewritten to newId, or it will point at an
        /// id that no longer exists.
        /// </summary>
        void ChangeComponentID(Guid oldId, Guid newId);
    }
}
