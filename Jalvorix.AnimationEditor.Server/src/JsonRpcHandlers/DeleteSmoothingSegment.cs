/*
 * Removes one Butterworth smoothing segment, identified by id, from the active clip. The segments
 * are tags on layers whose names start with "*Smoothing*". If the layer has no tags left, the
 * layer is dropped together with its ClipTarget in the motion engine world. Otherwise the smoothed
 * action is generated again from the first layer using the remaining tags. Only the first match is
 * removed; if no tag matches, the handler throws.
 */
using System.Diagnostics;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers;

public static class DeleteSmoothingSegment
{
    /// <summary>
    /// The parameterless constructor leaves SmoothingId null, so the value has to be set through
    /// the init property.
    /// </summary>
    public class Parameters(string smoothingId)
    {
        public Parameters() : this(null!)
        {
        }

        public string? SmoothingId { get; init; } = smoothingId;
    }

    /// <summary>
    /// Requires an active clip. The scan stops at the first tag whose decoded id equals
    /// SmoothingId.
    /// </summary>
    public static void Handle(
        ClipIndexer? activeClip,
        MotionEngine.MotionEngine.MotionEngineWorld motionEngineWorld,
        Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (activeClip is null)
            throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");

        for (var i = 0; i < activeClip.Clip.Layers.Count; i++)
        {
            var layer = activeClip.Clip.Layers[i];
            // Only layers whose names start with this marker are searched for smoothing tags.
            if (!layer.Name.StartsWith("*Smoothing*")) continue;

            for (var j = 0; j < layer.Tags.Count; j++)
            {
                var tag = layer.Tags[j];
                // The id is read from the tag with the same decoder SetSmoothingSegment uses, and
                // the other three values are discarded.
                var (_, _, _, id) = SetSmoothingSegment.GetButterWorthParameters(tag);
                if (id != parameters.SmoothingId) continue;

                layer.Tags.RemoveAt(j);
                // Once its last tag is gone the layer is removed. The local variable still holds
                // the removed layer, so its Name can still be used to match the ClipTarget.
                if (layer.Tags.Count == 0)
                {
                    activeClip.Clip.Layers.RemoveAt(i);
                    
                    // if we drop the the last active segment we also remove the ClipTarget in motion engine entirely
                    var clipTarget = motionEngineWorld.WorldView.GetItems<ClipTarget>().FirstOrDefault(ct =>
                        ct.Clip == activeClip.Clip &&
                        ct.Target is not null && ct.Path.Segments.Count == 1 && ct.Path.Segments[0].Name == layer.Name);
                        
                    // This throws UnreachableException if no ClipTarget for this layer exists.
                    if (clipTarget is null)
                        throw new UnreachableException("This should never be able to happen");
                    
                    motionEngineWorld.RemoveClipTarget(
                        clipTarget
                    );
                }
                else
                {
                    // when we remove a smoothing segment, we want to re-smooth any pseudo smoothing included into the original segment
                    var clipTarget = motionEngineWorld.WorldView.GetItems<ClipTarget>().FirstOrDefault(ct =>
                        ct.Clip == activeClip.Clip &&
                        ct.Target is not null && ct.Path.Segments.Count == 1 && ct.Path.Segments[0].Name == activeClip.Clip.Layers[0].Name);

                    // When tags remain, the ClipTarget of layer 0 is the one whose action gets
                    // smoothed again, so it must exist.
                    if (clipTarget is null)
                        throw new InvalidOperationException("Active clip has currently no smoothable target assigned.");

                    // Smoothing again needs the humanoid definition attached to that target's
                    // model.
                    var humanoidDefinition = motionEngineWorld.WorldView.GetItems<HumanoidDefinition>()
                        .FirstOrDefault(hd => hd.Model == clipTarget.Target);
                    if (humanoidDefinition is null)
                        throw new InvalidOperationException("No humanoid definition can be found for target model.");

                    // Layer 0 is rebuilt from the smoothing layer, which now holds only its
                    // remaining tags.
                    SetSmoothingSegment.GenerateNewSmoothedAction(
                        activeClip.Clip.Layers[0],
                        new AnimatableReferenceKey(clipTarget.Path.Key),
                        humanoidDefinition,
                        layer);
                }

                // The handler returns after the first match, so duplicate ids need repeated calls.
                return;
            }
        }

        // Reached only when no smoothing layer holds a tag with the given id.
        throw new ArgumentException($"No existing smoothing segment was found for given id '{parameters.SmoothingId}'");
    }
}
