/*
 * Records a live skeletal stream into curves. It keeps a definition frame (constant per-joint id,
 * parent id, position and rotation), a dynamic frame (per-joint position and rotation plus a frame
 * number), and left and right foot contact flags. OnPrepareCache resolves the humanoid and both
 * frame components, then builds the curves. It returns false, building no curves, if any of them
 * is missing or the definition has no joints. OnRecordComponent keys all three groups,
 * OnRecordFrame keys only the dynamic curves and foot contacts, and OnRecordingFinished removes
 * duplicate foot-contact keys.
 */
using System.Collections.Generic;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Helper;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using FCU = Entities.Animation.AnimXCurves.FCurveUtils;
using HmnComponent = Entities.Components.HumanoidComponent;

namespace Entities.Animation.Actions.LiveFrameCache {
    public class SkeletalFrameCache : BaseLiveFrameCache {
        /// <summary>
        /// Holds one set per joint. Dynamic entries never get id or parentId curves, so those stay
        /// null and KeyFrameCurves skips them.
        /// </summary>
        private struct FrameCurves {
            public FloatCurve id;
            public FloatCurve parentId;
            public Vector3Curve position;
            public QuaternionCurve rotation;
        }

        /// <summary>
        /// Serves as both the preallocated key count and the resize alignment for the dynamic and
        /// foot-contact curves.
        /// </summary>
        private const int  NUMBER_OF_PREALLOC_KEYS = 6000;

        private FrameCurves[] _definitionCurves;
        private FrameCurves[] _dynamicCurves;

        private FloatCurve _leftFootContact;
        private FloatCurve _rightFootContact;
        private FloatCurve _frameNumberCurve;
        public  string     leftFootContactPath  { get; private set; }
        public  string     rightFootContactPath { get; private set; }

        protected override void OnFreeCache() {
            this._definitionCurves = null;
            this._dynamicCurves    = null;
            
            this._frameNumberCurve = null;
            this._leftFootContact  = null;
            this._rightFootContact = null;
        }
        
        protected override bool OnPrepareCache(AddCurveToActionOptions options) {
            var component = (SkeletalLiveInputComponent) options.component;
            var animatable = options.animatableComponent;

            // Missing references are looked up once and stored back on the component, so later
            // prepares reuse them. The frames are found as immediate children named
            // "definitionFrame" and "dynamicFrame".
            if (component.humanoid.component == null) {
                component.humanoid.component = animatable.entity.GetComponentInChildren<HmnComponent>();
            }

            if (component.definitionFrame.component == null) {
                component.definitionFrame.component = component.entity.FindImmediateChild("definitionFrame")?.GetComponent<SkeletalFrameComponent>();    
            }
            
            if (component.dynamicFrame.component == null) {
                component.dynamicFrame.component = component.entity.FindImmediateChild("dynamicFrame")?.GetComponent<SkeletalFrameComponent>();    
            }
            
            var defFrame = component.definitionFrame.component;
            var dyFrame = component.dynamicFrame.component;

            if (defFrame == null || dyFrame == null || component.humanoid.component == null) return false;
            if (defFrame.joints.Length == 0) return false;

            // The foot contact curves are created first, with 6000 preallocated keys, while
            // options.component is still the live input component.
            options.numberOfAllocKeys = NUMBER_OF_PREALLOC_KEYS;
            this.leftFootContactPath = AddBoolCurveToAction(out this._leftFootContact, "left_foot_contact", options);
            this.rightFootContactPath = AddBoolCurveToAction(out this._rightFootContact, "right_foot_contact", options);


            List<AnimatableAnimationTargetPath> animatableTargetPaths = animatable.GetPathsForAnimationTargets();

            // Definition curves preallocate one key with resize alignment 1, since they hold
            // constant data.
            options.component = defFrame;
            options.numberOfAllocKeys = 1;
            options.resizeAlignment = 1; //do not resize definition curves

            // The existing array is reused when the joint count is unchanged, and replaced
            // otherwise.
            if (this._definitionCurves == null || this._definitionCurves.Length != defFrame.joints.Length) {
                this._definitionCurves = new FrameCurves[defFrame.joints.Length];
            }
            
            //Create constant curves
            for (int index = 0, length = defFrame.joints.Length; index < length; index++) {
                ref var curve = ref this._definitionCurves[index];
                // Each joint's curves are named by its index as a string. For example, joint 3
                // uses "3".
                string curveIndex = index.ToString();

                this.CreateCurveDyn("id", curveIndex, ref curve.id, animatableTargetPaths, options);
                this.CreateCurveDyn("parentId", curveIndex, ref curve.parentId, animatableTargetPaths, options);

                this.CreateCurveDyn("position", curveIndex, ref curve.position, animatableTargetPaths, options);
                this.CreateCurveDyn("rotation", curveIndex, ref curve.rotation, animatableTargetPaths, options);
            }

            // From here on, curves are bound to the dynamic frame with the larger preallocation.
            options.component = dyFrame;
            options.numberOfAllocKeys = NUMBER_OF_PREALLOC_KEYS;
            options.resizeAlignment = NUMBER_OF_PREALLOC_KEYS;

            SampledFloatCurveToAction(out this._frameNumberCurve, "frameNumber", options);

            if (this._dynamicCurves == null || this._dynamicCurves.Length != dyFrame.joints.Length) {
                this._dynamicCurves = new FrameCurves[dyFrame.joints.Length];
            }
            
            //Create dynamic curves
            for (int index = 0, length = dyFrame.joints.Length; index < length; index++) {
                ref var curve = ref this._dynamicCurves[index];
                string curveIndex = index.ToString();

                // Only position and rotation are sampled per dynamic joint.
                this.SampledCurveDyn("position", curveIndex, ref curve.position, animatableTargetPaths, options);
                this.SampledCurveDyn("rotation", curveIndex, ref curve.rotation, animatableTargetPaths, options);
            }

            return true;
        }

