/*
 * Computes the body position and the left and right foot IK targets for a suit-driven character,
 * both as an offline post-process over a recorded action and as live playback. Offline,
 * OnStartPostProcess builds a pose solver resampled at SAMPLE_RATE, allocates the cache curves and
 * wires them into the post tracks as layers. OnFrame then fills those caches frame by frame, and
 * OnEndPostProcess bakes them. On a completed run it also corrects drift, lifts the body onto
 * snapped floor levels, blends out foot slide and derives knee angles. Live, PlaybackTimeless
 * drives a direct body model every tick alongside a second model that replays the same inputs 15
 * frames late, periodically re-syncing the direct model from the delayed one and smoothing the
 * jumps with slack offsets before writing _settings. OnFrame depends on _poseSolver, _bodyModel
 * and the caches, which OnStartPostProcess sets up, so it must be called first.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Animation.PropertyAnimatable;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using Serilog.Core;
using System;
using System.Linq;
using System.Numerics;

namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    public class LocomotionEngine2Five : BaseLocomotionEngine
    {
        /// <summary>
        /// Gates the MonkeyFoot25 caching in OnFrame and the knee-angle pass in
        /// PostSmoothKneePopFilterCaching.
        /// </summary>
        bool _foot_IK2_Filter = true;
        /// <summary>
        /// Gates hip-direction caching in OnFrame and the knee-angle pass; without the
        /// hip-direction keys the knee pass has nothing to measure from.
        /// </summary>
        bool _kneePop_Filter = true;
        bool _processMonkeyCache = true;
        /// <summary>
        /// Start frame of the current post-process; on a rerun with the same frame count it is
        /// passed to ResampleFromFCurve instead of 0.
        /// </summary>
        int _processingStartFrame;

        const int LEFT_FOOT_IK = 0;
        const int RIGHT_FOOT_IK = 1;

        /// <summary>
        /// Rate in Hz used to resample the pose solver, as the 1/SAMPLE_RATE step when resampling
        /// body position, and as the knee-angle curve rate.
        /// </summary>
        const int SAMPLE_RATE = 100;

        const float TRACKER_CONFIDENCE_FOR_GOOD_FRAME = 0.5f;

        /// <summary>
        /// Body position per processed frame, in the root's space.
        /// </summary>
        Vector3Curve _cacheBoneBody;
        /// <summary>
        /// Left foot position in root space minus the body position of the same frame, so the body
        /// must be added back to get an absolute foot position.
        /// </summary>
        Vector3Curve _cacheBoneLeftFoot;
        Vector3Curve _cacheBoneRightFoot;
        /// <summary>
        /// Per-frame output of the left MonkeyFoot25 filter, later blended against the body-derived
        /// foot track in FixFootSlide.
        /// </summary>
        Vector3Curve _cacheLeftFootMonkey;
        Vector3Curve _cacheRightFootMonkey;
        /// <summary>
        /// Vector from hips to left upper leg in root space; the knee pass negates it to stand in
        /// for the right hip.
        /// </summary>
        Vector3Curve _cacheHipBoneDirection;
        FloatCurve _cacheLeftKneeAngles;
        FloatCurve _cacheRightKneeAngles;
        Vector3Curve _trackerPositionCache;
        FloatCurve _trackerConfidenceCache;

        /// <summary>
        /// Two-element array indexed by LEFT_FOOT_IK and RIGHT_FOOT_IK; reallocated when its
        /// capacity no longer matches the frame count.
        /// </summary>
        MonkeyFoot25 [] _foot;
        SensorBodyModel25 _bodyModel;

        /// <summary>
        /// During post-processing this, _smartsuitProData and _lockProvider all point at
        /// _poseSolver; Reset falls back to the component's newtonComponent only while they are
        /// null.
        /// </summary>
        INewtonoid _newtonoid;
        ISmartsuitProData _smartsuitProData;
        ILockProvider _lockProvider;
        SmartsuitProFastSolver _poseSolver;
        int _lastGoodTrackerFrame;

        /// <summary>
        /// Buffered lock master; its per-foot result is what FootLocksTimeless returns and what
        /// LiveLeftFootLocked reports.
        /// </summary>
        BufferedBipedalLocomotionLockMaster _lockMaster; // For Realtime use
        /// <summary>
        /// Unbuffered lock master fed the same contacts; PlaybackTimeless ANDs its state with the
        /// buffered locks for the direct model.
        /// </summary>
        BipedalLocomotionLockMaster _lockMasterRt; 
        LockInputFrame _lockInputFrame;
        LockInputFrame _lockInputFrameRt;
        /// <summary>
        /// Last lock state seen by PlaybackTimeless, compared each tick to detect a lock change
        /// that forces a buffer resync.
        /// </summary>
        LockInputFrame _currentLockFrame;

        /// <summary>
        /// Model fed frames that are 15 ticks old; the direct model is periodically copied from it
        /// and fast-forwarded.
        /// </summary>
        SensorBodyModel25 _bodyModelBuffered;

        /// <summary>
        /// These buffers hold 20 entries each; frames and params are pushed in pairs so the same
        /// offset from the end addresses a matching frame and param.
        /// </summary>
        CircularBuffer<LocomotionInputFrame> _locomotionInputBuffer;
        CircularBuffer<LockInputFrame> _locksInputBuffer;
        CircularBuffer<BodyModelParam> _bodymodelparamBuffer;

        /// <summary>
        /// Position jump absorbed after a resync, added to the published body and IK targets and
        /// decayed by up to 0.001 per tick.
        /// </summary>
        Vector3 _bufferSlack = Vector3.Zero;
        /// <summary>
        /// Residual height of the locked feet from the nearest snap level, measured in the delayed
        /// frame.
        /// </summary>
        float _rtLevelTarget;
        /// <summary>
        /// Vertical offset eased toward -_rtLevelTarget and added to published positions.
        /// </summary>
        float _rtLevelSlack;
        /// <summary>
        /// Upward correction that stops the estimated feet or lowest body sensor from ending below
        /// zero height.
        /// </summary>
        float _rtFloorPenetrationError;
        /// <summary>
        /// Ticks since the last lock change; a resync happens when it is a multiple of 50.
        /// </summary>
        int _bufferClock;
        bool _noRealtimeLocks;
        bool _realtimebuffersInitialized;

        CircularBuffer<Vector3> _trackerBuffer;

        CircularBuffer<Vector2> _trackerConfidence;

        Vector3 _leftIkSlack = Vector3.Zero;
        Vector3 _rightIkSlack = Vector3.Zero;

        float _leftIKActuation;
        float _rightIKActuation;

        public LocomotionEngine2Five(LocomotionSettings syncronizedSettings) : base(syncronizedSettings)
        {
        }

        /// <summary>
        /// These transforms resolve through _newtonoid on every access, so they follow whichever
        /// source it currently points at.
        /// </summary>
        protected override ITransform hipsTransform => _newtonoid.GetHipsTransform();
        ITransform leftFootTransform => _newtonoid.GetTransform(HumanBodyBone.LeftFoot);
        ITransform rightFootTransform => _newtonoid.GetTransform(HumanBodyBone.RightFoot);
        ITransform rootTransform => _newtonoid.GetRootTransform();

        /// <summary>
        /// Bakes the three post tracks into the BAKED layer and names the curves, then, only for a
        /// completed run, replaces their results with FinalizeIK2's drift-fixed, floor-lifted and
        /// slide-corrected tracks and derives knee angles from the smoothed result.
        /// </summary>
        public override void OnEndPostProcess(bool isCompleted)
        {
            var bakeOptions = new BakeLayerOptions();
            
            _locomotionPost.bodyPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);
            _locomotionPost.leftFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);
            _locomotionPost.rightFootIKPositionPost.BakeLayersSpecial(AnimatableLayerID.BAKED, bakeOptions);

            // Set before the completion check, so even an interrupted run counts as having
            // finished its initial post-process.
            _locomotionPost.InitialPostProcessCompleted = true;

            var body = _locomotionPost.bodyPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            var leftPos = _locomotionPost.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);
            var rightPos = _locomotionPost.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.BAKED);

            body.SetPath("Body Position");
            leftPos.SetPath("Left Leg Position");
            rightPos.SetPath("Right Leg Position");

            // An interrupted run keeps the plain baked tracks; drift correction, body lift, slide
            // fixing and knee angles need the whole take.
            if (!isCompleted)
                return;

            // Both lock curves are null when _timeAction is null, and FinalizeIK2 then receives
            // nulls.
            GetFootLockTracks(out var leftFootLock, out var rightFootLock);

            FinalizeIK2(leftFootLock, rightFootLock, _locomotionPost, _timeAction);

            // Must run after FinalizeIK2 because it reads the SMOOTHBAKED layers that
            // finalization's smoothing produces.
            PostSmoothKneePopFilterCaching(_timeAction);
        }

        /// <summary>
        /// Looks up the per-foot lock curves recorded in the source action; both outputs are null
        /// when _timeAction is null.
        /// </summary>
        void GetFootLockTracks(out IAnimationCurve leftFootLock, out IAnimationCurve rightFootLock)
        {
            leftFootLock  = _timeAction?.GetFCurve("*MainTarget*", "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked");
            rightFootLock = _timeAction?.GetFCurve("*MainTarget*", "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked");
        }

        /// <summary>
        /// Tracker position, confidence and level-confidence curves from the source action, or null
        /// when _timeAction is null.
        /// </summary>
        void GetPositionTrackerTracks(out IAnimationCurve position, out IAnimationCurve confidence, out IAnimationCurve level)
        {
            position = _timeAction?.GetFCurve("*MainTarget*", "!.LocomotionComponent.&.trackerPosition");
            confidence = _timeAction?.GetFCurve("*MainTarget*", "!.LocomotionComponent.&.trackerConfidence");
            level = _timeAction?.GetFCurve("*MainTarget*", "!.LocomotionComponent.&.trackerLevelConfidence");
        }

        /// <summary>
        /// Called once per frame between OnStartPostProcess and OnEndPostProcess; advances the
        /// solver, steps the body model and writes one key per cache for currentFrame.
        /// </summary>
        public override void OnFrame(TimeLong time, int currentFrame)
        {
            _poseSolver.Update(currentFrame, true);
            // The solver's hip is pinned to the model's body position from the previous step
            // before the model reads the solver, so the pose follows the model's integrated
            // position rather than the recording's.
            _poseSolver.SetHipPosition(_bodyModel.bodyPosition);
            _bodyModel.Update(_poseSolver,
                GetPostProcessBodyModelParam());
            var bodyPos = _bodyModel.bodyPosition;
            _cacheBoneBody.SetKey(currentFrame, time, bodyPos);

            // World foot positions are brought into the root's space and stored relative to the
            // body; for example a left foot at (0.1, 0, 0.3) with body at (0, 0.9, 0.3) is keyed
            // as (0.1, -0.9, 0).
            var left = rootTransform.InverseTransformPoint(leftFootTransform.GetWorldPosition());
            var right = rootTransform.InverseTransformPoint(rightFootTransform.GetWorldPosition());
            _cacheBoneLeftFoot.SetKey(currentFrame, time, left - bodyPos);
            _cacheBoneRightFoot.SetKey(currentFrame, time, right - bodyPos);

            if(_kneePop_Filter){
                // Only the left side is measured; the knee pass mirrors this vector with a sign
                // flip for the right leg.
                var hipBoneDirection = rootTransform.InverseTransformVector(_newtonoid.GetTransform(HumanBodyBone.LeftUpperLeg).GetWorldPosition() - hipsTransform.GetWorldPosition());
                _cacheHipBoneDirection.SetKey(currentFrame, time, hipBoneDirection);
            }

            if (_foot_IK2_Filter && _processMonkeyCache)
            {
                // Each foot runs LockUpdate, then PreUpdate, then Update(false), and only the last
                // step's output is cached.
                _foot[LEFT_FOOT_IK].LockUpdate(currentFrame, true);
                _foot[RIGHT_FOOT_IK].LockUpdate(currentFrame, true);

                _foot[LEFT_FOOT_IK].PreUpdate(currentFrame);
                _foot[RIGHT_FOOT_IK].PreUpdate(currentFrame);

                var leftFootMonkey = _foot[LEFT_FOOT_IK].Update(false);
                var rightFootMonkey = _foot[RIGHT_FOOT_IK].Update(false);

                _cacheLeftFootMonkey.SetKey(currentFrame, time, leftFootMonkey);
                _cacheRightFootMonkey.SetKey(currentFrame, time, rightFootMonkey);
            }
        }

        /// <summary>
        /// Prepares a post-process run: binds the constraint, creates the 100 Hz solver once and
        /// reuses it across runs, points the engine's data sources at it, restores or resets the
        /// body model, and rebuilds caches only when the frame count changes.
        /// </summary>
        public override void OnStartPostProcess(int startFrame, int totalFrames, SensorBodyModelRuntimeData runtimeData, TimeAction srcAction, IPostProcessable postProcessable)
        {
                _timeAction = srcAction;
                
                SetLocomotionConstraint(postProcessable);

                // The solver is built once and kept, so later runs reuse it even if srcAction
                // differs.
                if (_poseSolver == null)
                {
                    _poseSolver = new SmartsuitProFastSolver(srcAction, _smartsuitProComponent,_locomotionComponent.newtonComponent);
                    _poseSolver.Resample(SAMPLE_RATE);
                }

                _lockProvider = _poseSolver;
                _newtonoid = _poseSolver;
                _smartsuitProData = _poseSolver;

                // Puts the solver on frame 0 before any validation or model setup reads from it.
                _poseSolver.Update(0, true);


                // Validation happens after the solver is bound, so a failing call still leaves
                // _timeAction and the solver references updated.
                if (_timeAction == null || totalFrames == 0)
                {
                    throw new ArgumentNullException("[LocomotionComponent] start post processing is triggered on empty action!");
                }
                if(_locomotionPost == null)
                {
                    throw new ArgumentNullException("[LocomotionComponent] locomotionPost storage is null!");
                }

                _processingStartFrame = startFrame;

                // With runtime data the model continues from a saved state; otherwise Reset builds
                // a fresh model at the origin, using the solver because _newtonoid was just set.
                if(runtimeData != null)
                {
                    RestoreSimulationState(runtimeData);
                }
                else
                {
                    Reset();
                }

                _poseSolver.SetHipPosition(_bodyModel.bodyPosition);
                _bodyModel.SetNewton(_poseSolver);

                // Layer evaluation is off while curves are replaced and wired, and switched back
                // on at the end of the method.
                _locomotionPost.bodyPositionPost.useLayers = false;
                _locomotionPost.leftFootIKPositionPost.useLayers = false;
                _locomotionPost.rightFootIKPositionPost.useLayers = false;

                // Caches are reallocated only when the frame count differs; otherwise the previous
                // curves and layer wiring are reused and refilled.
                if (_totalFrames != totalFrames)
                {
                    _totalFrames = totalFrames;
                    _cacheBoneBody = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
                    _cacheBoneLeftFoot = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
                    _cacheBoneRightFoot = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
                    _cacheLeftFootMonkey = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);
                    _cacheRightFootMonkey = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);

                    // Body track: MAIN is the body cache.
                    _locomotionPost.bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneBody);
                    _locomotionPost.leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneLeftFoot);
                    // Foot tracks: MAIN is the body-relative foot cache and ADDITIVE is the body
                    // cache, undoing the subtraction done in OnFrame.
                    _locomotionPost.leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneBody);
                    _locomotionPost.rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.MAIN, true, true, _cacheBoneRightFoot);
                    _locomotionPost.rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.ADDITIVE, true, false, _cacheBoneBody);

                    _cacheHipBoneDirection = new Vector3Curve(totalFrames, CurveKeyType.SAMPLED);

                    // Tracker caches start empty with SMALL keys instead of per-frame storage.
                    _trackerPositionCache = new Vector3Curve(0, CurveKeyType.SMALL);
                    _trackerConfidenceCache = new FloatCurve(0, CurveKeyType.SMALL);

                    TimeLong timeStep = new TimeLong(1, SAMPLE_RATE);
                    // Seeds the body cache from the component's recorded bodyPosition curve at a
                    // 1/100 s step, starting from 0 for fresh curves.
                    ResampleFromFCurve(_locomotionComponent, _timeAction, nameof(_locomotionComponent.bodyPosition), _cacheBoneBody, 0, timeStep);
                    InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);
                }
                else
                {
                    TimeLong timeStep = new TimeLong(1, SAMPLE_RATE);
                    // Reused curves are resampled with _processingStartFrame as the start argument
                    // instead of 0.
                    ResampleFromFCurve(_locomotionComponent, _timeAction, nameof(_locomotionComponent.bodyPosition), _cacheBoneBody, _processingStartFrame, timeStep);
                    InitializeFootIKFilterData(startFrame, totalFrames, runtimeData);
                }

                _locomotionPost.bodyPositionPost.useLayers = true;
                _locomotionPost.leftFootIKPositionPost.useLayers = true;
                _locomotionPost.rightFootIKPositionPost.useLayers = true;
            }

        /// <summary>
        /// Reads lock state from _lockProvider, which is the pose solver during post-processing.
        /// </summary>
        protected override bool LeftFootLocked()
        {
            return _lockProvider.GetLocked(HumanBodyBone.LeftFoot);
        }
        protected override bool RightFootLocked()
        {
            return _lockProvider.GetLocked(HumanBodyBone.RightFoot);
        }

        /// <summary>
        /// Keeps the suit data source in sync with the component passed to the base class.
        /// </summary>
        public override void SetSmartsuitProComponent(SmartsuitProComponent smartsuitProComponent)
        {
            _smartsuitProData = smartsuitProComponent;
            base.SetSmartsuitProComponent(smartsuitProComponent);
        }

        /// <summary>
        /// Creates a new body model at the origin and clears live-mode state; the data sources fall
        /// back to the component's newton only when not already set.
        /// </summary>
        public override void Reset()
        {
            if(_newtonoid == null)
            {
                _newtonoid = _locomotionComponent.newtonComponent;
            }
            if(_lockProvider == null)
            {
                _lockProvider = _locomotionComponent.newtonComponent;
            }
            // The new model is bound to whatever _newtonoid is at this point, so calling Reset
            // after OnStartPostProcess binds it to the pose solver.
            _bodyModel = new SensorBodyModel25(_newtonoid, Vector3.Zero);
            _realtimebuffersInitialized = false;
            TrackerOrientationCorrection = 0f;
            RealtTimeReset();
        }


        /// <summary>
        /// Moves both models to offset and clears the level and floor corrections; _bufferSlack is
        /// not touched.
        /// </summary>
        public override void SetPosition(Vector3 offset)
        {
            _bodyModel.Reset(offset);
            _bodyModelBuffered?.Reset(offset);
            _rtLevelSlack = 0f;
            _rtLevelTarget = 0f;
            _rtFloorPenetrationError = 0f;
        }

        protected override void RestoreSimulationState(SensorBodyModelRuntimeData data)
        {
            // Reset runs first so the restored state lands on a fresh model.
            Reset();
            _bodyModel.RestoreRuntimeState(data);
        }

        /// <summary>
        /// Sizes the two MonkeyFoot25 filters for totalFrames, or, when the existing ones already
        /// fit, rewinds them to startFrame from their stored runtime data.
        /// </summary>
        void InitializeFootIKFilterData(int startFrame, int totalFrames, SensorBodyModelRuntimeData runtimeData)
        {                              
            // Only the left foot's capacity is checked; the pair is always reallocated together.
            if (_foot == null || !_foot[LEFT_FOOT_IK].IsAllocatedForNumberOfFrames(totalFrames))
            {
                
                _foot = new MonkeyFoot25[2];

                var leftFootCollider = _newtonoid.GetCollider(HumanBodyBone.LeftFoot);
                var rightFootCollider = _newtonoid.GetCollider(HumanBodyBone.RightFoot);

                // Snap spacing comes from the runtime data's param, or 0 when no runtime data was
                // given.
                _foot[LEFT_FOOT_IK].Init(leftFootTransform, totalFrames, leftFootCollider, runtimeData?.param.snapSpacing ?? 0);
                _foot[RIGHT_FOOT_IK].Init(rightFootTransform, totalFrames, rightFootCollider, runtimeData?.param.snapSpacing ?? 0);
                _foot[LEFT_FOOT_IK].Update(true);
                _foot[RIGHT_FOOT_IK].Update(true);
            }
            else
            {
                // Reused filters resume from their data at startFrame, so frames before it keep
                // their earlier results.
                _foot[0].RetrieveRuntimeData(startFrame);
                _foot[1].RetrieveRuntimeData(startFrame);
            }
        }
        
        [Obsolete("Replaced with trackerdrift")]
        void HandleAbsolutePosition(TimeLong time, int currentFrame)
        {
        }
        /// <summary>
        /// Removes closed-loop drift by moving each key by a share of (first - last), the share
        /// being the fraction of total path length travelled so far, so the last key lands on the
        /// first key's value and the first key is unchanged.
        /// </summary>
        void AutoDriftFix(Vector3Curve translation) 
        {
            var start = translation.GetKeyValue(0);
            var end = translation.GetKeyValue(translation.keyCount -1);
            var delta = (start - end);
            var distances = new double[translation.keyCount];


            double distance = 0;
            // Cumulative path length; for keys (0,0,0), (2,0,0), (1,0,0) this gives 0, 2, 3, and
            // with delta (-1,0,0) the x values become 0, 1.333, 0.
            for (int i = 1; i < distances.Length; i++)
            {
                distance += Vector3.Distance(translation.GetKeyValue(i), translation.GetKeyValue(i - 1));
                distances[i] = distance;
            }

            for (int i = 1; i < distances.Length; i++)
            {
                var normDistance = distances[i] / distance;
                var authoredDistance = delta * (float)normDistance;
                translation.AddKeyValue(i, authoredDistance);
            }
        }
        
        /// <summary>
        /// Builds an additive curve that pulls the body translation toward the tracked position: it
        /// samples the difference at 8 Hz where confidence exceeds 0.25, drops outlier keys,
        /// resamples and smooths the result.
        /// </summary>
        void TrackerDriftFix(out Vector3Curve additiveAllignmentCurve,Vector3Curve translation, Vector3Curve trackerPosition, FloatCurve confidence, FloatCurve levelConfidence = null) 
        {
            // Sampling at 8 Hz keeps the drift curve small; a 2.3 s translation rounds up to 3 s,
            // giving 24 samples from 0 to 2.875 s.
            int cachedFrameRate = 8;
            int totalFrameCount = Mathf.CeilToInt(translation.endTime.GetSeconds()) * cachedFrameRate;
            var driftCurve = new Vector3Curve(1, CurveKeyType.SMALL);

            // Without tracker data the freshly created drift curve is returned as the additive
            // curve without any keys being added.
            if (trackerPosition == null)
            {
                additiveAllignmentCurve = driftCurve;
                return;
            }
                

            for (int i = 0; i < totalFrameCount; i++)
            {
                // Frame Steps for Smaller Key Count Without Information Loss and no need for resampling.                    
                var time = new TimeLong(i, cachedFrameRate);                
                var cached = trackerPosition.Evaluate(time);
                var drift = translation.Evaluate(time);

                // Low-confidence samples are skipped entirely and leave a gap the later resample
                // spans.
                if(confidence.Evaluate(time) > 0.25f)
                    driftCurve.AddKey(time, cached - drift);
            }

            // The threshold is a speed: drift changing faster than 0.25 units per second versus
            // the last kept key is dropped.
            OutlierReduction(driftCurve, 0.25f);

            additiveAllignmentCurve = FCurveUtils.ResampleCurve(driftCurve);
            // One smoothing pass with feather 2 over the resampled drift.
            new SmoothFCurveFilter()
            {
                feather = 2
            }.Filter(additiveAllignmentCurve);

        }

        /// <summary>
        /// Removes keys whose rate of change from the last kept key exceeds deltaThresold per
        /// second; the first and last keys are never removed.
        /// </summary>
        void OutlierReduction(Vector3Curve curve, float deltaThresold)
        {
            var index = 1;
            var lastTruePoint = curve.GetKeyValue(0);
            var lastTime = curve.GetKeyTime(0);
            // The threshold is squared so it can be compared against LengthSquared without a
            // square root; 0.25 becomes 0.0625.
            var thresold = deltaThresold * deltaThresold;

            while (index < curve.keyCount - 1)
            {
                var value = curve.GetKeyValue(index);
                var time = curve.GetKeyTime(index);
                var delta = time - lastTime;

                // Example: last kept value 0 at 0 s and value 0.1 at 0.125 s gives a speed of 0.8,
                // squared 0.64 > 0.0625, so the key is removed.
                if (((value - lastTruePoint) / delta.GetSeconds()).LengthSquared() > thresold)
                {
                    // The index is not advanced because removal shifts the next key into this
                    // slot, and that key is again compared with the same last kept key.
                    curve.RemoveKeyAt(index);
                    continue;
                }
                else
                {
                    lastTruePoint = value;
                    lastTime = time;
                }

                index++;
            }
        }

        /// <summary>
        /// Builds the final BAKED tracks: corrects body drift horizontally, lifts the body
        /// vertically onto snapped floor levels at foot-lock changes, rebuilds absolute foot
        /// positions, blends them with the MonkeyFoot25 output by lock state, and smooths the baked
        /// layers.
        /// </summary>
        void FinalizeIK2(IAnimationCurve leftFootLock, IAnimationCurve rightFootLock,LocomotionPost locomotionPost, TimeAction action)
        {
            //Body Position Post
            var locomotionConstraint = _constraint as LocomotionConstraint;
            // Automatic drift correction needs a LocomotionConstraint with AutoDriftFix enabled.
            var applyAutoDriftFix = locomotionConstraint != null && locomotionConstraint.AutoDriftFix;

            // Works on a copy so _cacheBoneBody stays as recorded for later runs.
            var bodyTranslation = _cacheBoneBody.Copy() as Vector3Curve;
            GetPositionTrackerTracks(out var curvePosition, out var curveConfidence, out var curveLevelConfidence);
            if (applyAutoDriftFix)
            {
            // The loop-closing fix is used only when there is no usable tracker curve with at
            // least two keys; otherwise tracker drift correction handles it.
            if (curvePosition == null || curvePosition.keyCount <= 1)
                AutoDriftFix(bodyTranslation); 
            }

            // Tracker drift is measured against the possibly auto-fixed copy, so both corrections
            // describe the same translation.
            TrackerDriftFix(out var TrackerBodyTranslation, bodyTranslation, curvePosition as Vector3Curve, curveConfidence as FloatCurve, curveLevelConfidence as FloatCurve);

            //Lift Foor Slide
            BodyLift(bodyTranslation.y, (_cacheBoneLeftFoot.y, _cacheLeftFootMonkey.y, leftFootLock as FloatCurve),
                                        (_cacheBoneRightFoot.y, _cacheRightFootMonkey.y, rightFootLock as FloatCurve), out var liftCurve, out var leftFloor, out var rightFloor, SnapSpacingParamValue);
            // Smooth the lift curve
            var floorCurve = FCurveUtils.ResampleCurve(liftCurve, 10);
            // The lift curve is resampled and smoothed twice so the floor changes at lock times
            // become gradual ramps.
            var filter = new SmoothFCurveFilter() { feather = 2 };
            filter.Filter(floorCurve);
            filter.Filter(floorCurve);

            //Merge Additive into main 
            bodyTranslation.x.CopyFrom(FCurveUtils.MergeCurves(bodyTranslation.x, TrackerBodyTranslation.x));
            // Only the horizontal axes take tracker correction; height comes solely from the floor
            // lift on the next line.
            bodyTranslation.z.CopyFrom(FCurveUtils.MergeCurves(bodyTranslation.z, TrackerBodyTranslation.z));
            bodyTranslation.y.CopyFrom(FCurveUtils.MergeCurves(bodyTranslation.y, floorCurve));

            //Merge main data of body and foot track.
            var lBodyTranslation = FCurveUtils.MergeCurves(bodyTranslation, _cacheBoneLeftFoot);
            // Adding the corrected body back onto the body-relative foot caches gives absolute
            // foot positions that carry the same drift and lift corrections as the body.
            var rBodyTranslation = FCurveUtils.MergeCurves(bodyTranslation, _cacheBoneRightFoot);
            
            // The filter outputs are copied so the caches survive; their heights then receive the
            // per-foot snapped floor levels from BodyLift.
            var lMTranslation = _cacheLeftFootMonkey.Copy() as Vector3Curve;
            var rMTranslation = _cacheRightFootMonkey.Copy() as Vector3Curve;
            
            lMTranslation.y.CopyFrom(FCurveUtils.MergeCurves(leftFloor, lMTranslation.y));
            rMTranslation.y.CopyFrom(FCurveUtils.MergeCurves(rightFloor, rMTranslation.y));

            //Smooth Legs
            var lFinal = FixFootSlide(lBodyTranslation, lMTranslation, leftFootLock, out var lPositionSlide, out var lMonkeySlide, out var lBlend);
            // Each foot's final track blends its body-derived position with its filter output
            // using that foot's lock curve.
            var rFinal = FixFootSlide(rBodyTranslation, rMTranslation, rightFootLock, out var rPositionSlide, out var rMonkeySlide, out var rBlend);

            //Apply
            locomotionPost.bodyPositionPost.AddLayerIfNotExist(AnimatableLayerID.BAKED, true, true, bodyTranslation);
            locomotionPost.leftFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.BAKED, true, true, lFinal);
            locomotionPost.rightFootIKPositionPost.AddLayerIfNotExist(AnimatableLayerID.BAKED, true, true, rFinal);

            //SMOOTH LAYERS
            locomotionPost.SmoothBakedCurves(2);

        }

        static bool TryDoHorizontalDriftCancellation(Vector3Curve translation, FloatCurve absoluteTracked ,out Vector3Curve AdditiveCurve)
        {
            AdditiveCurve = new Vector3Curve(0, CurveKeyType.SMALL);
            bool changed = false;
            for (var i = 1; i < absoluteTracked.keyCount; i++)
            {
                var absoluteState = absoluteTracked.GetKeyValue(i);
                if (absoluteState == 1)
                {
                    var endTime = absoluteTracked.GetKeyTime(i - 1);
                    var startTime = absoluteTracked.GetKeyTime(i);
                    
                    var endIndex = translation.GetNearestIndex(startTime);
                    var startIndex = translation.GetNearestIndex(endTime);

                    var speedSampleLenght = endIndex - startIndex;
                    var endSpeed = translation.keyCount > endIndex + 1 ? translation.GetKeyTime(endIndex + 1) : translation.endTime;

                    var lastValue = translation.GetKeyValue(startIndex);
                    var endValue = translation.GetKeyValue(endIndex);

                    var normalizedDistance = new double[speedSampleLenght];
                    double distance = 0;

                    var lastDistribValue = lastValue;

                    for (int j = 0; j < speedSampleLenght; j++)
                    {
                        var cachedvalue = translation.GetKeyValue(startIndex + j);
                        var dir = cachedvalue - lastDistribValue;
                        var magnitude = Math.Sqrt(dir.X * dir.X + dir.Z * dir.Z);
                        normalizedDistance[j] = distance;
                        distance += magnitude;
                        lastDistribValue = cachedvalue;
                    }

                    changed = true;

                    AdditiveCurve.AddKey(endTime, Vector3.Zero);
                    TimeLong frameStep = TimeLong.Seconds(.1);                   

                    var time = endTime + frameStep;
                    var deltaToAbsDirection = translation.keyCount > endIndex + 1 ? translation.GetKeyValue(endIndex + 1) - endValue : Vector3.Zero;

                    while (time < startTime)
                    {
                        var index = translation.GetNearestIndex(time) - startIndex;
                        if (index >= normalizedDistance.Length)
                            break;

                        var normal = 1 / distance * normalizedDistance[index];
                        AdditiveCurve.AddKey(time, deltaToAbsDirection * (float)normal);

                        time += frameStep;
                    }

                    AdditiveCurve.AddKey(startTime, deltaToAbsDirection);
                    AdditiveCurve.AddKey(endSpeed, Vector3.Zero);
                }
            }

            return changed;
        }
         
        /// <summary>
        /// Rounds value to the nearest multiple of snapSpacing; Snap(0.23, 0.1) is 0.2.
        /// </summary>
        static float Snap(float value, float snapSpacing)
        {
            return Mathf.RoundToInt(value / snapSpacing) * snapSpacing;
        }

        // This Lifts the hips up to the point of the lowest foot contact.
        static void BodyLift(FloatCurve hip, (FloatCurve trackerMinusMP, FloatCurve monkey, FloatCurve isLocked) Left, (FloatCurve trackerMinusMP, FloatCurve monkey, FloatCurve isLocked) Right, out FloatCurve liftCurve,out FloatCurve leftFloor,out FloatCurve rightFloor,  float snapSpacing = 100f)
        {
            // Initialize indices for both sets of data
            int leftIndex = 0;
            int rightIndex = 0;
            int hipIndex = 0;

            // A foot's floor estimate is hip height plus its body-relative foot height minus its
            // filter height, plus the lift accumulated so far; the same hip index is used for the
            // foot curves, so all three are expected to share sampling.
            float lastLeftY = hip.GetKeyValue(hipIndex) + Left.trackerMinusMP.GetKeyValue(hipIndex) - Left.monkey.GetKeyValue(hipIndex);
            float lastRightY = hip.GetKeyValue(hipIndex) + Right.trackerMinusMP.GetKeyValue(hipIndex) - Right.monkey.GetKeyValue(hipIndex);

            float lastLeftYSnapped = Snap(lastLeftY, snapSpacing);
            float lastRightYSnapped = Snap(lastRightY, snapSpacing);
            float expectedLeftOffset = 0;
            float expectedRightOffset = 0;

            var leftLock = Left.isLocked.EvaluateBool(TimeLong.zero);
            var rightlock = Right.isLocked.EvaluateBool(TimeLong.zero);

            var leftTimeCal = TimeLong.zero;
            var rightTimeCal = TimeLong.zero;

            var leftThreshold = TimeLong.Seconds(1);
            float currentHipAddition = 0;

            TimeLong time = TimeLong.zero;
            liftCurve = new FloatCurve(0, CurveKeyType.SMALL);
            liftCurve.AddKey(time, currentHipAddition);

            leftFloor = new FloatCurve(0, CurveKeyType.SMALL);
            rightFloor = new FloatCurve(0, CurveKeyType.SMALL);

            // Walks the two lock curves' keys in time order like a merge: the earlier key wins and
            // an exhausted curve reports maxTime; on equal times both feet are handled and their
            // snap offsets averaged.
            while (leftIndex < Left.isLocked.keyCount || rightIndex < Right.isLocked.keyCount)
            {

                var gLeftTime = leftIndex > Left.isLocked.keyCount -1 ? TimeLong.maxTime : Left.isLocked.GetKeyTime(leftIndex);
                var gRightTime = rightIndex > Right.isLocked.keyCount - 1 ? TimeLong.maxTime : Right.isLocked.GetKeyTime(rightIndex);

                time = gLeftTime < gRightTime ? gLeftTime : gRightTime;

                // A nearest index at or past the hip's key count ends the walk, leaving later lock
                // keys unprocessed.
                hipIndex = hip.GetNearestIndex(time);
                if (hipIndex >= hip.keyCount)
                    break;                

                var currentY = currentHipAddition + hip.GetKeyValue(hipIndex) + Left.trackerMinusMP.GetKeyValue(hipIndex) - Left.monkey.GetKeyValue(hipIndex);
                lastLeftY = currentY;
                lastRightY = currentHipAddition + hip.GetKeyValue(hipIndex) + Right.trackerMinusMP.GetKeyValue(hipIndex) - Right.monkey.GetKeyValue(hipIndex);

                // Apply snapping
                lastLeftYSnapped = Snap(lastLeftY, snapSpacing);
                lastRightYSnapped = Snap(lastRightY, snapSpacing);

                // Snap error per foot; example with snapSpacing 0.1, hip 0.9, foot offset -0.85
                // and filter 0.02: estimate 0.03 snaps to 0, offset -0.03, so the lift drops by
                // 0.03 and the floor key is 0.
                expectedLeftOffset = lastLeftYSnapped - lastLeftY;
                expectedRightOffset = lastRightYSnapped - lastRightY;

                if (gLeftTime < gRightTime)
                {
                    // Lift accumulates, so every later estimate already includes all earlier snap
                    // corrections.
                    currentHipAddition += expectedLeftOffset;
                    leftFloor.AddKey(time,lastLeftYSnapped);

                    leftIndex++;
                    
                }
                else if (gLeftTime > gRightTime)
                {
                    currentHipAddition += expectedRightOffset;
                    rightFloor.AddKey(time,lastRightYSnapped);

                    rightIndex++;
                }
                else
                {
                    currentHipAddition += expectedLeftOffset * 0.5f + expectedRightOffset * 0.5f;                    
                    leftFloor.AddKey(time, lastLeftYSnapped);
                    rightFloor.AddKey(time, lastRightYSnapped);

                    leftIndex++;
                    rightIndex++;
                }

                // One lift key per processed lock time, including keys where the foot unlocks.
                liftCurve.AddKey(time, currentHipAddition);
            }
        }

        /// <summary>
        /// For each lock-curve segment it computes offsets so that, at the segment's start and end,
        /// the corrected position track and the corrected filter track meet at the same point, then
        /// blends the two corrected tracks using a copy of the lock curve.
        /// </summary>
        static Vector3Curve FixFootSlide(Vector3Curve positionCurve, Vector3Curve monkeyCurve, IAnimationCurve lockCurve,out Vector3Curve positionSlide, out Vector3Curve monkeySlide, out FloatCurve blendCurve)
        {
            positionSlide = new Vector3Curve(0, CurveKeyType.FULL);
            monkeySlide = new Vector3Curve(0, CurveKeyType.FULL);

            TimeLong prevTime = TimeLong.zero;

            // Iterate through the lock curve
            for (int i = 0; i < lockCurve.keyCount; i++)
            {

                // Stops once a segment reached past the end of the position curve.
                if (prevTime >= positionCurve.endTime)                
                    break;
              

                float lockState = (float)lockCurve.GetKeyValue(i);
                var currentTime = lockCurve.GetKeyTime(i);

                // The last lock key's segment runs to the end of the position curve.
                TimeLong nextTimeInLock = i + 1 < lockCurve.keyCount ? lockCurve.GetKeyTime(i + 1) : positionCurve.endTime;
                prevTime = nextTimeInLock;

                // Start and end sample indices based on time
                int sampleIndexStart = positionCurve.GetNearestIndex(currentTime);
                // The end index is clamped to the last key so a segment ending at endTime can be
                // read.
                int sampleIndexEnd = Math.Min(positionCurve.GetNearestIndex(nextTimeInLock),positionCurve.keyCount - 1);

                // Calculate average position and rotation over the range
                Vector3 avgPosition = AvgValueForIndexRange(positionCurve, sampleIndexStart, sampleIndexEnd);
                Vector3 avgMonkey = AvgValueForIndexRange(monkeyCurve, sampleIndexStart, sampleIndexEnd);


                // Hold the position and rotation if lockState is true
                Vector3 heldPosition = positionCurve.GetKeyValue(sampleIndexStart);
                Vector3 heldPositionP2P = positionCurve.GetKeyValue(sampleIndexEnd);

                // hold monkey
                Vector3 heldMonkey = monkeyCurve.GetKeyValue(sampleIndexStart);
                Vector3 heldMonkeyP2P = monkeyCurve.GetKeyValue(sampleIndexEnd);

                Vector3 monkeyAvgToBodyAvgDelta = avgPosition - avgMonkey;
                // The vertical difference between the averages is split out so only horizontal
                // offset moves the filter track.
                var delta = new Vector3(0,monkeyAvgToBodyAvgDelta.Y,0);
                monkeyAvgToBodyAvgDelta.Y = 0;

                var baseMonkeyP1Delta = heldMonkey - avgMonkey - delta;
                var baseMonkeyP2Delta = heldMonkeyP2P - avgMonkey - delta;

                // Position plus diff equals avgPosition plus the filter's horizontal deviation
                // from its own average, at the filter's own height; the filter plus monkeySlide
                // reaches the same point, which makes the blend seamless at segment ends.
                var diff = avgPosition + baseMonkeyP1Delta - heldPosition;
                var diff2 = avgPosition + baseMonkeyP2Delta - heldPositionP2P;

                if (lockState > 0)
                {
                    // The filter track is shifted horizontally onto the position track's average
                    // for the whole locked segment.
                    monkeySlide.AddKey(currentTime, monkeyAvgToBodyAvgDelta);
                    monkeySlide.AddKey(nextTimeInLock, monkeyAvgToBodyAvgDelta);

                    // add frame before we apply the correction curve
                    if (i > 0)
                    {
                        var prevLockTime = lockCurve.GetKeyTime(i - 1);

                        // A zero key midway between the previous lock key and this one makes the
                        // position correction ramp in rather than jump.
                        var deltaTime = TimeLong.Seconds((currentTime.GetSeconds() + prevLockTime.GetSeconds()) * 0.5d);

                        positionSlide.AddKey(deltaTime, Vector3.Zero);
                    }

                    positionSlide.AddKey(currentTime, diff);
                    positionSlide.AddKey(nextTimeInLock, diff2);

                }
                else if (i == 0 && lockState == 0)
                {
                    // An unlocked first segment anchors both slide curves at time zero so
                    // evaluation before the first lock is defined.
                    monkeySlide.AddKey(TimeLong.zero, monkeyAvgToBodyAvgDelta );

                    positionSlide.AddKey(TimeLong.zero, Vector3.Zero);
                }
            }


            // The lock curve is passed as the third argument to MergeCurves, which combines the
            // two corrected tracks according to it.
            blendCurve = (FloatCurve)lockCurve.Copy();

            return FCurveUtils.MergeCurves(
                FCurveUtils.MergeCurves(positionCurve, positionSlide),
                FCurveUtils.MergeCurves(monkeyCurve, monkeySlide),
                blendCurve);
        }

        /// <summary>
        /// Averages keys from indexStart up to but excluding indexEnd; indices 2 to 5 average keys
        /// 2, 3 and 4.
        /// </summary>
        static Vector3 AvgValueForIndexRange(Vector3Curve curve, int indexStart, int indexEnd)
        {
            Vector3 accumulate = Vector3.Zero;

            for (int i = indexStart; i < indexEnd; i++)
            {
                accumulate += curve.GetKeyValue(i);
            }

            return accumulate / (indexEnd - indexStart);
        }

        /// <summary>
        /// Measured on the left leg only; the knee pass uses these lengths for both legs.
        /// </summary>
        void LegSegmentLengths(out float upperLegLength,out float lowerLegLength)
        {
            var hip = _newtonoid.GetTransform(HumanBodyBone.LeftUpperLeg).GetWorldPosition();
            var knee = _newtonoid.GetTransform(HumanBodyBone.LeftLowerLeg).GetWorldPosition();
            var foot = _newtonoid.GetTransform(HumanBodyBone.LeftFoot).GetWorldPosition();

            upperLegLength = (knee - hip).Length();
            lowerLegLength = (foot - knee).Length();
        }

        /// <summary>
        /// Derives a knee angle for each leg from the smoothed body and foot tracks, by solving the
        /// thigh–shin–hip-to-foot triangle frame by frame, then smooths the angles and stores them
        /// on the post tracks and, if given, on the action.
        /// </summary>
        void PostSmoothKneePopFilterCaching(TimeAction action = null){
            if (!_foot_IK2_Filter)
                return;

            if(!_kneePop_Filter)
                return;

            // These are the layers produced by the baked-curve smoothing in FinalizeIK2; any
            // missing one ends the pass without output.
            var bodyTranslation = _locomotionPost.bodyPositionPost.GetLayerCurves(AnimatableLayerID.SMOOTHBAKED);
            var leftTranslation = _locomotionPost.leftFootIKPositionPost.GetLayerCurves(AnimatableLayerID.SMOOTHBAKED);
            var rightTranslation = _locomotionPost.rightFootIKPositionPost.GetLayerCurves(AnimatableLayerID.SMOOTHBAKED);

            if(_cacheHipBoneDirection == null){
                return;
            }
            if(bodyTranslation == null || leftTranslation == null || rightTranslation == null)
                return;   

            LegSegmentLengths(out float upperLegLength, out float lowerLegLength);

            
            // New curves are created on every run with _totalFrames keys at SAMPLE_RATE.
            _cacheLeftKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE);
            _cacheRightKneeAngles = FloatCurve.Sampled(_totalFrames, TimeLong.zero, SAMPLE_RATE);

            for(int i = 0; i < 2; i++){
                var kneeAngleCurve = i == 0 ? _cacheLeftKneeAngles : _cacheRightKneeAngles;
                var footTranslation = i == 0 ? leftTranslation : rightTranslation;
                // The right leg reuses the left hip direction negated, mirroring the left hip
                // across the body position.
                var isLeft = i == 0 ? 1 : -1;

                // Key index frame reads the hip-direction cache by index, so the smoothed body
                // track and the cache are expected to hold the same number of frames.
                for(int frame = 0; frame < bodyTranslation.keyCount; frame++){
                    var frameTime = bodyTranslation.GetKeyTime(frame);

                    var filteredBodyPosition = bodyTranslation.GetKeyValue(frame);
                    var hipBoneDirection = _cacheHipBoneDirection.GetKeyValue(frame);

                    var hipPosition = filteredBodyPosition + hipBoneDirection * isLeft;

                    var footPosition = footTranslation.GetKeyValue(frame);
                    var footDistance = (footPosition - hipPosition).Length();

                    // Only the X component of the triangle solution is kept as the knee angle.
                    var angles = KinematicStatic.TrianglesFromLengths(footDistance, upperLegLength, lowerLegLength);

                    
                    kneeAngleCurve.SetKey(frame, frameTime, angles.X);                    
                }
            }

            var filter = new SmoothFCurveFilter() { feather = 2 };
            filter.Filter(_cacheLeftKneeAngles);
            filter.Filter(_cacheRightKneeAngles);

            // Knee angles become the MAIN layer of the leg-angle post tracks.
            _locomotionPost.leftLegAnglePost.AddLayerIfNotExist(AnimatableLayerID.MAIN,true,true,_cacheLeftKneeAngles);
            _locomotionPost.rightLegAnglePost.AddLayerIfNotExist(AnimatableLayerID.MAIN,true,true,_cacheRightKneeAngles);

            if(action != null){
                // Also stored on the action under names built with StringUtils.Combine, but only
                // when an action is passed.
                action.AddFCurveIfNotExist(StringUtils.Combine("SmartSuitPro", "?.LeftKneeAngles"),_cacheLeftKneeAngles);
                action.AddFCurveIfNotExist(StringUtils.Combine("SmartSuitPro", "?.RightKneeAngles"),_cacheRightKneeAngles);
            }
        }

        public override void OnPostProcessInterrupted()
        {
            
        }

        /// <summary>
        /// Snapshots the body model and shifts it by the difference between the published body
        /// position and the model's own, which in live mode is the last slack offset applied.
        /// </summary>
        public override SensorBodyModelRuntimeData StoreSimulationState(TimeLong actionTime)
        {
            SensorBodyModelRuntimeData runtimeData = _bodyModel.StoreRuntimeState(actionTime);
            runtimeData.MoveFrame(_settings.bodyPosition - _bodyModel.bodyPosition);
            return runtimeData;

        }

        protected override Vector3 GetCenterOfMass()
        {            
            return _newtonoid.GetCenterOfMass();
        }

        /// <summary>
        /// Reports no lock while _noRealtimeLocks is set, otherwise the buffered lock master's
        /// state, falling back to the base class before the masters exist.
        /// </summary>
        protected override bool LiveLeftFootLocked()
        {
            if (_noRealtimeLocks)
                return false;

            return _lockMaster?.LeftLocked() ?? base.LiveLeftFootLocked();
        }

        protected override bool LiveRightFootLocked()
        {
            if (_noRealtimeLocks)
                return false;

            return _lockMaster?.RightLocked() ?? base.LiveRightFootLocked();
        }


        /// <summary>
        /// Allocates the live buffers and the delayed model once per reset; the tracker buffers
        /// survive resets because they are only created when null.
        /// </summary>
        void InitRealtimeBuffers()
        {
            if (_realtimebuffersInitialized)
                return;

            _locomotionInputBuffer = new CircularBuffer<LocomotionInputFrame>(20);
            _bodymodelparamBuffer = new CircularBuffer<BodyModelParam>(20);

            _noRealtimeLocks = false;

            
            if (_trackerBuffer == null)
            {
                _trackerBuffer = new CircularBuffer<Vector3>(20);
            }

            if(_trackerConfidence == null)
            {
                _trackerConfidence = new CircularBuffer<Vector2>(20);
            }

            var initframe = new LocomotionInputFrame();
            // The delayed model is constructed from a snapshot frame and then copied from the
            // direct model, so both start from the same state.
            initframe.StoreFrame(_newtonoid, _smartsuitProData, _lockProvider);

            _bodyModel.RealTimeSaferails = true;

            _bodyModelBuffered = new SensorBodyModel25(initframe, Vector3.Zero);
            _bodyModelBuffered.CopyFrom(_bodyModel);
            _bodyModelBuffered.RealTimeSaferails = true;
            _bodyModelBuffered.BufferBehaviour = true;

            _realtimebuffersInitialized = true;
        }

        void RealtTimeReset()
        {
            // Clears the live slack terms and forces InitRealtimeBuffers to rebuild on the next
            // live tick.
            _bodyModel.RealTimeSaferails = true;
            _bufferSlack = Vector3.Zero;
            _rtLevelTarget = 0f;
            _rtLevelSlack = 0f;
            _rtFloorPenetrationError = 0f;
            _realtimebuffersInitialized = false;
        }

        /// <summary>
        /// Feeds both lock masters this tick's foot positions relative to the centre of mass, with
        /// foot accelerations, and returns the buffered master's locks; the same LockInputFrame
        /// instance is returned and overwritten on every call.
        /// </summary>
        public LockInputFrame FootLocksTimeless(ISmartsuitProData smartsuitProAccelerations, TimeLong deltaTime)
        {
            if (smartsuitProAccelerations == null)
                throw new Exception("Smartsuit handle not provided for lock detection.");

            var centerOfMass = GetCenterOfMass();

            // Both masters are created on first use from the current foot pose, with -UnitZ in
            // place of an acceleration.
            if (_lockMaster == null)
            {
                var footIK = new ContactInput[2]
                    {
                        new ContactInput(leftFootTransform.GetWorldPosition() - centerOfMass, leftFootTransform.GetWorldRotation(), -Vector3.UnitZ),
                        new ContactInput(rightFootTransform.GetWorldPosition() - centerOfMass, rightFootTransform.GetWorldRotation(),-Vector3.UnitZ)
                    };

                _lockMaster = new BufferedBipedalLocomotionLockMaster(footIK);
                _lockMasterRt = new BipedalLocomotionLockMaster(footIK);
                _lockInputFrame = new LockInputFrame(true, true);
                _currentLockFrame = new LockInputFrame(true, true);
                _lockInputFrameRt = new LockInputFrame(true, true);
            }

            ContactInput[] footContactsAcceleration = new ContactInput[2]
            {
                new ContactInput(leftFootTransform.GetWorldPosition() - centerOfMass, leftFootTransform.GetWorldRotation(),smartsuitProAccelerations.GetWorldAcceleration(SmartsuitMCUSensorType.LeftFoot)),
                new ContactInput(rightFootTransform.GetWorldPosition() - centerOfMass, rightFootTransform.GetWorldRotation(), smartsuitProAccelerations.GetWorldAcceleration(SmartsuitMCUSensorType.RightFoot)),
            };


            _lockMaster.Update(footContactsAcceleration, deltaTime, out var leftLocked, out var rightLocked);
            _lockInputFrame.SetLocked(HumanBodyBone.LeftFoot, leftLocked);
            _lockInputFrame.SetLocked(HumanBodyBone.RightFoot, rightLocked);

            // The unbuffered master keeps its own state, which PlaybackTimeless reads directly;
            // its input frame receives the buffered master's results.
            _lockMasterRt.Update(footContactsAcceleration, deltaTime);
            _lockInputFrameRt.SetLocked(HumanBodyBone.LeftFoot, leftLocked);
            _lockInputFrameRt.SetLocked(HumanBodyBone.RightFoot, rightLocked);

            return _lockInputFrame;
        }


        Vector3 FootIKSlack(ref Vector3 slack, ref float actuation, Vector3 newValue, float thresh, bool locked)
        {
            return newValue;
        }

        /// <summary>
        /// Publishes the direct model's body position and foot IK targets, with the feet in root
        /// space, after adding offset to each; it reads _lockMaster, which FootLocksTimeless
        /// creates earlier in the same tick.
        /// </summary>
        void UpdatePositionFromModel(Vector3 offset)
        {
            var bodyPosition = _bodyModel.bodyPosition;

            var left = rootTransform.InverseTransformPoint(_bodyModel.GetFootIKTarget(SmartsuitMCUSensorType.LeftFoot));
            var right = rootTransform.InverseTransformPoint(_bodyModel.GetFootIKTarget(SmartsuitMCUSensorType.RightFoot));


            _settings.bodyPosition = _bodyModel.bodyPosition + offset;
            _settings.leftFootIKTargetPosition = FootIKSlack(ref _leftIkSlack, ref _leftIKActuation, left + offset, 0.05f, _lockMaster.GetLocked(HumanBodyBone.LeftFoot));
            _settings.rightFootIKTargetPosition = FootIKSlack(ref _rightIkSlack, ref _rightIKActuation, right + offset, 0.05f, _lockMaster.GetLocked(HumanBodyBone.RightFoot));
        }

        /// <summary>
        /// One live tick: detects locks, runs the direct model on this frame, queues the frame for
        /// the delayed model, periodically re-syncs the direct model from the delayed one, then
        /// applies slack, level and floor corrections before publishing.
        /// </summary>
        public override void PlaybackTimeless(TimeLong deltaTime)
        {
            // Nothing runs until both a suit component and a newton source are available.
            if (_smartsuitProComponent == null || _newtonoid == null)
                return;

            CalculateTrackerOrientationCorrection(deltaTime.GetSeconds());

            var bodyModelParam = GetLiveBodyModelParam(deltaTime.GetSeconds());

            // Lock detection runs before InitRealtimeBuffers, so the lock masters exist before any
            // buffer or published position is set up.
            var locks = FootLocksTimeless(_smartsuitProComponent, deltaTime);
            ILockProvider lockProvider = locks;

            InitRealtimeBuffers();


            // Reuses a frame obtained from the buffer when TryPop yields one, and otherwise
            // allocates a new one.
            if (!_locomotionInputBuffer.TryPop(out LocomotionInputFrame frame))
                frame = new LocomotionInputFrame();

            if (!_bodymodelparamBuffer.TryPop(out BodyModelParam bufferParam))
                bufferParam = new BodyModelParam();

            //Realtime member of the buffer should have a complimentary lock state that has additional constraints.
            bodyModelParam.leftFoot = locks.GetLocked(HumanBodyBone.LeftFoot) && _lockMasterRt.GetLocked(HumanBodyBone.LeftFoot);
            bodyModelParam.rightFoot = locks.GetLocked(HumanBodyBone.RightFoot) && _lockMasterRt.GetLocked(HumanBodyBone.RightFoot);
            // snapLocking is forced on, so the level-target block below runs on every tick once
            // buffering starts.
            bodyModelParam.snapLocking = true; //base has not been tuned for non snaplocking state and is perf viable on multiple users.

            // Direct Model 
            _bodyModel.RealtimeMode = true;

            // First Exectue The Frame Buffer, We want the data to be queues instantly for the buffered state
            frame.StoreFrame(_newtonoid, _smartsuitProComponent, lockProvider);
            // The direct model uses the stricter lock set in which both masters must agree.
            _bodyModel.Update(frame, frame, bodyModelParam);

            // Before we execute the buffered state we want to update the leftFoot and Right Foot Lock States as specified by the main director
            bodyModelParam.leftFoot = locks.GetLocked(HumanBodyBone.LeftFoot);
            bodyModelParam.rightFoot = locks.GetLocked(HumanBodyBone.RightFoot);

            // The param is copied with the director's locks and then pushed, so the delayed model
            // later runs the same frame with the same settings but those locks.
            bufferParam.CopyFrom(bodyModelParam);
            // Frame and param are pushed as a pair so that later reads at the same offset from the
            // end stay matched.
            _bodymodelparamBuffer.Push(bufferParam);
            _locomotionInputBuffer.Push(frame);
                        

            // A tracker sample is buffered only with positive confidence and a binding bone index
            // of 0; it is shifted by the offset from that bone to the hips so it stands for a hip
            // position.
            if (TrackerConfidence > 0 && trackerBindingBone == 0)
            {
                var erroreSource = _newtonoid.GetHipPosition() -
                                   _newtonoid.GetTransform((HumanBodyBone)trackerBindingBone).GetWorldPosition();

                _trackerBuffer.Push(trackerPosition + erroreSource);
                _trackerConfidence.Push(new Vector2(TrackerConfidence, TrackerLevelConfidence));
            }
            else
            {
                // Losing the tracker clears the position buffer but not the confidence buffer.
                _trackerBuffer.Reset();
            }               


            // The delayed model trails the direct one by 15 frames.
            int bufferRange = 15;

            var reset = false;

            // every time the lock state changes, we invalidate previous buffers. No need to gather garbage to determine the complex behaviour for certain cases.
            if (!_currentLockFrame.EqualTo(locks))
            {
                var leftLock = locks.GetLocked(HumanBodyBone.LeftFoot);
                var rightLock = locks.GetLocked(HumanBodyBone.RightFoot);

                // Up to 11 queued params take the new lock state, so the delayed model treats
                // those frames with the locks just detected.
                foreach (var param in _bodymodelparamBuffer.GetRange(11))
                {
                    if (param != null)
                    {
                        param.leftFoot = leftLock;
                        param.rightFoot = rightLock;
                    }
                }

                _currentLockFrame.CopyFrom(locks);
                // Resetting the clock makes the next tick's modulo test count from this change.
                _bufferClock = 0;
                reset = true;
            }


            // Until more than 15 frames are queued, only the direct model is published.
            if (_locomotionInputBuffer.Count > bufferRange)
            {
                //Get the Delayed 
                var delayedFrame = _locomotionInputBuffer.GetFromEnd(bufferRange);
                var delayedBodyModelParam = _bodymodelparamBuffer.GetFromEnd(bufferRange);

                // Cleanup the buffer of drift slack
                _bufferSlack -= _bufferSlack.ClampMagnitude(0.001f);


                // when we copy anything, we discard timeline data.
                if (_bufferClock % 50 == 0 | reset)
                {
                    // Resync: the position before the copy is kept so the jump caused by copying
                    // the delayed state and fast-forwarding 15 frames can be absorbed into
                    // _bufferSlack.
                    var cached = _bodyModel.bodyPosition;

                    _bodyModel.CopyFrom(_bodyModelBuffered);

                    var frames = _locomotionInputBuffer.GetRange(bufferRange).ToArray();
                    var bodyModelParams = _bodymodelparamBuffer.GetRange(bufferRange).ToArray();
                    _bodyModel.UpdateFastForward(frames, frames, bodyModelParams);

                    var target = _bodyModel.bodyPosition;

                    _bufferSlack += cached - target;

                    // A jump larger than 0.25 is accepted rather than hidden, and the slack is
                    // cleared.
                    if (_bufferSlack.Length() > 0.25f)
                        _bufferSlack = Vector3.Zero;
                }

                _bufferClock++;

                //Body DelayTuning



                int realtimeRange = Mathf.Min(_trackerBuffer.Count, bufferRange);
                // Tracker position and confidences for the delayed frame are averaged over up to
                // the 15 most recent samples.
                delayedBodyModelParam.trackerBonePosition = Mathf.Average(_trackerBuffer.GetRange(realtimeRange).ToArray());
                var averageConfidence = Mathf.Average(_trackerConfidence.GetRange(realtimeRange).ToArray());
                delayedBodyModelParam.TrackerConfidence = averageConfidence.X;
                delayedBodyModelParam.TrackerLevelConfidence = averageConfidence.Y;


                // The delayed model advances one frame using the director's locks from 15 ticks
                // ago.
                _bodyModelBuffered.Update(delayedFrame, delayedFrame, delayedBodyModelParam);

                if (bodyModelParam.snapLocking)
                {                 
                    int footCount = 0;
                    float expectedLevel = 0f;

                    if (delayedBodyModelParam.leftFoot)
                    {
                        footCount++;                        
                        var record = delayedFrame.GetCollider(HumanBodyBone.LeftFoot).LowestPoint().Y;
                        if (bodyModelParam.snapSpacing != 0)
                        {
                            // The lowest point is reduced to its residual from the nearest snap
                            // level relative to the previous target; with spacing 0.3 and target
                            // 0, a height of 0.32 becomes 0.02.
                            record -= (Mathf.RoundToInt((record - _rtLevelTarget) / bodyModelParam.snapSpacing) * bodyModelParam.snapSpacing);
                        }
                        expectedLevel = record;
                    }

                    if (delayedBodyModelParam.rightFoot)
                    {
                        footCount++;
                        var record = delayedFrame.GetCollider(HumanBodyBone.RightFoot).LowestPoint().Y;
                        if (bodyModelParam.snapSpacing != 0)
                        {
                            record -= (Mathf.RoundToInt((record - _rtLevelTarget) / bodyModelParam.snapSpacing) * bodyModelParam.snapSpacing);
                        }

                        // Lerp by 1/footCount averages the locked feet: a single right foot takes
                        // its own value, while left 0.03 and right 0.05 give 0.04.
                        expectedLevel = Mathf.Lerp(expectedLevel, record, 1f / footCount);
                    }

                    // Without a locked foot the previous level target is kept.
                    if (footCount > 0)
                    {
                        // override the last used footlocks
                        _rtLevelTarget = expectedLevel;

                    }
                    // DO NOT SNAP ON SPACING OF 0;



                    if (_rtLevelSlack > _rtLevelTarget)
                    {
                        // The slack moves toward -_rtLevelTarget at 0.2 per tick when above the
                        // target and 0.05 otherwise; from 0 toward a target of 0.04 the first step
                        // gives -0.002.
                        _rtLevelSlack = Mathf.Lerp(_rtLevelSlack, -_rtLevelTarget, 0.2f);
                    }
                    else
                    {
                        _rtLevelSlack = Mathf.Lerp(_rtLevelSlack, -_rtLevelTarget, 0.05f);
                    }

                }
            }
            else
            {
                // During warm-up the direct model is published with only the buffer slack.
                UpdatePositionFromModel(_bufferSlack);
                return;
            }


            // From here the published position also includes the level slack and a
            // floor-penetration correction.
            var heightSlack = new Vector3(0f, _rtLevelSlack, 0f);
            var hips = _newtonoid.GetHipPosition();
            var leftFootHipOffset = _newtonoid.GetTransform(HumanBodyBone.LeftFoot).GetWorldPosition() - hips;
            var rightFootHipOffset = _newtonoid.GetTransform(HumanBodyBone.RightFoot).GetWorldPosition() - hips;

            // We want to prevent from going into the ground from external forces and also stop the constant creeping up the feet
            // this is pretty guessy without a distance ray trace from the hips to the ground and if its going to actually hit
            // the ground we give a separate scan in SensorBodyModel for the lowest point of the body for edge cases where walking
            // through things - this is a failsafe to prevent ground penetration and give the hips a more sensible hit box.
            var floorExpectation = _bodyModel.bodyPosition + _bufferSlack + heightSlack;
            // footTargetMin is the lower foot's height relative to the hips, minus 0.07.
            var footTargetMin = Mathf.Min(leftFootHipOffset.Y, rightFootHipOffset.Y) - 0.07f; // this is in local space, foots target height in relation to the root

            // we are unable to hit the ground
            if (footTargetMin < 0F)
            {
                // Expected foot height; for body Y 0.9 and a foot offset of -0.95, footTargetMin
                // is -1.02, giving -0.12 and a correction of 0.12.
                var floorExpectationFoot = floorExpectation.Y + footTargetMin;

                // The error is only ever upward: an estimate above zero gives 0.
                _rtFloorPenetrationError = Mathf.Max(-floorExpectationFoot, 0f);
            }
            else
            {

                // Body points with

                var bodypoints = new SmartsuitMCUSensorType[]
                {
                SmartsuitMCUSensorType.Head,
                SmartsuitMCUSensorType.LeftHand,
                SmartsuitMCUSensorType.RightHand,
                SmartsuitMCUSensorType.LeftHip,
                SmartsuitMCUSensorType.RightHip
                };

                // When the feet are not below the hips, the lowest of the head, hand and hip
                // sensors serves as the body's lowest point instead.
                var min = float.MaxValue;

                for (int i = 0; i < bodypoints.Length; i++)
                {
                    var height = _newtonoid.GetSensorPosition(bodypoints[i]).Y;
                    if (height < min)
                    {
                        min = height;
                    }
                }


                // Expected world height of that lowest sensor, found by moving the model's body
                // position by the sensor's height relative to the hips.
                var bodyExpectation = floorExpectation.Y + min - hips.Y;

                _rtFloorPenetrationError = Mathf.Max(-bodyExpectation, 0f);
            }

            // Update Position
            UpdatePositionFromModel(_bufferSlack + new Vector3(0f, _rtLevelSlack + _rtFloorPenetrationError, 0f));
        }
    }
}
