/*
 * Records a live actor's locomotion state, foot-lock flags, tracker channels and one suit property
 * into animation curves held by a recording action. OnPrepareCache builds each curve, registers it
 * under a path resolved from an AnimatableComponent and seeds a key at time zero from the live
 * values; CreateTrackerCurves does the same for the six tracker channels and can be run again to
 * rebuild them. OnRecordComponent then appends one key per channel for each recorded timestamp,
 * and KeyFootLockCurves and KeyLocomotion add keys at a caller-chosen time. OnRecordingFinished
 * trims the curves to the recording length, and OnFreeCache drops every curve reference, so
 * OnPrepareCache must run before any keying call.
 */
using Serilog;
using System;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using MessagePack;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Animation.AnimatablePaths;
using EntityTypes;
using Entities.Components.Locomotion;

namespace Entities.Animation.Actions.LiveFrameCache
{
	// Class that holds the animation curves for a given motion capture recording
	public class SmartsuitProFrameCache : SensorHubFrameCache<SmartsuitProFrameToWorldUpdater, SmartsuitProComponent>
	{
		/// <summary>
		/// Index 0, 1 and 2 hold the X, Y and Z channels of bodyPosition, in the same order as
		/// channelRelativePaths in OnPrepareCache. Like every field marked IgnoreMember here, it is
		/// left out of MessagePack serialization and is rebuilt by OnPrepareCache rather than
		/// restored.
		/// </summary>
		[IgnoreMember]
		readonly FloatCurve[] _bodyPositionCurves = new FloatCurve[3];

		/// <summary>
		/// Keyed from the gait analyzer's isLocked flags; KeyFootLockCurves and OnRecordingFinished
		/// skip these curves unless both are non-null.
		/// </summary>
		[IgnoreMember]
		FloatCurve _leftFootLockCurve = null;
		[IgnoreMember]
		FloatCurve _rightFootLockCurve = null;

		/// <summary>
		/// X, Y and Z channels of leftFootIKTargetPosition, filled in step with
		/// _bodyPositionCurves.
		/// </summary>
		[IgnoreMember]
		readonly FloatCurve[] _leftFootTargetPositionCurves = new FloatCurve[3];

		[IgnoreMember]
		readonly FloatCurve[] _rightFootTargetPositionCurves = new FloatCurve[3];

		/// <summary>
		/// Both snap spacing curves are created with an alignment of 1 instead of
		/// options.resizeAlignment.
		/// </summary>
		[IgnoreMember]
		FloatCurve _snapSpacingCurve = null;
		[IgnoreMember]
		FloatCurve _useSnapSpacingCurve = null;

		/// <summary>
		/// The six tracker curves are replaced as a group by CreateTrackerCurves and nulled as a
		/// group by FreeTrackerCurves.
		/// </summary>
		[IgnoreMember]
		FloatCurve _trackerBindingBoneCurve = null;
		[IgnoreMember]
		Vector3Curve _trackerPositionCurve = null;
		[IgnoreMember]
		QuaternionCurve _trackerOrientationCurve = null;
		[IgnoreMember]
		FloatCurve _trackerOrientationCorrection = null;
		[IgnoreMember]
		FloatCurve _trackerConfidenceCurve = null;
		[IgnoreMember]
		FloatCurve _trackerLevelConfidenceCurve = null;

		/// <summary>
		/// Registered under the live action's target reference key, not the recording target key
		/// used for the other curves.
		/// </summary>
		[IgnoreMember]
		FloatCurve _smartsuitForwardDirectionCorrection = null;

		/// <summary>
		/// Holds whether the tracker curves from the latest CreateTrackerCurves call were built as
		/// sampled curves, which happens only when a tracker was attached at that moment.
		/// </summary>
		public bool AreTrackerCurvesSampled { get; private set; } = false;

		/// <summary>
		/// Both live components are read on each recorded frame; a null argument throws in the
		/// constructor, so neither field is ever null.
		/// </summary>
		[IgnoreMember]
		readonly NewtonComponent _liveNewton;
		[IgnoreMember]
		readonly SmartsuitProComponent _liveSmartsuitPro;


