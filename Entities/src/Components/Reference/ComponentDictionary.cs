/*
 * Dictionary of component references that renames an ID in place: Internal_UpdateId forwards the
 * new ID only to values whose ComponentID equals the old one, leaving keys unchanged.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace Entities.Components.Reference
{
    [Serializable]
    public class ComponentDictionary<T, C> : Dictionary<T, C>, IComponentReferenceIDHandler
    {
        /// <summary>
        /// The collection has no ID of its own, so reading this throws; IgnoreMember keeps
        /// MessagePack from serializing it.
        /// </summary>
        [IgnoreMember]
        public Guid ComponentID => throw new NotSupportedException();

        public void Internal_UpdateId(Guid oldId, Guid newId)
        {
            foreach (var item in this.Values)
            {
                IComponentReferenceIDHandler elementHandler = (IComponentReferenceIDHandler)item;
                if (elementHandler != null && elementHandler.ComponentID == oldId)
                    elementHandler.Internal_UpdateId(oldId, newId);
            }
        }
    }
}
