/*
 * Describes a named, Guid-identified scene node with a transform, an optional mesh and child
 * entities.
 */
namespace Jalvorix.MotionEngine.StudioModel;

public interface IEntity
{
    List<IEntity> Children { get; }
    ITransformComponent TransformComponent { get; }
    IMesh? Mesh { get; }
    string Name { get; }

    Guid Guid { get; }

    bool IsHip();
}
