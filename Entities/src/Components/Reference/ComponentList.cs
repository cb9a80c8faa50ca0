/*
 * List counterpart of ComponentDictionary: Internal_UpdateId passes an ID change on to each
 * element whose ComponentID matches the old ID, and skips the rest.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace Entities.Components.Reference
{
    [Serializable]
    public class ComponentList<C> : List<C>, IComponentReferenceIDHandler
    {
        [IgnoreMember]
        public Guid ComponentID => throw new NotSupportedException();

        public void Internal_UpdateId(Guid oldId, Guid newId)
        {
            foreach (var item in this)
            {
                // Null elements pass this cast and are skipped by the null check, but a non-null
                // element that lacks the interface throws InvalidCastException.
                IComponentReferenceIDHandler elementHandler = (IComponentReferenceIDHandler)item;
                if (elementHandler != null && elementHandler.ComponentID == oldId)
                    elementHandler.Internal_UpdateId(oldId, newId);
            }
        }
    }
}