        /// <summary>
        /// Does nothing if no SkeletalLiveInputComponent exists under the root. Definition keys use
        /// the reducer; the frame number and dynamic joints skip it so every sample is kept; the
        /// foot contacts use it again.
        /// </summary>
        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex) {
            var component = syncedRootEntity.GetComponentInChildren<SkeletalLiveInputComponent>();

            if (component != null) {
                var addKeyOptions = new Animation.AnimXCurves.FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false);

                var defFrame = component.definitionFrame.component;
                addKeyOptions.skipKeyReducer = false;
                this.KeyFrameCurves(addKeyOptions, defFrame, this._definitionCurves);

                var dyFrame = component.dynamicFrame.component;
                addKeyOptions.skipKeyReducer = true;
                this._frameNumberCurve.AddKeyEx((float) dyFrame.frameNumber, addKeyOptions);
                this.KeyFrameCurves(addKeyOptions, dyFrame, this._dynamicCurves);

                addKeyOptions.skipKeyReducer = false;
                this._leftFootContact.AddKeyEx(component.left_foot_contact, addKeyOptions);
                this._rightFootContact.AddKeyEx(component.right_foot_contact, addKeyOptions);
            }
        }

        /// <summary>
        /// The frame argument is not read. Values come from the component under the root, and the
        /// definition curves are not keyed here.
        /// </summary>
        protected override void OnRecordFrame(
            Entity syncedRootEntity,
            TimeLong timeStamp,
            int timeStampIndex,
            BaseLiveInputFrame frame,
            double fraction = 1
        ) {
            var component = syncedRootEntity.GetComponentInChildren<SkeletalLiveInputComponent>();

            if (component != null) {
                var addKeyOptions = new Animation.AnimXCurves.FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false, fraction);

                var dyFrame = component.dynamicFrame.component;
                addKeyOptions.skipKeyReducer = true;
                this._frameNumberCurve.AddKeyEx((float) dyFrame.frameNumber, addKeyOptions);
                this.KeyFrameCurves(addKeyOptions, dyFrame, this._dynamicCurves);

                addKeyOptions.skipKeyReducer = false;
                this._leftFootContact.AddKeyEx(component.left_foot_contact, addKeyOptions); 
                this._rightFootContact.AddKeyEx(component.right_foot_contact, addKeyOptions); 
            }
        }

        /// <summary>
        /// Removes duplicate keys from both foot contact curves once recording ends.
        /// </summary>
        protected override void OnRecordingFinished(TimeLong duration) {
            BooleanCurveSegmentManager.RemoveDublicateKeys(this._leftFootContact, null);
            BooleanCurveSegmentManager.RemoveDublicateKeys(this._rightFootContact, null);
        }

        /// <summary>
        /// Loops over the frame's joint count and indexes curves by the same index, so curves must
        /// be at least that long. The prepare step sizes each array from its own frame. A null
        /// curve is skipped, and ids are keyed as floats.
        /// </summary>
        private void KeyFrameCurves(
            Animation.AnimXCurves.FCurveUtils.AddKeyOptions options,
            SkeletalFrameComponent frameComponent, 
            FrameCurves[] curves
        ) {
            for (int curveCounter = frameComponent.joints.Length, index = 0; index < curveCounter; index++) {
                var joint = frameComponent.joints[index];
                ref var curve = ref curves[index];

                var idCurve = curve.id;
                if (idCurve != null) {
                    idCurve.AddKeyEx((float) joint.id, options);
                }
                
                var pidCurve = curve.parentId;
                if (pidCurve != null) {
                    pidCurve.AddKeyEx((float) joint.parentId, options);
                }
                
                var posCurve = curve.position;
                if (posCurve != null) {
                    posCurve.AddKeyEx(joint.position, options);
                }
                
                var rotCurve = curve.rotation;
                if (rotCurve != null) {
                    rotCurve.AddKeyEx(joint.rotation, options);
                }
            }
        }
    }
}
