/*
 * Marker attribute with no data; Entity's components list carries it.
 */
using System;

namespace Entities.Synchronization
{
    public class PathContainerAttribute : Attribute
    {
        public PathContainerAttribute()
        {
            
        }
    }
}
