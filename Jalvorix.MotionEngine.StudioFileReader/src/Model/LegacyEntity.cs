/*
 * Wraps a Studio Entity and, during construction, its whole child tree depth-first. It also builds
 * a transform wrapper and, when the entity has a component implementing MeshBaseComponent, a mesh
 * wrapper.
 */
using Jalvorix.MotionEngine.StudioModel;
using Entities;
using Entities.Components;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

internal class LegacyEntity : IEntity
{
    internal readonly Entities.Entity _entity;

    public List<LegacyEntity> Children { get; } = [];

    public LegacyEntity(Entity entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));
        _entity = entity;

        foreach (Entity child in entity.children)
        {
            Children.Add(new LegacyEntity(child));
        }
        
        TransformComponent = new LegacyTransformComponent(entity.transform);
        
        if (entity.TryGetComponentWithInterface(out MeshBaseComponent meshComponent))
        {
            Mesh = new LegacyMesh(meshComponent);
        }
    }
    
    public LegacyTransformComponent TransformComponent { get; }
    public LegacyMesh? Mesh { get; set; }
    
    public string Name => _entity.name;
    public Guid Guid => _entity.guid;

    /// <summary>
    /// Returns a new list on each call, so a caller that adds to it does not change Children.
    /// </summary>
    List<IEntity> IEntity.Children => [..Children];

    ITransformComponent IEntity.TransformComponent => TransformComponent;
    IMesh? IEntity.Mesh => Mesh;

    /// <summary>
    /// True only when this entity's root has a HumanoidComponent whose hip entity equals this
    /// entity.
    /// </summary>
    public bool IsHip()
    {
        return _entity.root.TryGetComponent(out HumanoidComponent humanoidComponent) && humanoidComponent.hip.entity == _entity;
    }
}
