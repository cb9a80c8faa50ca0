using Entities.Components.Reference;
using Entities.Physics;
using MessagePack;

namespace Entities.Components.Physics
{
    /// <summary>
    /// Component reference limited to component types that are also centre-of-mass sources.
    /// </summary>
    [MessagePackObject]
    public class ICenterOfMassSourceComponentReference<T> : ComponentReference<T> where T : EntityComponent, ICenterOfMassSource
    { }
}
