using Entities.Helper;
using MessagePack;
using System;

namespace Entities.Components
{
    /// <summary>
    /// An interface that represents the basis for a entity component.
    /// </summary>
    [MessagePack.Union(0, typeof(EntityComponent))]
    public interface IEntityComponent
    {
        /// <summary>
        /// The id that fetches the object from the IWorldOfEntities.WorldIndexer.
        /// </summary>
        Guid guid { get; }
    }
}
