/*
 * Maintains a smoothing layer on the active clip. Each call records one named smoothing segment
 * (strength, tick range, bone group) as a text tag on that layer, then rebuilds the layer's action
 * from the clip's first layer. Handle validates the request, finds the clip target bound to the
 * first layer and the humanoid definition of its model, finds or creates the layer whose name
 * starts with the smoothing prefix, and inserts or replaces the tag with the same id.
 * GenerateNewSmoothedAction clones the humanoid transform curves of the first layer, sorts the
 * clones into bone groups, and runs every stored segment over its groups with a Butterworth filter
 * at 30 Hz. The tags are the only persisted smoothing state, so each Handle call rebuilds all
 * segments from the unsmoothed first layer.
 */
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Lacs.BlendMethod;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;
using Jalvorix.MotionEngine.Time;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace Jalvorix.AnimationEditor.Server.JsonRpcHandlers
{
    public static class SetSmoothingSegment
    {
        /// <summary>
        /// Request payload for one smoothing segment; ValidateParameters enforces the rules noted
        /// on each property before Handle changes anything.
        /// </summary>
        public class Parameters
        {
            /// <summary>
            /// Key that identifies the segment among the layer's tags; a second request with the
            /// same id replaces the earlier tag instead of adding one. Must not be null, empty or
            /// whitespace.
            /// </summary>
            public string SmoothingId { get; init; }
            /// <summary>
            /// Exactly two ticks, start then end, with start strictly less than end; for example
            /// [100, 100] is rejected.
            /// </summary>
            public long[] RangeTicks { get; set; } = [];
            /// <summary>
            /// Filter strength passed to Butterworth.Filter; negative values are rejected, and zero
            /// is accepted but skipped when filtering.
            /// </summary>
            public float Strength {  get; set; }
            /// <summary>
            /// Null (treated like "_fullbody") or one of "_fullbody", "_hands", "_body",
            /// "_upperbody", "_lowerbody"; it selects which bone groups the segment filters.
            /// </summary>
            public string SmoothingGroup { get; set; }

            public Parameters() { }

            public Parameters(string smoothingId, long[] rangeTicks, float strength, string smoothingGroup) 
            {
                SmoothingId = smoothingId;
                RangeTicks = rangeTicks;
                Strength = strength;
                SmoothingGroup = smoothingGroup;
            }
        }

        /// <summary>
        /// Name of a layer created here; any layer whose name starts with this text is reused as
        /// the smoothing layer.
        /// </summary>
        public const string SMOOTHING_LAYER_SYSTEM_NAME = "*Smoothing*";

        /// <summary>
        /// Field separator inside a segment tag; the same character is written by
        /// CreateButterWorthTagName and split on by GetButterWorthParameters.
        /// </summary>
        private const char SEPARATOR = '*';

        /// <summary>
        /// Throws before any mutation if the parameters, active clip, target or humanoid definition
        /// are missing. Only after those checks does it add the layer (if new), write the tag and
        /// regenerate the action. It registers a clip target for the layer last, and only when the
        /// layer was created in this call.
        /// </summary>
        public static void Handle(ClipIndexer activeClip, MotionEngineWorld motionEngineWorld, Parameters parameters)
        {
            // Validation runs first so that a bad request leaves the clip and world untouched.
            ValidateParameters(parameters);

            if (activeClip == null)
                throw new InvalidOperationException("No active clip is set. Make sure to call SetActiveClip before trying to make any query.");

            // The clip's first layer is treated as the unsmoothed source, so the clip must have at
            // least one layer. The target chosen is the first one whose path is a single segment
            // naming that layer and that has a non-null Target.
            var relevantTarget = motionEngineWorld.WorldView.GetItems<ClipTarget>().FirstOrDefault(ct => ct.Clip == activeClip.Clip && ct.Target != null && ct.Path.Segments.Count == 1 && ct.Path.Segments[0].Name == activeClip.Clip.Layers[0].Name);
            if (relevantTarget == null)
            {
                throw new InvalidOperationException("Active clip has currently no smoothable target assigned.");
            }

            // The humanoid definition supplies the bone mapping used to group curves; it is
            // matched by the model instance of the chosen target.
            var humanoidDefinition = motionEngineWorld.WorldView.GetItems<HumanoidDefinition>().FirstOrDefault(hd => hd.Model == relevantTarget.Target);
            if(humanoidDefinition == null)
            {
                throw new InvalidOperationException("No humanoid definition can be found for target model. Please reimport the scene from Studio.");
            }

            // managed records whether an existing smoothing layer was found; it later decides
            // whether a new layer is added and whether a clip target must be registered for it.
            var (targetLayer, managed) = ((AnimationLayer)null, false);

            foreach (var layer in activeClip.Clip.Layers)
            {
                // Matches by prefix, and the loop stops at the first hit, so with several matching
                // layers only the earliest in the list is used.
                if (layer.Name.StartsWith(SMOOTHING_LAYER_SYSTEM_NAME))
                {
                    (targetLayer, managed) = (layer, true);
                    break;
                }
            }

            // A new layer uses BlendMode.Replace and is appended after the existing layers, so the
            // source layer stays at index 0.
            if (!managed)
            {
                targetLayer = new AnimationLayer(SMOOTHING_LAYER_SYSTEM_NAME) { BlendMode = BlendMode.Replace };
                activeClip.Clip.Layers.Add(targetLayer);
            }

            // Searches every tag for one carrying the requested id; the loop does not break, so if
            // several tags share the id, the last one found is the one replaced.
            var currentAppliedSegment = (exists: false, index: -1);
            for (int i = 0; i < targetLayer.Tags.Count; i++)
            {
                var tag = targetLayer.Tags[i];
                // Every tag on the smoothing layer must be in the six-field format, or parsing
                // throws here.
                var tagParameters = GetButterWorthParameters(tag);

                if (tagParameters.smoothingId == parameters.SmoothingId) {
                    currentAppliedSegment = (true, i);
                }
            }


            // With strength 2, ticks 100 and 200, group "_hands" and id "abc", the tag reads
            // "Smoothing*2*100*200*_hands*abc"; a null group leaves an empty field:
            // "Smoothing*2*100*200**abc".
            var tagName = CreateButterWorthTagName(parameters.Strength, TimeRange.FromTicks(parameters.RangeTicks[0], parameters.RangeTicks[1]), parameters.SmoothingGroup, parameters.SmoothingId);

            if (currentAppliedSegment.exists)
            { 
                // Replacing in place keeps the segment's position in the tag list, and that
                // position fixes the order in which segments are filtered.
                targetLayer.Tags[currentAppliedSegment.index] = tagName;
            }
            else
            {
                // New segments go to the end of the list and are therefore applied after all
                // existing ones.
                targetLayer.Tags.Add(tagName);
            }


            // The tag list is updated before this call so the new or changed segment is part of
            // the rebuild. The action is regenerated from the first layer for the target's path
            // key.
            GenerateNewSmoothedAction(activeClip.Clip.Layers[0], new AnimatableReferenceKey(relevantTarget.Path.Key), humanoidDefinition, targetLayer);

            if (!managed)
            {
                // Binds the newly created layer to the same target model and path key as the
                // source layer; an existing smoothing layer already has its binding.
                motionEngineWorld.Add(new ClipTarget(activeClip.Clip, relevantTarget.Target, new AnimatablePath([new LayerSegment(targetLayer.Name)], relevantTarget.Path.Key)));
            }
        }

        /// <summary>
        /// Throws ArgumentNullException, ArgumentException or ArgumentOutOfRangeException on the
        /// first rule broken; it changes no state.
        /// </summary>
        private static void ValidateParameters(Parameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));
            ArgumentException.ThrowIfNullOrWhiteSpace(parameters.SmoothingId);
            ArgumentNullException.ThrowIfNull(parameters.RangeTicks);
            // RangeTicks must hold exactly two elements, which lets Handle index [0] and [1]
            // without further checks.
            ArgumentOutOfRangeException.ThrowIfNotEqual(parameters.RangeTicks.Length, 2);
            ArgumentOutOfRangeException.ThrowIfNegative(parameters.Strength);

            // Equal start and end are rejected as well as reversed ones.
            if(parameters.RangeTicks[0]>= parameters.RangeTicks[1])
            {
                throw new ArgumentException("Segment is ill-shaped. Start must be less than end.", nameof(parameters));
            }

            // Null passes this check and is later handled like "_fullbody"; any other string
            // outside the five listed names is rejected.
            if (parameters.SmoothingGroup != null && parameters.SmoothingGroup != "_fullbody" && parameters.SmoothingGroup != "_hands" && parameters.SmoothingGroup != "_body" && parameters.SmoothingGroup != "_upperbody" && parameters.SmoothingGroup != "_lowerbody")
            {
                throw new ArgumentException("Unknown smoothing group id of '" + parameters.SmoothingGroup + "'.");
            }
        }

        /// <summary>
        /// Builds the tag format that GetButterWorthParameters reads back: a constant first field,
        /// then strength, start ticks, end ticks, group (empty for null) and id.
        /// </summary>
        private static string CreateButterWorthTagName(float strength, TimeRange range, string smoothingGroup, string smoothingId)
        {
            return string.Join(SEPARATOR, "Smoothing", strength, range.Start.Ticks, range.End.Ticks, smoothingGroup ?? "", smoothingId);
        }

        /// <summary>
        /// Splits into at most six fields, so any separator inside the id stays part of parts[5];
        /// the first field is not checked. A tag with fewer than six fields, or with non-numeric
        /// strength or tick fields, throws.
        /// </summary>
        internal static (float strength, TimeRange range, string smoothingGroup, string smoothingId) GetButterWorthParameters(string tagName)
        {
            string[] parts = tagName.Split(SEPARATOR, 6);
            var strength = float.Parse(parts[1]);
            var range = TimeRange.FromTicks(long.Parse(parts[2]), long.Parse(parts[3]));
            // An empty group field turns back into null, reversing the substitution in
            // CreateButterWorthTagName.
            string smoothingGroup = string.IsNullOrEmpty(parts[4]) ? null : parts[4];
            string smoothingId = parts[5];

            return (strength, range, smoothingGroup, smoothingId);
        }

        /// <summary>
        /// Returns without touching smoothedLayer when the source layer has no curves for the key.
        /// Otherwise it replaces smoothedLayer.Action with a new action that holds only that key.
        /// It then fills it with clones of the qualifying source curves and filters the clones, so
        /// the source layer is never modified.
        /// </summary>
        internal static void GenerateNewSmoothedAction(AnimationLayer bakedLayer, AnimatableReferenceKey key, HumanoidDefinition humanoidDefinition, AnimationLayer smoothedLayer)
        {
            // Stops when the action, its curve map, the entry for the key, or the entry's value is
            // missing.
            if(bakedLayer.Action?.CurveCollection?.TryGetValue(key, out var curveCollectionInput) != true || curveCollectionInput == null)
            {
                return;
            }

            // Each list collects references to curves held in the output collection; filtering an
            // item in these lists changes the output in place.
            var targetFloatCurvesArms = new List<SimpleFloatCurve>();
            var targetFloatCurvesFreeForm = new List<SimpleFloatCurve>();
            var targetFloatCurvesSpine = new List<SimpleFloatCurve>();
            var targetFloatCurvesLegs = new List<SimpleFloatCurve>();
            var targetFloatCurvesBody = new List<SimpleFloatCurve>();
            var targetEulerSegmentCurves = new List<SimpleVector3Curve>();
            var targetSpineSegmentCurves = new List<SimpleQuaternionCurve>();

            // Prepare and create shell for output
            var curveCollectionOut = new CurveCollection() { Curves = [] };
            // The previous smoothed action is discarded here, so nothing from an earlier run
            // carries over.
            smoothedLayer.Action = new AnimationAction() {CurveCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>() { { key, curveCollectionOut } }};
            // With no tags the layer keeps an action whose curve collection is empty.
            if (smoothedLayer.Tags.Count == 0)
                return;

            // Parses all tags up front, in tag order, which is also the order the filters run in.
            var segments = smoothedLayer.Tags.ConvertAll(SetSmoothingSegment.GetButterWorthParameters);

            foreach (var entry in curveCollectionInput.Curves)
            {
                // Only node-path curves on local position, rotation or scale whose node resolves
                // on the humanoid model and maps to a bone are copied; all other curves are left
                // out of the output.
                if(entry.Key is not NodeAnimationPath nodeKey)
                {
                    continue;
                }

                if(nodeKey.PropertySegment is not LocalPositionSegment and not LocalRotationSegment and not LocalScaleSegment)
                {
                    continue;
                }

                if(!humanoidDefinition.Model.TryResolveAnyNodeSegments(nodeKey.Segments, out var node))
                {
                    continue;
                }

                if(!humanoidDefinition.TryGetBone(node, out var bone))
                {
                    continue;
                }

                // Invalid and Last are excluded here because the switch below throws for any bone
                // it does not list.
                if (bone == Jalvorix.MotionEngine.HumanoidBones.HumanBone.Invalid || bone == Jalvorix.MotionEngine.HumanoidBones.HumanBone.Last)
                {
                    continue;
                }

                List<SimpleFloatCurve> targetFloatCurves = null;
                // Sorts the bone into a group list: neck, head, eyes and jaw into the spine list;
                // shoulders, arms, hands and fingers into the arms list; hips alone into the legs
                // list; spine, chest and leg bones into the body list. Any other bone throws.
                switch (bone)
                {
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Neck:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Head:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftEye:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightEye:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Jaw:
                        targetFloatCurves = targetFloatCurvesSpine;
                        break;
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftShoulder:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightShoulder:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftUpperArm:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightUpperArm:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftLowerArm:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightLowerArm:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftHand:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightHand:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftThumbProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftThumbIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftThumbDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftIndexProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftIndexIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftIndexDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftMiddleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftMiddleIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftMiddleDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftRingProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftRingIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftRingDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftLittleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftLittleIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftLittleDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightThumbProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightThumbIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightThumbDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightIndexProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightIndexIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightIndexDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightMiddleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightMiddleIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightMiddleDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightRingProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightRingIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightRingDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightLittleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightLittleIntermediate:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightLittleDistal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftHandIndexProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftHandMiddleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftHandRingProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftHandLittleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightHandIndexProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightHandMiddleProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightHandRingProximal:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightHandLittleProximal:
                        targetFloatCurves = targetFloatCurvesArms;
                        break;
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Hips:
                        targetFloatCurves = targetFloatCurvesLegs;
                        break;
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Spine:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.Chest:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.UpperChest:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.UpperSpine:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftUpperLeg:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightUpperLeg:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftLowerLeg:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightLowerLeg:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftFoot:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightFoot:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftToes:
                    case Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightToes:
                        targetFloatCurves = targetFloatCurvesBody;
                        break;
                    default:
                        throw new Exception("This should never happen");
                }

                switch (entry.Value)
                {
                    case SimpleFloatCurve floatCurve:
                        {
                            // A float curve is cloned, stored in the output, and filtered as one
                            // whole curve.
                            var floatCurveClone = (SimpleFloatCurve)floatCurve.Clone();
                            curveCollectionOut.Curves.Add(nodeKey, floatCurveClone);
                            targetFloatCurves.Add(floatCurveClone);
                            break;
                        }

                    case SimpleVector3Curve vec3Curve:
                        {
                            var vec3CurveClone = (SimpleVector3Curve)vec3Curve.Clone();
                            // The clone is added to the output before any filtering; later
                            // filtering works on this same object.
                            curveCollectionOut.Curves.Add(nodeKey, vec3CurveClone);

                            // Only rotation curves of the left and right upper arm are routed to
                            // the Euler filter. Other vector curves, including those two bones'
                            // position and scale, are split into their non-null component curves.
                            var isRotationSegment = nodeKey.PropertySegment is LocalRotationSegment;
                            if (isRotationSegment)
                            {
                                isRotationSegment = bone is
                                    Jalvorix.MotionEngine.HumanoidBones.HumanBone.LeftUpperArm
                                    or Jalvorix.MotionEngine.HumanoidBones.HumanBone.RightUpperArm;
                            }

                            if (isRotationSegment)
                            {
                                targetEulerSegmentCurves.Add(vec3CurveClone);
                                // Skips the component split and moves on to the next source curve.
                                continue;
                            }

                            if (vec3CurveClone.XCurve != null)
                                targetFloatCurves.Add(vec3CurveClone.XCurve);
                            if (vec3CurveClone.YCurve != null)
                                targetFloatCurves.Add(vec3CurveClone.YCurve);
                            if (vec3CurveClone.ZCurve != null)
                                targetFloatCurves.Add(vec3CurveClone.ZCurve);
                            break;
                        }

                    case SimpleQuaternionCurve quaternionCurve:
                        {
                            var quaternionCurveClone = (SimpleQuaternionCurve)quaternionCurve.Clone();
                            curveCollectionOut.Curves.Add(nodeKey, quaternionCurveClone);
                            // The hips quaternion goes whole into the quaternion filter list.
                            // Other bones' quaternions are split into components that are filtered
                            // independently.
                            if (bone == Jalvorix.MotionEngine.HumanoidBones.HumanBone.Hips)
                            {
                                targetSpineSegmentCurves.Add(quaternionCurveClone);
                            }
                            else
                            {
                                if (quaternionCurveClone.XCurve != null)
                                    targetFloatCurves.Add(quaternionCurveClone.XCurve);
                                if (quaternionCurveClone.YCurve != null)
                                    targetFloatCurves.Add(quaternionCurveClone.YCurve);
                                if (quaternionCurveClone.ZCurve != null)
                                    targetFloatCurves.Add(quaternionCurveClone.ZCurve);
                                if (quaternionCurveClone.WCurve != null)
                                    targetFloatCurves.Add(quaternionCurveClone.WCurve);
                            }
                            break;
                        }
                }
            }

            // Sampling Rate 30 Hz
            var sampleRate = TimeStruct.FromSeconds(1.0f / 30.0f);
            // Segments run one after another on the same clones, so where two segments overlap in
            // time and group, the curves there are filtered twice.
            foreach (var segment in segments)
            {
                var (strength, range, smoothingGroup, _) = segment;
                // Zero strength (allowed by validation) leaves the segment stored as a tag but
                // applies nothing.
                if (strength <= 0.0f)
                {
                    continue;
                }
                // Group coverage: null and "_fullbody" filter every list. "_body" filters the
                // body, legs, spine and arms lists plus the arm Euler and hips quaternion curves.
                // "_upperbody" filters the spine and arms lists plus the arm Euler curves.
                // "_lowerbody" filters the legs list plus the hips quaternion. "_hands" filters
                // the whole arms list, shoulders and upper arms included.
                switch (smoothingGroup)
                {
                    case "_fullbody":
                    case null:
                        // We need to match those float Curves again
                        foreach (var floatCurve in targetFloatCurvesBody)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesSpine)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesLegs)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesArms)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesFreeForm)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var eulerCurve in targetEulerSegmentCurves)
                        {
                            FilterEulerCurveWithGimbalLockFix(eulerCurve, sampleRate, strength, range);
                        }

                        foreach (var spineCurve in targetSpineSegmentCurves)
                        {
                            FilterSpineQuaternion(spineCurve, sampleRate, strength, range);
                        }
                        break;
                    case "_body":
                        foreach (var floatCurve in targetFloatCurvesBody)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesLegs)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesSpine)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesArms)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var eulerCurve in targetEulerSegmentCurves)
                        {
                            FilterEulerCurveWithGimbalLockFix(eulerCurve, sampleRate, strength, range);
                        }

                        foreach (var spineCurve in targetSpineSegmentCurves)
                        {
                            FilterSpineQuaternion(spineCurve, sampleRate, strength, range);
                        }
                        break;
                    case "_upperbody":
                        foreach (var floatCurve in targetFloatCurvesSpine)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesArms)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var eulerCurve in targetEulerSegmentCurves)
                        {
                            FilterEulerCurveWithGimbalLockFix(eulerCurve, sampleRate, strength, range);
                        }
                        break;
                    case "_lowerbody":
                        foreach (var floatCurve in targetFloatCurvesLegs)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var spineCurve in targetSpineSegmentCurves)
                        {
                            FilterSpineQuaternion(spineCurve, sampleRate, strength, range);
                        }
                        break;
                    case "_hands":
                        foreach (var floatCurve in targetFloatCurvesArms)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }

                        foreach (var floatCurve in targetFloatCurvesFreeForm)
                        {
                            Butterworth.Filter(floatCurve, sampleRate, strength, range);
                        }
                        break;
                    default:
                        // Reached only when a tag carries a group name outside the validated set.
                        throw new Exception($"Unexpected smoothing group '{smoothingGroup}'.");
                }
            }
        }

        private static void FilterQuaternionWithGuassianSmoothing(RealQuaternionCurve curve, TimeStruct sampleRate, float strength, TimeRange range)
        {
            var samples = new List<Quaternion>();
            for (var t = range.Start; t < range.End; t += sampleRate.GetSeconds<float>())
            {
                samples.Add(curve.Evaluate(t));
            }
        }

        /// <summary>
        /// Requires all three component curves with at least one key and key indices aligned with
        /// the x curve, since y and z are read at x's indices. Each key is re-expressed relative to
        /// the first key's rotation. The three relative angles are filtered, composed back with the
        /// reference, and installed as new component curves.
        /// </summary>
        private static void FilterEulerCurveWithGimbalLockFix(SimpleVector3Curve curve, TimeStruct sampleRate, float strength, TimeRange range)
        {
            var x = curve.XCurve ?? throw new ArgumentException("The inner x curve cannot be null when fixing for gimbal lock");
            var y = curve.YCurve ?? throw new ArgumentException("The inner x curve cannot be null when fixing for gimbal lock");
            var z = curve.ZCurve ?? throw new ArgumentException("The inner x curve cannot be null when fixing for gimbal lock");

            // The first key's Euler angles, read as a ZXY rotation, serve as the reference
            // orientation.
            var referenceQuaternion = new Vector3(x.Keys[0].Value, y.Keys[0].Value, z.Keys[0].Value).ToQuaternionZXY();
            var filterCurve = new SimpleVector3Curve();

            for (var i = 0; i < x.KeyCount; i++)
            {
                // Multiplying by the inverse reference turns the first key into the identity
                // rotation. Later keys are stored as their offset from it, at the x curve's key
                // times.
                var eulers = (new Vector3(x.Keys[i].Value, y.Keys[i].Value, z.Keys[i].Value).ToQuaternionZXY() * Quaternion.Inverse(referenceQuaternion)).ToEuler();
                filterCurve.AddKey(x.Keys[i].Time, eulers);
            }

            Butterworth.Filter(filterCurve.XCurve, sampleRate, strength, range);
            Butterworth.Filter(filterCurve.YCurve, sampleRate, strength, range);
            Butterworth.Filter(filterCurve.ZCurve, sampleRate, strength, range);

            for (var i = 0; i < filterCurve.XCurve.KeyCount; i++)
            {
                // Composes each filtered offset back with the reference so the result is again an
                // absolute rotation, then converts it to Euler angles.
                var finalResult = (new Vector3(filterCurve.XCurve.Keys[i].Value, filterCurve.YCurve.Keys[i].Value, filterCurve.ZCurve.Keys[i].Value).ToQuaternionZXY() * referenceQuaternion).ToEuler();
                filterCurve.XCurve.Keys[i].Value = finalResult.X;
                filterCurve.YCurve.Keys[i].Value = finalResult.Y;
                filterCurve.ZCurve.Keys[i].Value = finalResult.Z;
            }

            // We are not allowed to replace the references to the three curves directly, but we can copy the references individually
            curve.XCurve = filterCurve.XCurve;
            // The output collection already holds this same vector curve object, so swapping its
            // component curves updates the output.
            curve.YCurve = filterCurve.YCurve;
            curve.ZCurve = filterCurve.ZCurve;
        }

        /// <summary>
        /// Smooths a quaternion curve by expressing every key relative to the first key, filtering
        /// the four components, and then restoring the reference rotation. All four component
        /// curves must exist, have at least one key and share key indices with the x curve.
        /// </summary>
        private static void FilterSpineQuaternion(SimpleQuaternionCurve curve, TimeStruct sampleRate, float strength, TimeRange range)
        {
            var x = curve.XCurve ?? throw new ArgumentException("The inner x curve cannot be null when fixing for gimbal lock");
            var y = curve.YCurve ?? throw new ArgumentException("The inner y curve cannot be null when fixing for gimbal lock");
            var z = curve.ZCurve ?? throw new ArgumentException("The inner z curve cannot be null when fixing for gimbal lock");
            var w = curve.WCurve ?? throw new ArgumentException("The inner w curve cannot be null when fixing for gimbal lock");


            // We compute a plain sample of the initial rotation quaternions.
            var referenceQuaternion = new Quaternion(x.Keys[0].Value, y.Keys[0].Value, z.Keys[0].Value, w.Keys[0].Value);

            // We need the inverse rotation to compute rotation rates relative to the reference quaternion
            var inverseReferenceQuaternion = Quaternion.Inverse(referenceQuaternion);
            // A new curve receives the relative rotations so that the source components stay
            // readable during the loop.
            var filterCurve = new SimpleQuaternionCurve();
            
            for (var i = 0; i < x.KeyCount; i++)
            {
                var frameOriginal = new Quaternion(x.Keys[i].Value, y.Keys[i].Value, z.Keys[i].Value, w.Keys[i].Value);
                // Left-multiplying by the inverse reference makes the first key the identity
                // quaternion (0, 0, 0, 1); later keys carry only their rotation away from it.
                var frameWithRateOnly = inverseReferenceQuaternion * frameOriginal;
                filterCurve.AddKey(x.Keys[i].Time, frameWithRateOnly);
            }

            Butterworth.Filter(filterCurve.XCurve, sampleRate, strength, range);
            Butterworth.Filter(filterCurve.YCurve, sampleRate, strength, range);
            Butterworth.Filter(filterCurve.ZCurve, sampleRate, strength, range);
            Butterworth.Filter(filterCurve.WCurve, sampleRate, strength, range);

            for (var i = 0; i < filterCurve.XCurve.KeyCount; i++)
            {
                // The four filtered components are read back at the same index, so every component
                // curve must keep its key count through filtering.
                var rotationRateKey = new Quaternion(filterCurve.XCurve.Keys[i].Value, filterCurve.YCurve.Keys[i].Value, filterCurve.ZCurve.Keys[i].Value, filterCurve.WCurve.Keys[i].Value);
                // Filtering each component separately generally yields a non-unit quaternion, so
                // the product is normalized before it is written back.
                var finalResult = Quaternion.Normalize(referenceQuaternion * rotationRateKey);
                filterCurve.XCurve.Keys[i].Value = finalResult.X;
                filterCurve.YCurve.Keys[i].Value = finalResult.Y;
                filterCurve.ZCurve.Keys[i].Value = finalResult.Z;
                filterCurve.WCurve.Keys[i].Value = finalResult.W;
            }

            // We are not allowed to replace the references to the four curves directly, but we can copy the references individually
            curve.XCurve = filterCurve.XCurve;
            // The output collection holds this same quaternion curve object, so replacing its
            // component curves is what puts the smoothed values into the output.
            curve.YCurve = filterCurve.YCurve;
            curve.ZCurve = filterCurve.ZCurve;
            curve.WCurve = filterCurve.WCurve;
        }
    }
}
