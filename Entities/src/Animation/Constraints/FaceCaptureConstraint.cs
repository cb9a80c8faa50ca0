/*
 * Drives the blendshape channels of the face mesh held by the constrained NewtonComponent from the
 * values of a face capture component. Execute resolves both components from the animatables and
 * calls Run, which finds the face mesh and calls ApplyWeights. ApplyWeights first rebuilds
 * _correctedWeights: PrepareCorrectionWeights fills it from the captured values, with or without
 * multipliers, and RescaleWeights then edits it in place for blink range, eye direction,
 * left/right eye sync and auto corrections. Each avatar channel is then matched by name to an
 * index in that array. _correctedWeights is instance state kept between calls and reallocated only
 * when its length no longer matches the capture.
 */
using System;
using Entities.Synchronization;
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using Entities.Abstractions.Helper;
using System.Runtime.CompilerServices;
using Entities.Components;
using EntityMathematics;
using EntityTypes.hypFaceAPP;
using Entities.Components.LiveInput;
using Entities.Helper.Debugging;
using Newtonsoft.Json;
using EntityTypes.BlendShapes;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Constraints that retargets face captures on Avatar faces
    /// </summary>
    [MessagePackObject(false)]
    public class FaceCaptureConstraint : ComponentConstraint<NewtonComponent>
    {
        /// <summary>
        /// The reference to the face capture component
        /// </summary>
        [ExposedProperty("Face Capture")]
        [Key("faceCapture")]
        public ConstraintComponentReference<FaceCaptureComponent> faceCaptureSource { get; set; } = new ConstraintComponentReference<FaceCaptureComponent>();

        /// <summary>
        /// Get or set whether or not debugging information should be drawn (locators and text output)
        /// </summary>
        [ExposedProperty("Debug Draw")]
        [Key("debugDraw")]
        public bool DebugDraw { get; set; }

        /// <summary>
        /// Get or set whether or not debugging information should be drawn (locators and text output)
        /// </summary>
        [ExposedProperty("Debug Regions")]
        [Key("debugRegions")]
        public bool DebugDrawRegions { get; set; }

        /// <summary>
        /// Get or set whether or not debugging information should be drawn (locators and text output)
        /// </summary>
        [ExposedProperty("Debug Collisions")]
        [Key("debugCollisions")]
        public bool DebugDrawCollisions { get; set; } = false;

        /// <summary>
        /// Tick the operation time for deforming the face vertices
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Deformed Calculation Time")]
        public OperationTimeTracker DeformedVerticesOperationTime { get; } = new OperationTimeTracker();

        /// <summary>
        /// FaceCorrectionConfiguration is a struct, so reading this property gives a copy. Editing
        /// that copy changes nothing here; a new value takes effect only through SetConfiguration,
        /// which replaces the whole struct.
        /// </summary>
        [Key("config")]
        [ExposedProperty("Configuration")]
        public FaceCorrectionConfiguration Configuration { get; private set; } = new FaceCorrectionConfiguration();

        // array of the corrected weights
        [IgnoreMember]
        private float[] _correctedWeights = Array.Empty<float>();

        /// <summary>
        /// Sync key given to the Syncable attribute on SetConfiguration.
        /// </summary>
        public const string SET_CONFIGURATION = "set-config";

        /// <summary>
        /// Logger for all constraints of this type
        /// </summary>
        [IgnoreMember]
        private static readonly ILogger s_logger = Entities.Abstractions.Helper.Logger.GetLogger<FaceCaptureConstraint>();

        /// <summary>
        /// Slot 0 is the constrained NewtonComponent and slot 1 is faceCaptureSource, matching the
        /// cases in SetComponentReference and GetComponentReference.
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 2;

        [IgnoreMember]
        public override string FriendlyName => "Face Capture";

        public FaceCaptureConstraint()
        {               
        }

        /// <summary>
        /// Returns without logging if either reference does not resolve. A missing face mesh is
        /// reported later, in Run.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);

            if (newtonComponent == null)
            {
                return;
            }

            var faceCaptureComponent = faceCaptureSource.GetReferencedComponent(animatables);

            if (faceCaptureComponent == null)
            {
                return;
            }

            Run(faceCaptureComponent, newtonComponent);
        }

        /// <summary>
        /// Resolves the same two components as Execute and logs when the face mesh is missing. It
        /// does not touch any channel weights, so the mesh keeps the values Execute last set.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);

            if (newtonComponent == null)
            {
                return;
            }

            var faceCaptureComponent = faceCaptureSource.GetReferencedComponent(animatables);

            if (faceCaptureComponent == null)
            {
                return;
            }

            if ((newtonComponent.faceMeshComponentReference.component) == null)
            {
                s_logger.Error("Constrained NewtonComponent does not carry a face mesh.");
                return;
           }
        }

        /// <summary>
        /// Callable directly with components that are already resolved. Run returns after logging
        /// if the NewtonComponent has no face mesh, so ApplyWeights always receives a non-null
        /// mesh.
        /// </summary>
        public void Run(FaceCaptureComponent faceCaptureComponent, NewtonComponent newtonComponent)
        {      
            var faceMesh = newtonComponent.faceMeshComponentReference.component;

            if (faceMesh is null)
            {
                s_logger.Error("Constrained NewtonComponent does not contain a face mesh.");
                return;
            }

            // Retarget the weights on the avatar
            ApplyWeights(faceMesh, faceCaptureComponent);
        }

        /// <summary>
        /// Index 0 is handled by the base class. Index 1 stores the path and key on
        /// faceCaptureSource and always reports success. Any other index is logged and rejected.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    // newtonComponent
                    return base.SetComponentReference(index, componentpath, animatablekey);

                case 1:
                    // faceCapture
                    faceCaptureSource.componentPath = componentpath;
                    faceCaptureSource.animatableKey = animatablekey;
                    return true;

                default:
                    s_logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Mirrors SetComponentReference. On an unknown index both out values are set to null and
        /// false is returned.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    // newtonComponent
                    return base.GetComponentReference(index, out componentpath, out animatablekey);

                case 1:
                    // faceCapture
                    componentpath = faceCaptureSource.componentPath;
                    animatablekey = faceCaptureSource.animatableKey;
                    return true;

                default:
                    s_logger.Information($"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }

        /// <summary>
        /// Replaces the copy's faceCaptureSource with the result of faceCaptureSource.Copy(),
        /// instead of keeping whatever base.Copy() left in it.
        /// </summary>
        public override BaseConstraint Copy()
        {
            var instance = base.Copy() as FaceCaptureConstraint;

            instance.faceCaptureSource = faceCaptureSource.Copy() as ConstraintComponentReference<FaceCaptureComponent>;
            return instance;
        }

        #region CONFIGURATION

        /// <summary>
        /// Raised only by SetConfiguration, and only when the new value differs from the current
        /// one.
        /// </summary>
        public event EventHandler onConfigurationChanged;

        /// <summary>
        /// The struct does not override Equals, so the value-type default compares field by field.
        /// Passing an identical configuration leaves everything unchanged and raises no event.
        /// </summary>
        [Syncable(SET_CONFIGURATION)]
        public void SetConfiguration(FaceCorrectionConfiguration other)
        {
            // Nothing to do if the configuration did not change
            if (Configuration.Equals(other))
            {
                return;
            }

            // Apply
            this.Configuration = other;

            // Notify listeners
            onConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion CONFIGURATION

        /// <summary>
        /// Tries to set the weights on the provided mesh
        /// </summary>
        /// <param name="faceMesh"></param>
        /// <param name="faceCaptureComponent"></param>
        private void ApplyWeights(MeshBaseComponent faceMesh, FaceCaptureComponent faceCaptureComponent)
        {
            // Calculate the corrected weights
            CalculateCorrectionsFlow(faceCaptureComponent);

            // Retarget the captured blendshapes to the avatar's blendshapes by channel name
            var blendshape = faceMesh.blendshapes[0];
            // Only the first blendshape set of the mesh is driven. Each channel name is mapped to
            // an index by FaceShapesDefinitions.GetIndex. An index outside _correctedWeights, such
            // as a negative one, gives the channel a deform value of 0.
            for (int i = 0; i < blendshape.numberOfChannels; i++)
            {
                var index = FaceShapesDefinitions.GetIndex(blendshape.GetChannelName(i));
                var deformValue = GetCorrectedValueByIndex(index);

                blendshape.SetChannelDeformValue(i, deformValue);
            }
        }

        /// <summary>
        /// Reallocates when the array is still the shared empty instance or when the capture length
        /// has changed. For example, the first call with n captured values replaces the empty array
        /// with new float[n]. Later calls with the same n reuse that array.
        /// </summary>
        private void PrepareCorrectionWeights(float[] blendshapeValues)
        {
            // Needed to guard against not using a value type array
            if (_correctedWeights == Array.Empty<float>() || _correctedWeights.Length != blendshapeValues.Length)
            {
                _correctedWeights = new float[blendshapeValues.Length];
            }

            // Both branches write every element of _correctedWeights. As a result, no value from
            // the previous call survives into RescaleWeights.
            if (Configuration.ApplyMultipliers)
            {
                ApplyMultipliers(blendshapeValues);
            }
            else
            {
                Array.Copy(blendshapeValues, _correctedWeights, blendshapeValues.Length);
            }           
        }

        /// <summary>
        /// Main function that calls all the different calibrations and multipliers and applies them in the right order
        /// </summary>
        /// <param name="faceCaptureComponent"></param>
        private void CalculateCorrectionsFlow(FaceCaptureComponent faceCaptureComponent)
        {
            // Copy the weights
            var blendshapeValues = faceCaptureComponent.BlendshapeValues;

            // Prepare the weights for corrections
            PrepareCorrectionWeights(blendshapeValues);

            // Rescale and correct the weights
            RescaleWeights(faceCaptureComponent);
        }

        /// <summary>
        /// Converts the enum value to an index, so the shape's numeric value must match its
        /// position in the capture array.
        /// </summary>
        private float GetCorrectedValue(FaceShapesDefinitions.Blendshapes blendshape)
        {
            return GetCorrectedValueByIndex((int)blendshape);
        }

        /// <summary>
        /// Out-of-range indexes read as 0, so a capture array shorter than a shape's index counts
        /// as that shape being at rest.
        /// </summary>
        private float GetCorrectedValueByIndex(int index)
        {
            if (index < 0 || index >= _correctedWeights.Length)
            {
                return 0;
            }

            return _correctedWeights[index];
        }

        /// <summary>
        /// The group checks are tested in order: brows, eyes, jaw or vertical mouth, then sideways
        /// mouth. An index in several groups gets only the first matching multiplier. Only
        /// multiplied values are clamped to 0..100. For example, 60 with browsMult 2 gives 120,
        /// which is clamped to 100.
        /// </summary>
        private void ApplyMultipliers(float[] blendshapeValues)
        {
            float browsMult = Configuration.BrowsMult;
            float eyeMult = Configuration.EyesMult;
            float jawMult = Configuration.JawMult;
            float mouthMult = Configuration.MouthMult;

            for (int i = 0; i < blendshapeValues.Length; ++i)
            {
                float value = blendshapeValues[i];

                if (FaceShapesDefinitions.IsBrowLoweringGroup(i))
                {
                    value = Mathf.Clamp(value * browsMult, 0, 100);
                }
                else if (FaceShapesDefinitions.IsEyeGroup(i))
                {
                    value = Mathf.Clamp(value * eyeMult, 0, 100);
                }
                else if ((FaceShapesDefinitions.IsJawGroup(i)) || (FaceShapesDefinitions.IsMouthGroupVertical(i)))
                {
                    value = Mathf.Clamp(value * jawMult, 0, 100);
                }
                else if (FaceShapesDefinitions.IsMouthGroupSideways(i))
                {
                    value = Mathf.Clamp(value * mouthMult, 0, 100);
                }
                // Indexes in no group are copied through unchanged and unclamped.
                _correctedWeights[i] = value;
            }
        }
        #region CORRECTIONS

        /// <summary>
        /// Makes sure to apply the corrections on outer layer so all other functions
        /// can just get correction values out of the _correctedWeights array.
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="value"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetCorrection(FaceShapesDefinitions.Blendshapes shape, float value)
        {
            // Shapes whose index lies past the end of the capture array are silently dropped. This
            // keeps every correction step from writing outside _correctedWeights.
            int index = (int)shape;
            if (index < 0 || index >= _correctedWeights.Length)
            {
                return;
            }

            _correctedWeights[index] = value;
        }

        private void EyeDirectionNormalize()
        {
            // Handles two eyes, each a block of seven enum values starting at offset 0 and 7.
            // Within each block, out is at 1, up at 2, down at 3 and in at 4.
            for (int eyeOrder = 0; eyeOrder < 2; ++eyeOrder)
            {
                int offset = eyeOrder * 7;
                FaceShapesDefinitions.Blendshapes lookUp = (FaceShapesDefinitions.Blendshapes)(2 + offset);
                FaceShapesDefinitions.Blendshapes lookDown = (FaceShapesDefinitions.Blendshapes)(3 + offset);
                FaceShapesDefinitions.Blendshapes lookIn = (FaceShapesDefinitions.Blendshapes)(4 + offset);
                FaceShapesDefinitions.Blendshapes lookOut = (FaceShapesDefinitions.Blendshapes)(1 + offset);

                float lookUpWeight = GetCorrectedValue(lookUp);
                float lookDownWeight = GetCorrectedValue(lookDown);
                float lookInWeight = GetCorrectedValue(lookIn);
                float lookOutWeight = GetCorrectedValue(lookOut);

                // Nets each opposing pair so that at most one side stays nonzero. For example, up
                // 30 and down 50 give up 0 and down 20. In 40 and out 10 give in 30 and out 0.
                lookUpWeight -= lookDownWeight;
                lookInWeight -= lookOutWeight;

                lookDownWeight = Mathf.Max(0, -lookUpWeight);
                lookOutWeight = Mathf.Max(0, -lookInWeight);

                lookUpWeight = Mathf.Max(0, lookUpWeight);
                lookInWeight = Mathf.Max(0, lookInWeight);

                SetCorrection(lookUp, lookUpWeight);
                SetCorrection(lookDown, lookDownWeight);
                SetCorrection(lookIn, lookInWeight);
                SetCorrection(lookOut, lookOutWeight);
            }
        }

        /// <summary>
        /// Without a threshold, or when the difference is at most the threshold, both sides become
        /// their average. A difference exactly equal to the threshold takes this path, so the ratio
        /// never divides by zero. Above the threshold, each side is lerped toward the average by
        /// ratio = 0.2 * threshold / (diff - threshold). For example, threshold 25, left 80 and
        /// right 20 give diff 60, average 50 and ratio 5/35 ≈ 0.143. The result is left ≈ 75.7 and
        /// right ≈ 24.3. Larger differences get smaller ratios.
        /// </summary>
        private void SetCorrectionAverage(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide, float? threshold = null)
        {
            float leftWeight = GetCorrectedValue(leftSide);
            float rightWeight = GetCorrectedValue(rightSide);

            float diff = Math.Abs(leftWeight - rightWeight);
            float averageWeights = (leftWeight + rightWeight) * 0.5f;

            if (threshold is not null && diff > threshold.Value)
            {
                float ratio = (threshold.Value * 0.2f) / (diff - threshold.Value);
                leftWeight = Mathf.Lerp(leftWeight, averageWeights, ratio);
                rightWeight = Mathf.Lerp(rightWeight, averageWeights, ratio);
            }
            else
            {
                leftWeight = averageWeights;
                rightWeight = averageWeights;
            }

            SetCorrection(leftSide, leftWeight);
            SetCorrection(rightSide, rightWeight);
        }

        /// <summary>
        /// Both sides take the larger of the two values.
        /// </summary>
        private void SetCorrectionMaximum(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide)
        {
            float left = GetCorrectedValue(leftSide);
            float right = GetCorrectedValue(rightSide);

            float maxValue = Mathf.Max(left, right);

            SetCorrection(rightSide, maxValue);
            SetCorrection(leftSide, maxValue);
        }

        private void SetCorrectionMinimum(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide)
        {
            float left = GetCorrectedValue(leftSide);
            float right = GetCorrectedValue(rightSide);

            float minValue = Mathf.Min(left, right);

            SetCorrection(rightSide, minValue);
            SetCorrection(leftSide, minValue);
        }
        #endregion

        /// <summary>
        /// Rescales and corrects the weights according to the configuration
        /// </summary>
        /// <param name="faceCaptureComponent"></param>
        private void RescaleWeights(FaceCaptureComponent faceCaptureComponent)
        {
            // The blink rescale reads the captured values, not _correctedWeights. Its result
            // replaces whatever PrepareCorrectionWeights wrote for eyeBlink_l and eyeBlink_r.
            if (Configuration.ApplyEyeBlinkRange)
            {
                RescaleOneWeight(FaceShapesDefinitions.Blendshapes.eyeBlink_l, faceCaptureComponent.BlendshapeValues, Configuration.LeftBlinkingDeadZone, Configuration.LeftBlinkingMax);
                RescaleOneWeight(FaceShapesDefinitions.Blendshapes.eyeBlink_r, faceCaptureComponent.BlendshapeValues, Configuration.RightBlinkingDeadZone, Configuration.RightBlinkingMax);
            }

            // Runs on every call, before the optional sync, so the averaging below sees the netted
            // look directions.
            EyeDirectionNormalize();
            // In and out are paired across the eyes: left in with right out, and left out with
            // right in. Eye wide uses the maximum of the two sides rather than an average.
            if (Configuration.IsApplyEyesSync)
            {
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeBlink_r, FaceShapesDefinitions.Blendshapes.eyeBlink_l, Configuration.SyncEyesThreshold);
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeSquint_l, FaceShapesDefinitions.Blendshapes.eyeSquint_r, Configuration.SyncEyesThreshold);
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeLookUp_l, FaceShapesDefinitions.Blendshapes.eyeLookUp_r, Configuration.SyncEyesThreshold);
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeLookDown_l, FaceShapesDefinitions.Blendshapes.eyeLookDown_r, Configuration.SyncEyesThreshold);
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeLookIn_l, FaceShapesDefinitions.Blendshapes.eyeLookOut_r, Configuration.SyncEyesThreshold);                       
                SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.eyeLookOut_l, FaceShapesDefinitions.Blendshapes.eyeLookIn_r, Configuration.SyncEyesThreshold);                         
                SetCorrectionMaximum(FaceShapesDefinitions.Blendshapes.eyeWide_l, FaceShapesDefinitions.Blendshapes.eyeWide_r);                                                                                
            }

            // Runs only when the capture component supports it and the configuration enables it.
            if (faceCaptureComponent.SupportsAutoCorrections)
            {
                if (Configuration.ApplyAutoCorrections)
                {
                    // Dividing by 200 maps mouthClose and mouthFrown_r, both at 100, to a factor
                    // of 1. For example, both at 50 give 0.5, and eyeSquint_l 80 then becomes
                    // spLdUpper_l 40.
                    float mouthUpper = (GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthClose) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthFrown_r)) / 200f;
                    SetCorrection(FaceShapesDefinitions.Blendshapes.spLdUpper_l, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.eyeSquint_l) * mouthUpper);
                    SetCorrection(FaceShapesDefinitions.Blendshapes.spLdUpper_r, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.eyeSquint_r) * mouthUpper);

                    // Divides by 100, not 200, so both presses at 100 give a factor of 2.
                    float mouthLower = (GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthPressLeft) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthPressRight)) / 100f;
                    SetCorrection(FaceShapesDefinitions.Blendshapes.spLdLower_l, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthDimpleLeft) * mouthLower);
                    SetCorrection(FaceShapesDefinitions.Blendshapes.spLdLower_r, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.mouthDimpleRight) * mouthLower);

                    // The combined cheek squint scales down the larger of puff and squint, with
                    // the factor floored at 0. For example, left 30 plus right 20 gives factor
                    // 0.5, so puff 60 becomes 30. Both cheekSquint and cheekPuff receive that
                    // value.
                    float cheekBlow = GetCorrectedValue(FaceShapesDefinitions.Blendshapes.cheekSquintLeft) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.cheekSquintRight);
                    float newCheekValue = Mathf.Max(GetCorrectedValue(FaceShapesDefinitions.Blendshapes.cheekPuff), GetCorrectedValue(FaceShapesDefinitions.Blendshapes.cheekSquint)) * Mathf.Max(0f, 1.0f - cheekBlow * 0.01f);

                    SetCorrection(FaceShapesDefinitions.Blendshapes.cheekSquint, newCheekValue);
                    SetCorrection(FaceShapesDefinitions.Blendshapes.cheekPuff, newCheekValue);
                }
            }
        }

        /// <summary>
        /// Works in 0..1 and then scales back by 100. Values at or below deadZoneValue become 0.
        /// Otherwise, the excess over the dead zone goes to Mathf.RescaleSmoothf with input range
        /// 0..1 - maxValue and output range 0..1. For example, with defaults 0.1 and 0.5, a capture
        /// of 60 becomes 0.6. That passes 0.5, the top of the 0..0.5 input range.
        /// </summary>
        private void RescaleOneWeight(FaceShapesDefinitions.Blendshapes shapeId, float[] blendshapeValues, float deadZoneValue, float maxValue)
        {
            float rescaledWeight = blendshapeValues[(int)shapeId];

            rescaledWeight = rescaledWeight * 0.01f;

            rescaledWeight = rescaledWeight > deadZoneValue ? Mathf.RescaleSmoothf(rescaledWeight - deadZoneValue, 0f, 1f - maxValue, 0f, 1f) : 0.0f;
            rescaledWeight = rescaledWeight * 100f;

            SetCorrection(shapeId, rescaledWeight);
        }
    }
}
