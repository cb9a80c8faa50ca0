/*
 * Bakes a humanoid's foot and hip motion into constraint curves while a locomotion action is
 * post-processed frame by frame. OnStartPostProcess resolves the humanoid and builds one contact
 * record per foot, taking each foot's lock curve from the locomotion layer's shortcuts. It also
 * captures the root pose as single-key curves and prepares two MonkeyFoot solvers. Each
 * OnPostProcessFrame keys the hip position, refreshes every foot's lock state and runs
 * FootIKFilter, which keys the solved foot positions. On completed end, the foot curves are
 * finished, the five curves are installed in the constraint's container under their exposed
 * property names, the hip curve is smoothed and the layer drops its references.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Reflection;
using EntityMathematics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Locomotion;
using Entities.Physics;
using EntityTypes;
using Serilog;

namespace Entities.Animation.Layers
{
    public class FootKinematicPostProcessLayer : PostProcess.BasePostProcessLocomotionLayer<FootKinematicRuntimeData>
    {
        /// <summary>
        /// Per-foot state: the foot entity, the lock curve that says when the foot is planted, and
        /// the position curve that collects one key per processed frame.
        /// </summary>
        class ContactEntity
        {
            public string Label;
            public Entity entity;
            public Vector3 position;
            public FloatCurve lockCurve;
            public Vector3Curve positionCurve;
            public Vector3 hipTranslation;
            internal Vector3 _previousLocalContact;
            public bool Locked;
            public bool lockedStarted;
            public bool lockedFinished;
            public TimeLong lockstartTime;
            public Vector3 lockPositionStart;
            internal Vector3 _currentHip2Contact;

            private ICollider _collider;

            public Vector3 ModelPosition
            {
                get
                {
                    return entity.transform.position;
                }
            }
            
            /// <summary>
            /// Looks up the collider component on the first call and caches it, so later calls skip
            /// the component search.
            /// </summary>
            internal ICollider GetCollider()
            {
                if (_collider == null)
                {
                    _collider = entity.GetComponentWithInterface<ICollider>();
                }
                return _collider;
            }

            /// <summary>
            /// Appends the current position as a key at the given time; position must be updated
            /// first, as FootIKFilter does.
            /// </summary>
            public void SetKey(TimeLong time)
            {
                positionCurve.AddKey(time, position);
            }
        }

        protected FootKinematicConstraint FootKinematicConstraint;
        protected TimeConstraintContainer constraintContainer;

        const int LEAST_FRAMES_UNSNAP = 25;
        // ReSharper disable once InconsistentNaming
        const int LEFTFOOT = 0;
        // ReSharper disable once InconsistentNaming
        const int RIGHTFOOT = 1;
        enum LockState
        {
            // ReSharper disable once InconsistentNaming
            NONE = 0,
            // ReSharper disable once InconsistentNaming
            LEFTFOOT = 1,
            // ReSharper disable once InconsistentNaming
            RIGHTFOOT = 2,
            // ReSharper disable once InconsistentNaming
            LEFTANDRIGHTFOOT = 3
        }
        private Vector3Curve _hipCurve;
        private Vector3Curve _rootPositionCurve;
        private QuaternionCurve _rootRotationCurve;
        private HumanoidComponent _humanoid;
        private Entity _hip;
        private Vector3 _snapMove = Vector3.Zero;
        private Vector3 _hipPosition;
        private Vector3 _hipVelocity;
        private ContactEntity[] _contacts;
        private int _shortestfootindex;
        private readonly int _lastcontactindex;
        private Vector3 _hipModelPrevPosition;
        private MonkeyFoot[] _foot;
        private bool _initializationComplete;
        
        /// <summary>
        /// Small offset used when sampling lock curves, so a lock is never evaluated earlier than
        /// this time.
        /// </summary>
        private static TimeLong s_minimalTime
        {
            get { return new TimeLong(1, 100); }
        }
        protected override bool canStartPostProcessFromControlPoint
        {
            get { return false; }
        }

        public FootKinematicPostProcessLayer(ILogger logger, IPostProcessable constraint, AnimationClip parentClip, BaseLayer targetlayer, FootKinematicRuntimeData runtimeData)
            : base(logger, constraint, parentClip, targetlayer, runtimeData)
        {
            FootKinematicConstraint = constraint as FootKinematicConstraint;

            // The container found by the constraint's guid is where IsCurveEmpty reads and the
            // curve replacement methods write.
            constraintContainer = locomotionLayer.typedAction.GetConstraintContainerById(FootKinematicConstraint.guid) as TimeConstraintContainer;
        }

        protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, PostProcess.BaseRuntimeData runtimeData)
        {
            _initializationComplete = false;
            // Foot and hip entities come from the humanoid component referenced by the constraint
            // among this layer's animatables.
            _humanoid = FootKinematicConstraint.constrainedComponent.GetReferencedComponent(animatables.ToArray());
            _contacts = new ContactEntity[]
                {
                    new ContactEntity()
                    {
                        Label = "Left Foot",
                        entity = _humanoid.leftfoot.entity,
                    },
                    new ContactEntity()
                    {
                        Label = "Right Foot",
                        entity = _humanoid.rightfoot.entity,
                    },
                }
                ;
            _hip = _humanoid.hip.entity;

            _hipCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);

            // Root position and rotation are stored as one key at time zero, recording the root
            // pose at the start of processing.
            _rootPositionCurve = new Vector3Curve(1, CurveKeyType.SMALL, true);
            _rootPositionCurve.AddKey(TimeLong.zero, _hip.root.transform.position);

            _rootRotationCurve = new QuaternionCurve(1, CurveKeyType.SMALL, true);
            _rootRotationCurve.AddKey(TimeLong.zero, _hip.root.transform.rotation);

            for (var idx = 0; idx < _contacts.Length; idx++)
            {
                var contact = _contacts[idx];
                var propRef = locomotionLayer.curveShortcuts.FirstOrDefault(c => c.Label == contact.Label);
                if (propRef == null)
                {
                    logger.Warning("shortcut label not found: " + contact.Label);
                    // Leaving here keeps _initializationComplete false, so every later frame only
                    // sets Idling status and clears isPostProcessing.
                    return;
                }

                contact.lockCurve = locomotionLayer.typedAction.fCurves.GetCurve(propRef.FullPath) as FloatCurve;
                // With this pre-infinity setting, times before the first key evaluate to the
                // curve's default value.
                contact.lockCurve._preInfinityType = InfinityType.DefaultValueType;
                contact.position = _contacts[idx].ModelPosition;
                // A foot counts as locked when its lock curve is above zero just after the start
                // time.
                contact.Locked = _contacts[idx].lockCurve.Evaluate(time + s_minimalTime) > 0;
                contact.lockPositionStart = _contacts[idx].position;
                contact.lockedStarted = false;
                contact.lockedFinished = false;
                contact.lockstartTime = time;
                contact.positionCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
            }

            var snapSpacing = 100f;
            _foot =  new MonkeyFoot[2];
            _foot[LEFTFOOT].Init(_contacts[LEFTFOOT].entity.transform, totalFrames, snapSpacing);
            _foot[RIGHTFOOT].Init(_contacts[RIGHTFOOT].entity.transform, totalFrames, snapSpacing);
            _foot[LEFTFOOT].Update(true);
            _foot[RIGHTFOOT].Update(true);

            _hipPosition = _hip.transform.position;
            _hipVelocity = Vector3.Zero;
            _hipModelPrevPosition = _hip.transform.position;
            _snapMove = Vector3.Zero;
            _shortestfootindex = 0;
            _initializationComplete = true;
            // isPostProcessing is raised only when the container holds no keys under
            // "hipPosition"; it is lowered again on idle or on completed end.
            if (FootKinematicConstraint != null)
            {
                if (IsCurveEmpty("hipPosition"))
                {
                    FootKinematicConstraint.isPostProcessing = true;
                }
            }
        }

        protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
        {
            if (!_initializationComplete)
            {
                SetStatus(ProcessStatus.Idling);
                if (FootKinematicConstraint != null)
                {
                    FootKinematicConstraint.isPostProcessing = false;
                }

                return;
            }
            
            // One hip key per frame, at the hip's current position.
            _hipCurve.AddKey(time, _hip.transform.position);
            for (var idx = 0; idx < _contacts.Length; idx++)
            {
                // Lock state is re-read only once time reaches the first lock key; before that,
                // the value set at start is kept.
                if (_contacts[idx].lockCurve.keyCount > 0 &&
                    time >= _contacts[idx].lockCurve.GetKeyTime(0))
                {

                    _contacts[idx].Locked = _contacts[idx].lockCurve.Evaluate(TimeLong.Max(s_minimalTime, time)) > 0;
                }
            }
            
            // The code is applied for both legs (foot indexes left = 0, right =1) in the ff sub function
            FootIKFilter(currentFrame, time, 100, false, false /* NO SNAP */);
        }

        /// <summary>
        /// Leaves each foot's solved tip in its contact position and keys it at this time. With a
        /// positive spacing and a locked flag, the tip's Y is moved by the Y gap to the contact
        /// rounded to whole multiples of the spacing. Example: spacing 100, contact Y 230, tip Y
        /// 20: (230 - 20) / 100 = 2.1 rounds to 2, so the tip rises by 200 to 220. The frame loop
        /// passes false for both flags, so this snap step is skipped there.
        /// </summary>
        private void FootIKFilter(int currentFrame, TimeLong time, float SnapSpacingParamValue, bool leftlocked, bool rightlocked)
        {
            // Lock states are pushed into both solvers before PreUpdate and Update, so each solve
            // sees the current frame's locks.
            _foot[LEFTFOOT].LockUpdate(currentFrame, _contacts[LEFTFOOT].Locked);
            _foot[RIGHTFOOT].LockUpdate(currentFrame, _contacts[RIGHTFOOT].Locked);
            _foot[LEFTFOOT].PreUpdate(currentFrame);
            _foot[RIGHTFOOT].PreUpdate(currentFrame);

            Vector3 leftfoottip = _foot[LEFTFOOT].Update(false); //update the solve and tip
            Vector3 rightfoottip = _foot[RIGHTFOOT].Update(false); //update the solve and tip

            Vector3 contactleft = _contacts[LEFTFOOT].ModelPosition;
            Vector3 contactright = _contacts[RIGHTFOOT].ModelPosition;

            if (SnapSpacingParamValue > 0)
            {
                if (leftlocked == true)
                {
                    leftfoottip.Y += (Mathf.RoundToInt((contactleft.Y - leftfoottip.Y) / SnapSpacingParamValue) * SnapSpacingParamValue); ;
                }
                if (rightlocked == true)
                {
                    rightfoottip.Y += (Mathf.RoundToInt((contactright.Y - rightfoottip.Y) / SnapSpacingParamValue) * SnapSpacingParamValue); ;
                }
            }
            var newleftposition = new Vector3(leftfoottip.X, leftfoottip.Y, leftfoottip.Z);
            var newrightposition = new Vector3(rightfoottip.X, rightfoottip.Y, rightfoottip.Z);

            _contacts[LEFTFOOT].position = newleftposition;
            _contacts[RIGHTFOOT].position = newrightposition;

            _contacts[LEFTFOOT].SetKey(time);
            _contacts[RIGHTFOOT].SetKey(time);


            _foot[LEFTFOOT].UpdateFootDown_forVision(_contacts[LEFTFOOT].positionCurve, 250);
            _foot[RIGHTFOOT].UpdateFootDown_forVision(_contacts[RIGHTFOOT].positionCurve, 250);
        }

        protected override void OnEndPostProcess(bool isCompleted)
        {
            // An incomplete run installs nothing and leaves isPostProcessing unchanged.
            if (!isCompleted)
            {
                return;
            }


            _foot[LEFTFOOT].UpdateFootDown_forVision_Finish(_contacts[LEFTFOOT].positionCurve, 250);
            _foot[RIGHTFOOT].UpdateFootDown_forVision_Finish(_contacts[RIGHTFOOT].positionCurve, 250);

            // Each curve goes to the path named by the property's ExposedPropertyAttribute; a
            // property without one is skipped.
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RootPosition", _rootPositionCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RootRotation", _rootRotationCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "hipPosition", _hipCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "LeftFootPosition", _contacts[LEFTFOOT].positionCurve);
            ReplaceCurveForConstraintProperty(typeof(FootKinematicConstraint), "RightFootPosition", _contacts[RIGHTFOOT].positionCurve);

            if (isCompleted)
            {
                // Smoothing runs only on curves with more than 10 keys; the 5-sample window uses
                // two keys on each side.
                if (_hipCurve != null && _hipCurve.keyCount > 10)
                {
                    SmoothCurve(_hipCurve, 5);
                }
            }

            if (FootKinematicConstraint != null)
            {
                FootKinematicConstraint.isPostProcessing = false;
            }

            // The layer clears its own references; a new run rebuilds every curve in
            // OnStartPostProcess.
            _hipCurve = null;
            _rootPositionCurve = null;
            _rootRotationCurve = null;
            _contacts[LEFTFOOT].positionCurve = null;
            _contacts[RIGHTFOOT].positionCurve = null;

        }

        /// <summary>
        /// Arithmetic mean of the span; an empty span would divide by zero length.
        /// </summary>
        private Vector3 Avg(Span<Vector3> vectors)
        {
            Vector3 avg = Vector3.Zero;
            for (int i = 0; i < vectors.Length; ++i)
            {
                avg += vectors[i];
            }
            return avg / vectors.Length;
        }

        /// <summary>
        /// Centered moving average done in place over a circular buffer of the last samples reads.
        /// With samples 5, key m becomes the mean of keys m-2 to m+2, with indices clamped to the
        /// ends. At i = 3 the buffer holds k0, k0, k1, k2, k3, so key 1 becomes (2·k0 + k1 + k2 +
        /// k3) / 5. Reads run mid keys ahead of writes, so each mean uses values the loop has not
        /// yet overwritten. The first and last keys are never changed.
        /// </summary>
        private void SmoothCurve(Vector3Curve curve, int samples = 3)
        {
            //assume the points are uniformally spaced in time
            int that = 0;
            int mid = samples / 2;
            // Small windows go on the stack, and larger ones use a heap array.
            Span<Vector3> points = samples < 8 ? stackalloc Vector3[samples] : new Vector3[samples];

            // Prefilling with the first key makes reads before the start act as repeats of key 0.
            var firstValue = curve.GetKeyValue(0);
            for (int i = 0; i < points.Length; ++i)
            {
                points[i] = firstValue;
            }

            for (var i = -samples; i < curve.keyCount + samples; ++i)
            {
                int clamped = Mathf.Clamp(i, 0, curve.keyCount - 1);
                int midpoint = Mathf.Clamp(i - mid, 0, int.MaxValue);

                points[that] = curve.GetKeyValue(clamped);

                // Writes skip index 0 and the last key, keeping the curve's end values fixed.
                if (midpoint > 0 && midpoint < curve.keyCount - 1)
                {
                    curve.SetKeyValue(midpoint, Avg(points));
                }

                that++;
                if (that > samples - 1) { that = 0; }
            }

        }

        /// <summary>
        /// Swaps in the curve only when a different instance is stored at the path, removing the
        /// old one first so the path holds one curve.
        /// </summary>
        private void ReplaceCurve(string path, IAnimationCurve curve)
        {
            if (constraintContainer.xCurves.GetCurve(path) != curve)
            {
                constraintContainer.xCurves.RemoveCurveIfExists(path);
                constraintContainer.xCurves.AddCurve(path, curve);
            }
        }

        /// <summary>
        /// Gets the full path of a constraint's property
        /// </summary>
        /// <param name="constraint"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        private string GetConstraintPropertyPath(Type constraint, string propertyName)
        {
            BindingFlags fieldFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var property = constraint.GetProperty(propertyName, fieldFlags);
            if (property != null)
            {
                var exposedProperty = property.GetCustomAttribute<ExposedPropertyAttribute>(false);
                return exposedProperty?.name;
            }
            var field = constraint.GetField(propertyName, fieldFlags);
            if (field != null)
            {
                var exposedProperty = field.GetCustomAttribute<ExposedPropertyAttribute>(false);
                return exposedProperty?.name;
            }
            
            return string.Empty;
        }

        private void ReplaceCurveForConstraintProperty(Type constraint, string propertyName, IAnimationCurve curve)
        {
            var path = GetConstraintPropertyPath(constraint, propertyName);
            // Null or empty paths come from members without an exposed name and are ignored.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (constraintContainer.xCurves.GetCurve(path) != curve)
            {
                constraintContainer.xCurves.RemoveCurveIfExists(path);
                constraintContainer.xCurves.AddCurve(path, curve);
            }
        }

        private bool IsCurveEmpty(string path)
        {
            var curve = constraintContainer.xCurves.GetCurve(path);
            // A missing curve counts as empty, the same as a curve with no keys.
            return curve == null || curve.keyCount == 0;
        }

        #region PostProcessLayer overrides
        protected override FootKinematicRuntimeData StoreSimulationState(TimeLong actionTime)
        {
            // No simulation state is stored for this layer.
            return null;
        }

        protected override void OnPostProcessInterupt()
        {
        }
        #endregion
    }
}
