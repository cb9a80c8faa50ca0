namespace Entities.Components
{
    /// <summary>
    /// Interface to handle construction of
    /// classes after they have been deserialized.
    /// </summary>
    public interface IDeserializerHandler
    {
        /// <summary>
        /// Use this to manually construct the component
        /// after it has been deserialized.
        /// 
        /// Use it for constructing things at deserialize time.
        /// For example the <see cref="Entities.Components.MeshComponent"/> stores mesh properties
        /// in <see cref="Entities.Components.Property{T}"/> on the object using call to
        /// <see cref="Entities.Components.MeshComponent.InitializeProperties"/> to wrap each mesh property
        /// with encapsulation.
        /// Deferring construction to this method helps in propagating events coming from
        /// <see cref="Entities.Components.Property{T}"/> of mesh object.
        /// </summary>
        void OnDeserialize();
    }
}
