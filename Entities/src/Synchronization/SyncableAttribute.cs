/*
 * Tags a property, field or method with a sync name that the synchronization lookups match
 * against, independent of the member's own name.
 */
using System;

namespace Entities.Synchronization
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    public class SyncableAttribute : Attribute
    {
        public string name { get; set; }
        public SyncableAttribute(string name)
        {
            this.name = name;
        }
    }
}
