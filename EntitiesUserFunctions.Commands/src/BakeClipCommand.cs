/*
 * Samples a source clip onto the animated properties of one component and stores the samples as
 * keys in a time-action layer. That layer goes into a given clip, or into a new character clip. Do
 * first chooses the layer: an existing time-action layer of the given clip that targets the
 * component, or a new instance layer. It then gets or creates one curve per animation path and
 * pairs each curve with the accessor to read. A loop steps world playback through the time range,
 * reading every accessor and keying its curve at each step. Last, the layer is attached to the
 * given clip, or a new clip is built and handed to the world.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Curves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Reflection;
using EntityTypes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace EntitiesUserFunctions.Commands
{
    public class BakeClipCommand : ICommand
    {
        /// <summary>
        /// Spacing between samples. Zero or less makes Do fall back to new TimeLong(1, 100d).
        /// </summary>
        private TimeLong bakeStep = TimeLong.zero;
        /// <summary>
        /// When true, keys go through ConstKeyReducer.AddKeyWithTest, except for paths whose
        /// attribute sets skipKeyReducer.
        /// </summary>
        private bool useConstKeyReducer = true;


        private World world;
        private BaseClip sourceClip;
        private AnimatableComponent targetAnimatable;
        /// <summary>
        /// Clip that receives the baked layer. When it is null, Do builds and registers a new
        /// CharacterClip instead.
        /// </summary>
        private BaseClip writeIntoCharacterClip;
        /// <summary>
        /// Optional replacement for the source clip's start and end times. Do uses it only when its
        /// duration is above zero seconds.
        /// </summary>
        private TimeRangeLong bakeRange;
        /// <summary>
        /// When true, Do skips the search for an existing layer, so a new TimeActionInstanceLayer
        /// is always created.
        /// </summary>
        private bool bakeIntoNewLayer;

        private readonly ILogger _logger;
        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        /// <summary>
        /// Only stores the inputs. Null checks for world, source clip and target are deferred to
        /// Do, which logs a warning and returns false.
        /// </summary>
        public BakeClipCommand(World world, BaseClip sourceClip, AnimatableComponent targetAnimatable, 
            AnimationClip targetClip = null)
        {
            this.world = world;
            this.sourceClip = sourceClip;
            this.targetAnimatable = targetAnimatable;
            this.writeIntoCharacterClip = targetClip;
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<BakeClipCommand>();
        }

        public bool Do()
        {
            _logger.Information($"Doing Baking A Clip {sourceClip?.name ?? "Empty Name"}");

            if (world == null || sourceClip == null || targetAnimatable == null)
            {
                _logger.Warning($"Some input data is null");
                return false;
            }

            // Clip and layer names come from the root entity of the target component, not from the
            // component's own entity.
            var bakeRootEntity = targetAnimatable.entity.root;

            var newClipName = $"{bakeRootEntity.name} Clip";

            // Counts scene clips whose name contains the base name, to number the new names. With
            // two matches, a new layer is named "<root> Clip Data 3" and a new clip "<root> Clip
            // 3".
            var counter = new List<IClipPlayer>(world.animation.sceneAnimationClips).FindAll(x => x.name.Contains(newClipName)).Count;

            BaseTimeActionLayer bakeLayer = null;

            var exposedProperties = new Dictionary<IAnimationCurve, IDeepAccessor>();
            if (writeIntoCharacterClip != null && !bakeIntoNewLayer)
            {
                // Reuses the first time-action layer of the target clip whose main target is this
                // component, so a re-bake overwrites that layer rather than stacking a second one.
                foreach (var layer in writeIntoCharacterClip.GetLayers())
                {
                    if(layer.mainTarget?.component == targetAnimatable && layer is BaseTimeActionLayer timeActionLayer)
                    {
                        bakeLayer = layer as BaseTimeActionLayer;
                        break;
                    }
                }
            }

            if(bakeLayer == null)
            {
                // Reached when there is no target clip, bakeIntoNewLayer is set, or no matching
                // layer was found.
                bakeLayer = new TimeActionInstanceLayer($"{newClipName} Data {counter + 1}");
                bakeLayer.SetMainTarget(targetAnimatable);
            }

            var bakeTimeAction = bakeLayer.typedAction;
            var paths = targetAnimatable.GetPathsForAnimationTargets();
            foreach (var path in paths)
            {
                var pathString = path.ToString();

                // Curves are keyed by the action's target reference key plus the path string. The
                // sampling loop looks each curve up again the same way.
                var curve = bakeTimeAction.GetFCurve(bakeTimeAction.targetReferenceKey, pathString);

                if(curve == null)
                {
                    curve = bakeTimeAction.CreateDefaultFCurveForType(path.targetProperty.AccessorType, 0, true);
                    bakeTimeAction.AddFCurve(bakeTimeAction.targetReferenceKey, pathString, curve);
                }
                else
                {
                    // Empties a reused curve, so the old keys do not mix with the new samples.
                    curve.Clear();
                }

                // Live-synced paths read from the path's own property. Other paths are resolved
                // again from the component by their string form.
                if (path.attribute.syncOnLiveInput)
                {
                    // Dictionary.Add throws if two paths give the same curve, so each path must
                    // map to its own curve.
                    exposedProperties.Add(curve, path.targetProperty);
                }
                else
                {
                    exposedProperties.Add(curve, targetAnimatable.ResolvePath(path.ToString()).targetProperty);
                }
            }

            var start = sourceClip.GetStartTime();
            var end = sourceClip.GetEndTime();
            var step = bakeStep > TimeLong.zero ? bakeStep : new TimeLong(1, 100d);

            // A zero-length or missing range keeps the source clip's own start and end.
            if(bakeRange != null && bakeRange.duration.GetSeconds() > 0f)
            {
                start = bakeRange.start;
                end = bakeRange.end;
            }

            // The end is inclusive. With a step of 0.5 s over 0–1 s, samples land at 0, 0.5 and 1.
            // With a step of 0.3 s they land at 0, 0.3, 0.6 and 0.9, and nothing is sampled
            // exactly at the end.
            while (start <= end)
            {
                // Moves world playback to the sample time before any accessor is read, so every
                // key in this pass records the state at that time.
                world.PlaybackAtTime(start);

                foreach (var path in paths)
                {
                    var pathString = path.ToString();

                    var curve = bakeTimeAction.GetFCurve(bakeTimeAction.targetReferenceKey, pathString);

                    if (curve != null)
                    {
                        var value = exposedProperties[curve].GetValue();
                        // This branch writes every sample at its sample time without the reducer.
                        if(!useConstKeyReducer || path.attribute.skipKeyReducer)
                        {
                            switch (value)
                            {
                                case float floatValue:
                                    curve.AddKey(start, floatValue);
                                    break;
                                case int intValue:
                                    curve.AddKey(start, intValue);
                                    break;
                                case Vector3 eulerValue:
                                    curve.AddKey(start, eulerValue);
                                    break;
                                case Quaternion quaternionValue:
                                    curve.AddKey(start, quaternionValue);
                                    break;
                                case bool boolValue:
                                    curve.AddKey(start, boolValue ? 1f : 0f);
                                    break;
                                case Enum typedEnum:
                                    curve.AddKey(start, Convert.ToSingle(typedEnum));
                                    break;
                                default:
                                    // Value types other than these stop the bake with an
                                    // exception.
                                    throw new InvalidOperationException();
                            }
                        }
                        else
                        {
                            // Reducer branch. The time is rebuilt from seconds with
                            // TimeLong.Seconds. Int, bool and enum values go onto a FloatCurve as
                            // floats: bool as 1 or 0, and an enum as its numeric value.
                            switch (value)
                            {
                                case Quaternion quaternionValue:
                                    var quatCurve = curve as QuaternionCurve;
                                    ConstKeyReducer.AddKeyWithTest(quatCurve, quaternionValue, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                case Vector3 eulerValue:
                                    var v3Curve = curve as Vector3Curve;
                                    ConstKeyReducer.AddKeyWithTest(v3Curve, eulerValue, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                case float floatValue:
                                    var floatCurve = curve as FloatCurve;
                                    ConstKeyReducer.AddKeyWithTest(floatCurve, floatValue, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                case int intValue:
                                    var intFloatCurve = curve as FloatCurve;
                                    ConstKeyReducer.AddKeyWithTest(intFloatCurve, (float)intValue, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                case bool boolValue:
                                    var boolFloatCurve = curve as FloatCurve;
                                    ConstKeyReducer.AddKeyWithTest(boolFloatCurve, boolValue ? 1f : 0f, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                case Enum typedEnum:
                                    var enumFloatCurve = curve as FloatCurve;
                                    var enumFloatValue = Convert.ToSingle(typedEnum);
                                    ConstKeyReducer.AddKeyWithTest(enumFloatCurve, enumFloatValue, TimeLong.Seconds(start.GetSeconds()));
                                    break;
                                default:
                                    // Unlike the unreduced branch, the error names the value and
                                    // its type, or <NULL> for a null value.
                                    throw new NotSupportedException($"Unsupported value type: '{value}:{value?.GetType().ToString() ?? "<NULL>"}'");
                            }
                        }
                    }
                }

                // Time advances by the fixed step. Time already reached is never resampled.
                start += step;
            }

            if(writeIntoCharacterClip != null)
            {
                bool canAdd = true;
                // Adding is skipped only when the reused layer already belongs to this clip. With
                // bakeIntoNewLayer set, the fresh layer is always added.
                if (!bakeIntoNewLayer)
                {
                    foreach (var layer in writeIntoCharacterClip.GetLayers())
                    {
                        if (layer.mainTarget?.component == targetAnimatable && layer == bakeLayer)
                        {
                            canAdd = false;
                            break;
                        }
                    }
                }

                if (canAdd)
                {
                    writeIntoCharacterClip.AddTimeActionLayerWithTarget(bakeTimeAction, targetAnimatable);
                }

                // Points the receiving clip's main target at the baked component, whether or not a
                // layer was added.
                writeIntoCharacterClip.mainTarget.component = targetAnimatable;

                var clip = writeIntoCharacterClip as AnimationClip;
                // Only an AnimationClip becomes the world's active clip. Other BaseClip types just
                // receive the layer.
                if (clip != null)
                {
                    world.SetActiveClip(clip);
                }
            }
            else
            {
                // New clip named from the same counter as the layer, e.g. "<root> Clip 3". Its
                // play range is then fitted to its layers.
                var newClip = new Entities.Animation.CharacterClip
                {
                    name = $"{newClipName} {counter + 1}"
                };
                newClip.AddTimeActionLayerWithTarget(bakeTimeAction, targetAnimatable);
                newClip.mainTarget.component = targetAnimatable;
                newClip.SetPlayRangeToLayersRange();
                _logger.Information($"new character clip {newClip.name} created");

                // Hands the finished clip to the world; nothing here adds it to the scene clip
                // list directly.
                world.OnNewClipBaked(newClip);
            }

            return false;
        }

        /// <summary>
        /// A bake cannot be redone through this command; calling Redo throws.
        /// </summary>
        public bool Redo()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A bake cannot be undone through this command; calling Undo throws.
        /// </summary>
        public bool Undo()
        {
            throw new NotSupportedException();
        }
    }
}
