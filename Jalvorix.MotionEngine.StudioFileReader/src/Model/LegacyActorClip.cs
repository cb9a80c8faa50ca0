/*
 * Adapts a Studio AnimationClip to the motion engine's IActorClip and converts between engine
 * ticks and the clip's TimeLong ticks at a fixed factor of 100000. The parent LegacyWorld is kept
 * so the clip's target Entity can be turned into its wrapper's Guid through the world's entity
 * map. Locomotion post-processing runs in two phases: every post-process layer is created first,
 * and then all of them are stepped together until none reports more work.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Layers;
using EntityTypes;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.StudioModel;
using ITime = Jalvorix.MotionEngine.StudioModel.ITime;
using IActorClip = Jalvorix.MotionEngine.StudioModel.IActorClip;
using PostProcess = Entities.Animation.Layers.PostProcess;
using Serilog;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// Wrapper for the Studio ActorClip class
/// </summary>
internal class LegacyActorClip: IActorClip
{
    private readonly ILogger _logger;
    private readonly AnimationClip _animationClip;
    private readonly LegacyWorld _parentWorld;

    public LegacyActorClip(ILogger logger,
        AnimationClip animationClip,
        LegacyWorld parentWorld)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(animationClip, nameof(animationClip));
        ArgumentNullException.ThrowIfNull(parentWorld, nameof(parentWorld));
        _logger = logger;
        _animationClip = animationClip;
        _parentWorld = parentWorld;
    }
    
    public string Name => _animationClip.name;
    public Guid Guid => _animationClip.guid;

    public void Playback(ITime time)
    {
        // Scales engine ticks up by 100000; for example, 3 engine ticks play the clip at TimeLong
        // tick 300000.
        _animationClip.PlaybackAnimationPass(TimeLong.Ticks(time.Ticks * 100000));
    }
    
    public bool TryGetMainActor(out Guid actor)
    {
        if (_animationClip.TryGetMainTargetEntity(out Entity entity))
        {
            actor = _parentWorld._entityMap[entity].Guid;
            return true;
        }
        actor = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Integer division truncates, so a clip minimum of 199999 TimeLong ticks becomes 1 engine tick
    /// and the remainder is lost.
    /// </summary>
    public TimeStruct GetLayersMinimumTime() => TimeStruct.FromTicks(_animationClip.GetLayersMinTime().ticks/100000);
    public TimeStruct GetLayersMaximumTime() => TimeStruct.FromTicks(_animationClip.GetLayersMaxTime().ticks/100000);

    public void RunLocomotionPostProcessing()
    { 
        List<PostProcess.BasePostProcessLayer> postProcessInstances = [];

        List<BaseLayer> layers = _animationClip.GetLayers();

        foreach (var layer in layers)
        {
            foreach (IPostProcessable processable in layer.action.GetFirstConstraintsWithInterface<IPostProcessable>())
            {
                PostProcess.BasePostProcessLayer postProc = processable.GetNewPostProcessLayer(_animationClip, layer, _logger);
                // A Failed layer aborts the whole call before any post-process has run, so layers
                // are never stepped as a partial set.
                if (postProc.GetStatus() != PostProcess.BasePostProcessLayer.ProcessStatus.Failed)
                {
                    postProcessInstances.Add(postProc);
                }
                else
                {
                    throw new InvalidOperationException("PostProcessLayer was not created properly.");
                }
            }
        }

        // Starts true so at least one pass runs. Passes repeat until a full pass in which no
        // instance returns true, so the loop ends only once every layer reports it is done. With
        // no post-processable constraints, the single pass does nothing.
        bool haveAnyRun = true;
        while (haveAnyRun)
        {
            haveAnyRun = false;
            foreach (PostProcess.BasePostProcessLayer postProcessInstance in postProcessInstances)
            {
                if (postProcessInstance.RunMainPostProcessLoop())
                {
                    haveAnyRun = true;
                }
            }
        }
    }
}