		#region Constructors
		public SmartsuitProFrameCache(NewtonComponent liveNewton, SmartsuitProComponent liveSSP)
		{
			this._liveNewton = liveNewton ?? throw new ArgumentNullException("live actor is empty for a smartsuit recording cache");
			this._liveSmartsuitPro = liveSSP ?? throw new ArgumentNullException("live smartsuit data is empty for a recording cache");
		}
		#endregion


		#region Recording
		/// <summary>
		/// Base cleanup runs first, then references are cleared; afterwards the null guards in
		/// KeyFootLockCurves and KeyLocomotion make those methods return without keying.
		/// </summary>
		protected override void OnFreeCache()
		{
			base.OnFreeCache();

			_leftFootLockCurve = null;
			_rightFootLockCurve = null;

			_snapSpacingCurve = null;
			_useSnapSpacingCurve = null;

			for (int i = 0; i < 3; ++i)
			{
				_bodyPositionCurves[i] = null;
				_leftFootTargetPositionCurves[i] = null;
				_rightFootTargetPositionCurves[i] = null;
			}

			_smartsuitForwardDirectionCorrection = null;

			FreeTrackerCurves();
		}

		/// <summary>
		/// Each curve is created, added to options.recordingAction under its resolved path, and
		/// only then seeded with a key at TimeLong.zero from the live state at preparation time.
		/// </summary>
		protected override bool OnPrepareCache(AddCurveToActionOptions options)
		{
			base.OnPrepareCache(options);

			// Set to false and not changed in this method, so every position curve in the loop
			// below is built with FloatCurve.Small; the Sampled branches, which also attach
			// options.timestampCurve, would run only if this were true.
			bool sampleTrackerCurves = false;

			AnimatablePath locomotionPath;
			AnimatableComponent animatableComponent = _liveNewton.animatableComponent;

			locomotionPath = _liveNewton.footGaitAnalyzerComponent.GetLeftFootLockedPath(animatableComponent);
			// Allocated for options.numberOfAllocKeys keys with options.resizeAlignment, then
			// registered under the path string returned by the gait analyzer for this animatable
			// component.
			_leftFootLockCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, options.resizeAlignment);
			options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _leftFootLockCurve);

