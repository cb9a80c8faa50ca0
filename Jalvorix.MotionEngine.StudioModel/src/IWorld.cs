/*
 * Disposable container of entities, clips and humanoid components, with nullable Guid lookup of
 * entities.
 */
namespace Jalvorix.MotionEngine.StudioModel;

public interface IWorld : IDisposable
{
    List<IEntity> Entities { get; }
    List<IActorClip> Clips { get; }
    List<IHumanoidComponent> HumanoidComponents { get; }

    IEntity? GetEntity(Guid guid);
}
