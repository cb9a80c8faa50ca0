using System;

namespace Entities.Components
{
    /// <summary>
    /// Components contain references to other components in the world, 
    /// and when a reference component is re-ided, it needs a handle for
    /// updating all the references, this interface observes this.
    /// </summary>
    internal interface IChangeEntityID
    {
        /// <summary>
        /// Any stored reference to the entity at oldId must be rewritten to newId when the entity
        /// is re-ided.
        /// </summary>
        void ChangeEntityID( Guid oldId, Guid newId );
    }
}
