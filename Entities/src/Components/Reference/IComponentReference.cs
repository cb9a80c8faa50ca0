using Entities.Abstractions;
using Entities.Events;
using Newtonsoft.Json;
using System;

namespace Entities.Components.Reference
{
    /// <summary>
    /// This interface makes it possible to refer to a class as a component reference.
    /// It also guarantees still beeing a ComponentReference after being deserialized.
    /// </summary>
    public interface IComponentReference
    {
        EntityComponent BaseComponent { get; set; }
        
        Type BaseComponentType { get; }

        void Deserialize( Entities.Persistence.IWorld.IWorldOfEntities world );

        bool IsValid { get; }

        //This exists to force being able to set Componetid before deserializing through the component reference
        void External_UpdateId(Guid newId);
        Guid ComponentID { get; }
    }

    internal interface IComponentReferenceIDHandler
    {
        void Internal_UpdateId(Guid oldId, Guid newId);
        Guid ComponentID { get; }
    }
}