			locomotionPath = _liveNewton.footGaitAnalyzerComponent.GetRightFootLockedPath(animatableComponent);
			_rightFootLockCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, options.resizeAlignment);
			options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _rightFootLockCurve);

			// The property name comes from nameof, so the resolved path follows any rename of
			// SnapSpacing on the locomotion component.
			locomotionPath = animatableComponent.GetPathForPropertyInComponent(_liveNewton.locomotionComponent, nameof(_liveNewton.locomotionComponent.SnapSpacing));
			_snapSpacingCurve = FloatCurve.Small(options.numberOfAllocKeys, true, 1);
			options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _snapSpacingCurve);

			locomotionPath = animatableComponent.GetPathForPropertyInComponent(_liveNewton.locomotionComponent, nameof(_liveNewton.locomotionComponent.UseSnapSpacing));
			_useSnapSpacingCurve = FloatCurve.SmallByte(options.numberOfAllocKeys, true, 1);
			options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _useSnapSpacingCurve);

			// The loop index selects both the channel suffix and the array slot: for i = 1 the
			// path ends in "Y", the curve goes to slot 1 of each array and is later keyed from the
			// .Y component.
			string[] channelRelativePaths = new string[] { "X", "Y", "Z" };

			for (int i = 0; i < 3; ++i)
			{
				locomotionPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, nameof(_liveNewton.locomotionComponent.bodyPosition), channelRelativePaths[i]);
				if (sampleTrackerCurves)
				{
					_bodyPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
					_bodyPositionCurves[i].SetTimestampCurve(options.timestampCurve);
				}
				else
				{
					_bodyPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
				}
				options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _bodyPositionCurves[i]);

				locomotionPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, nameof(_liveNewton.locomotionComponent.leftFootIKTargetPosition), channelRelativePaths[i]);
				if (sampleTrackerCurves)
				{
					_leftFootTargetPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
					_leftFootTargetPositionCurves[i].SetTimestampCurve(options.timestampCurve);
				}
				else
				{
					_leftFootTargetPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
				}
				options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _leftFootTargetPositionCurves[i]);

				locomotionPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(_liveNewton.locomotionComponent, nameof(_liveNewton.locomotionComponent.rightFootIKTargetPosition), channelRelativePaths[i]);
				if (sampleTrackerCurves)
				{
					_rightFootTargetPositionCurves[i] = FloatCurve.Sampled(options.numberOfAllocKeys, TimeLong.zero, options.samplingRate, true, options.resizeAlignment);
					_rightFootTargetPositionCurves[i].SetTimestampCurve(options.timestampCurve);
				}
				else
				{
					_rightFootTargetPositionCurves[i] = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
				}
				options.recordingAction.AddFCurve(options.recordingAction.targetReferenceKey, locomotionPath.ToString(), _rightFootTargetPositionCurves[i]);
			}

			// The path is resolved through the suit entity's own AnimatableComponent, not the
			// actor's, because the property lives on the suit component.
			locomotionPath = _liveSmartsuitPro.entity.GetComponent<AnimatableComponent>().GetPathForPropertyInComponent(_liveSmartsuitPro, nameof(_liveSmartsuitPro.ForwardDirectionCorrection));
			_smartsuitForwardDirectionCorrection = FloatCurve.Small(options.numberOfAllocKeys, true, options.resizeAlignment);
			options.recordingAction.AddFCurve(options.liveAction.liveTargetReferenceKey, locomotionPath.ToString(), _smartsuitForwardDirectionCorrection);

			// Initial keys.
			LocomotionComponent L = _liveNewton.locomotionComponent;

			// Keeping track of feet locking
			_leftFootLockCurve.AddKey(TimeLong.zero, _liveNewton.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked);
			// Keys at TimeLong.zero give each curve a starting value before OnRecordComponent adds
			// its first frame.
			_rightFootLockCurve.AddKey(TimeLong.zero, _liveNewton.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked);

			// Keeping track of snap spacing
			_snapSpacingCurve.AddKey(TimeLong.zero, L.SnapSpacing);
			_useSnapSpacingCurve.AddKey(TimeLong.zero, L.UseSnapSpacing);

			// Keeping track of bodyPosition and foot ik target positions.
			_bodyPositionCurves[0].AddKey(TimeLong.zero, L.bodyPosition.X);
			_bodyPositionCurves[1].AddKey(TimeLong.zero, L.bodyPosition.Y);
			_bodyPositionCurves[2].AddKey(TimeLong.zero, L.bodyPosition.Z);

			_leftFootTargetPositionCurves[0].AddKey(TimeLong.zero, L.leftFootIKTargetPosition.X);
			_leftFootTargetPositionCurves[1].AddKey(TimeLong.zero, L.leftFootIKTargetPosition.Y);
			_leftFootTargetPositionCurves[2].AddKey(TimeLong.zero, L.leftFootIKTargetPosition.Z);

			_rightFootTargetPositionCurves[0].AddKey(TimeLong.zero, L.rightFootIKTargetPosition.X);
			_rightFootTargetPositionCurves[1].AddKey(TimeLong.zero, L.rightFootIKTargetPosition.Y);
			_rightFootTargetPositionCurves[2].AddKey(TimeLong.zero, L.rightFootIKTargetPosition.Z);

			// Tracker curves are built last; CreateTrackerCurves also clears any curves already
			// registered at the tracker paths.
			CreateTrackerCurves(options);

			return true;
		}

		/// <summary>
		/// Whether a tracker is attached decides both curve type and size: with one, curves use
		/// options.numberOfAllocKeys and options.resizeAlignment and are sampled at
		/// options.samplingRate; without one, both size and alignment are 1. For example, 600 alloc
		/// keys with alignment 64 give 600 and 64 when attached, and 1 and 1 otherwise.
		/// </summary>
		internal void CreateTrackerCurves(AddCurveToActionOptions options)
		{
			AnimatableComponent animatableComponent = _liveNewton.animatableComponent;
			LocomotionComponent L = _liveNewton.locomotionComponent;
			bool hasTracker = L.HasTrackerAttached();

			// Curves that are only relevant to tracker.
			bool sampleTrackerCurves = hasTracker;
			int numberOfKeys = sampleTrackerCurves | hasTracker ? options.numberOfAllocKeys : 1;
			int alignment = sampleTrackerCurves ? options.resizeAlignment : 1;

			// The flag is set before the curves are rebuilt so it always describes the curves
			// built below.
			AreTrackerCurvesSampled = sampleTrackerCurves;
			// The order of these names must match the order of curves in animationCurves2, since
			// paths[i] is paired with curve i and the casts below read curves by index.
			AnimatablePath[] paths = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyNames(
					L,
					nameof(L.trackerBindingBone),
					nameof(L.trackerPosition),
					nameof(L.trackerOrientation),
				nameof(L.TrackerOrientationCorrection),
				nameof(L.TrackerConfidence),
				nameof(L.TrackerLevelConfidence)
				);

			IAnimationCurve[] animationCurves2;
			if (AreTrackerCurvesSampled)
			{
				// The binding bone curve is built with SmallByte in both branches; only the other
				// five switch between sampled and small construction.
				animationCurves2 = new IAnimationCurve[] {
					FloatCurve.SmallByte(numberOfKeys, true, alignment),
					Vector3Curve.Sampled(numberOfKeys, TimeLong.zero, options.samplingRate, true, alignment),
					QuaternionCurve.Sampled(numberOfKeys, TimeLong.zero, options.samplingRate, true, alignment),
					FloatCurve.Sampled(numberOfKeys, TimeLong.zero, options.samplingRate, true, alignment),
					FloatCurve.Sampled(numberOfKeys, TimeLong.zero, options.samplingRate, true, alignment),
					FloatCurve.Sampled(numberOfKeys, TimeLong.zero, options.samplingRate, true, alignment)
				};
			}
			else
			{
				animationCurves2 = new IAnimationCurve[] {
					FloatCurve.SmallByte(numberOfKeys, true, alignment),
					Vector3Curve.Small(numberOfKeys, true, alignment),
					QuaternionCurve.Small(numberOfKeys, true, alignment),
				FloatCurve.Small(numberOfKeys, true, alignment),
				FloatCurve.Small(numberOfKeys, true, alignment),
				FloatCurve.Small(numberOfKeys, true, alignment)
				};
			}

			// Removing first means a repeated call leaves only the newly built curves registered
			// at these paths.
			options.recordingAction.RemoveFCurves(options.recordingAction.targetReferenceKey, paths);
			options.recordingAction.AddFCurves(options.recordingAction.targetReferenceKey, paths, animationCurves2);

			FloatCurve newTrackerBindingBoneCurve = (FloatCurve)animationCurves2[0];
			Vector3Curve newTrackerPositionCurve = (Vector3Curve)animationCurves2[1];
			QuaternionCurve newTrackerOrientationCurve = (QuaternionCurve)animationCurves2[2];
			FloatCurve newTrackerCorrectionCurve = (FloatCurve)animationCurves2[3];
			FloatCurve newTrackerConfidenceCurve = (FloatCurve)animationCurves2[4];
			FloatCurve newTrackerLevelConfidenceCurve = (FloatCurve)animationCurves2[5];

			// Fields are replaced only after the new curves are registered, then each is seeded at
			// time zero; trackerBindingBone is cast to float because the curve stores floats.
			_trackerBindingBoneCurve = newTrackerBindingBoneCurve;
			_trackerPositionCurve = newTrackerPositionCurve;
			_trackerOrientationCurve = newTrackerOrientationCurve;
			_trackerOrientationCorrection = newTrackerCorrectionCurve;
			_trackerConfidenceCurve = newTrackerConfidenceCurve;
			_trackerLevelConfidenceCurve = newTrackerLevelConfidenceCurve;

			_trackerBindingBoneCurve.AddKey(TimeLong.zero, (float)L.trackerBindingBone);
			_trackerPositionCurve.AddKey(TimeLong.zero, L.trackerPosition);
			_trackerOrientationCurve.AddKey(TimeLong.zero, L.trackerOrientation);
			_trackerOrientationCorrection.AddKey(TimeLong.zero, L.TrackerOrientationCorrection);
			_trackerConfidenceCurve.AddKey(TimeLong.zero, L.TrackerConfidence);
			_trackerLevelConfidenceCurve.AddKey(TimeLong.zero, L.TrackerLevelConfidence);
		}

		/// <summary>
		/// Only clears the references held here; the curves stay registered on the recording
		/// action.
		/// </summary>
		private void FreeTrackerCurves()
		{
			_trackerBindingBoneCurve = null;
			_trackerPositionCurve = null;
			_trackerOrientationCurve = null;
			_trackerConfidenceCurve = null;
			_trackerOrientationCorrection = null;
			_trackerLevelConfidenceCurve = null;
		}

		/// <summary>
		/// Runs once per recorded timestamp after the base class has recorded its own data, and
		/// reads each curve field without a null test, so it depends on OnPrepareCache having run.
		/// </summary>
		protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
		{
			base.OnRecordComponent(syncedRootEntity, timeStamp, timeStampIndex);

			LocomotionComponent L = _liveNewton.locomotionComponent;

			// Keeping track of feet locking
			FCurveUtils.AddKeyOptions keyOptions = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, false, 1);

			// Discrete state (foot locks, snap spacing) is keyed with skipKeyReducer false.
			keyOptions.skipKeyReducer = false;
			FCurveUtils.AddKeyEx(_leftFootLockCurve, _liveNewton.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked, keyOptions);
			FCurveUtils.AddKeyEx(_rightFootLockCurve, _liveNewton.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked, keyOptions);

			// Keeping track of snap spacing
			FCurveUtils.AddKeyEx(_snapSpacingCurve, L.SnapSpacing, keyOptions);
			FCurveUtils.AddKeyEx(_useSnapSpacingCurve, L.UseSnapSpacing, keyOptions);

			// Keeping track of bodyPosition and foot ik target positions.
			keyOptions.skipKeyReducer = true;
			// Position channels are keyed with skipKeyReducer true, so each frame's value is
			// passed to AddKeyEx with the reducer skipped.
			FCurveUtils.AddKeyEx(_bodyPositionCurves[0], L.bodyPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_bodyPositionCurves[1], L.bodyPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_bodyPositionCurves[2], L.bodyPosition.Z, keyOptions);

			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[0], L.leftFootIKTargetPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[1], L.leftFootIKTargetPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[2], L.leftFootIKTargetPosition.Z, keyOptions);

			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[0], L.rightFootIKTargetPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[1], L.rightFootIKTargetPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[2], L.rightFootIKTargetPosition.Z, keyOptions);

			// Reset to false so the tracker channels and the suit correction go through the
			// reducer like the discrete state above.
			keyOptions.skipKeyReducer = false;
			FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)L.trackerBindingBone, keyOptions);
			FCurveUtils.AddKeyEx(_trackerPositionCurve, L.trackerPosition, keyOptions);
			FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)L.trackerBindingBone, keyOptions);
			FCurveUtils.AddKeyEx(_trackerOrientationCurve, L.trackerOrientation, keyOptions);
			FCurveUtils.AddKeyEx(_trackerConfidenceCurve, L.TrackerConfidence, keyOptions);
			FCurveUtils.AddKeyEx(_trackerLevelConfidenceCurve, L.TrackerLevelConfidence, keyOptions);
			FCurveUtils.AddKeyEx(_trackerOrientationCorrection, L.TrackerOrientationCorrection, keyOptions);

			// This value comes from the suit component rather than the locomotion component.
			FCurveUtils.AddKeyEx(_smartsuitForwardDirectionCorrection, _liveSmartsuitPro.ForwardDirectionCorrection, keyOptions);
		}


		// This function manually adds foot lock and unlock events, in case they have been skipped by a low key reducer
		public void KeyFootLockCurves(TimeLong time, NewtonComponent newtonComponent, bool useConstKeyReducer)
		{
			// Returns without keying when the cache has not been prepared or has been freed.
			if (_leftFootLockCurve == null || _rightFootLockCurve == null)
			{
				return;
			}

			// Negative times are clamped, so a call with a time before zero keys at zero.
			TimeLong timeToKey = TimeLong.Max(TimeLong.zero, time);

			FCurveUtils.AddBoolCurveKey(_leftFootLockCurve, timeToKey, newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer.isLocked, useConstKeyReducer);
			FCurveUtils.AddBoolCurveKey(_rightFootLockCurve, timeToKey, newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer.isLocked, useConstKeyReducer);
		}

		/// <summary>
		/// Writes one key per locomotion, tracker and suit channel at a caller-chosen time, reading
		/// values from the newtonComponent argument rather than the stored live actor; only the
		/// suit correction still comes from _liveSmartsuitPro.
		/// </summary>
		public void KeyLocomotion(TimeLong time, NewtonComponent newtonComponent, bool useConstKeyReducer)
		{
			// Only the first body position curve is checked, because OnPrepareCache creates and
			// OnFreeCache clears all these curves together.
			if (_bodyPositionCurves[0] == null)
			{
				return;
			}

			TimeLong timeToKey = TimeLong.Max(TimeLong.zero, time);

			LocomotionComponent L = newtonComponent.locomotionComponent;
			
			// Keep locomotion curves in sync.
			FCurveUtils.AddKeyOptions keyOptions = new FCurveUtils.AddKeyOptions(timeToKey, 0, !useConstKeyReducer, 1);
			// The options carry timestamp index 0 and pass the negation of useConstKeyReducer as
			// their third argument, where OnRecordComponent passes false.
			FCurveUtils.AddKeyEx(_bodyPositionCurves[0], L.bodyPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_bodyPositionCurves[1], L.bodyPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_bodyPositionCurves[2], L.bodyPosition.Z, keyOptions);

			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[0], L.leftFootIKTargetPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[1], L.leftFootIKTargetPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_leftFootTargetPositionCurves[2], L.leftFootIKTargetPosition.Z, keyOptions);

			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[0], L.rightFootIKTargetPosition.X, keyOptions);
			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[1], L.rightFootIKTargetPosition.Y, keyOptions);
			FCurveUtils.AddKeyEx(_rightFootTargetPositionCurves[2], L.rightFootIKTargetPosition.Z, keyOptions);

			FCurveUtils.AddKeyEx(_trackerBindingBoneCurve, (float)L.trackerBindingBone, keyOptions);
			FCurveUtils.AddKeyEx(_trackerPositionCurve, L.trackerPosition, keyOptions);
			FCurveUtils.AddKeyEx(_trackerOrientationCurve, L.trackerOrientation, keyOptions);
			FCurveUtils.AddKeyEx(_trackerConfidenceCurve, L.TrackerConfidence, keyOptions);
			FCurveUtils.AddKeyEx(_trackerLevelConfidenceCurve, L.TrackerLevelConfidence, keyOptions);
			FCurveUtils.AddKeyEx(_trackerOrientationCorrection, L.TrackerOrientationCorrection, keyOptions);

			FCurveUtils.AddKeyEx(_smartsuitForwardDirectionCorrection, _liveSmartsuitPro.ForwardDirectionCorrection, keyOptions);
		}

		/// <summary>
		/// Cuts every prepared curve back to recordingDuration; null-conditional calls let this run
		/// on a cache whose curves were never built or were freed.
		/// </summary>
		protected override void OnRecordingFinished(TimeLong recordingDuration)
		{
			base.OnRecordingFinished(recordingDuration);

			if (_leftFootLockCurve != null && _rightFootLockCurve != null)
			{
				_leftFootLockCurve.TrimEnd(recordingDuration);
				_rightFootLockCurve.TrimEnd(recordingDuration);

				// After trimming, both foot lock curves get a final key of 0 at the recording's
				// end, so each recording closes with both feet unlocked.
				_leftFootLockCurve.AddKey(recordingDuration, 0);
				_rightFootLockCurve.AddKey(recordingDuration, 0);
			}

			// Each index trims the matching X, Y or Z channel of the body and both foot target
			// arrays.
			for (int i = 0; i < 3; ++i)
			{
				_bodyPositionCurves[i]?.TrimEnd(recordingDuration);
				_leftFootTargetPositionCurves[i]?.TrimEnd(recordingDuration);
				_rightFootTargetPositionCurves[i]?.TrimEnd(recordingDuration);
			}

			_trackerBindingBoneCurve?.TrimEnd(recordingDuration);
			_trackerPositionCurve?.TrimEnd(recordingDuration);
			_trackerOrientationCurve?.TrimEnd(recordingDuration);
			_trackerConfidenceCurve?.TrimEnd(recordingDuration);
			_trackerLevelConfidenceCurve?.TrimEnd(recordingDuration);
			_trackerOrientationCorrection?.TrimEnd(recordingDuration);

			_smartsuitForwardDirectionCorrection?.TrimEnd(recordingDuration);
		}
		#endregion
	}
}
