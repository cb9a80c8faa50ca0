/*
 * Exception raised when an entity's parent-child hierarchy would become invalid.
 */
using System;

namespace Entities
{
    public class EntityHierarchyException : Exception
    {
        public EntityHierarchyException(string message) : base(message)
        {

        }
    }
}
