/*
 * Declares a read-only Guid identifier.
 */
using System;

namespace Entities
{
    public interface IHaveGuid
    {
        Guid guid { get; }
    }
}
