/*
 * Runs a body-capture live action that takes sensor-hub frames from a frame buffer, solves them on
 * a background thread against an internal solver suit entity and a private "live" Newton, and
 * copies the resulting pose onto the paired Newton. Frames enter through InputDataReceived and
 * SolverAddFrame, which lazily build the solver entity and start SolverLoop. The loop swaps input
 * queues, optionally records frames, feeds an interpolator and steps SolveSmartsuitPro at a fixed
 * period. The main and solver threads coordinate through four wait handles and the _isProcessing
 * and _forceRecordingStop flags. Recording needs PrepareToStartRecording, then StartRecording,
 * then StopRecording, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.CommandApiTypes;
using EntityTypes.LiveInputFrames;
using EntityMathematics;
using MessagePack;
using Serilog;

namespace Entities.Animation.Actions
{
	[MessagePackObject(false)]
	public class SmartsuitProLiveAction : BodyCaptureLiveAction, ISimulationAction, IDisposable, ISmartsuitProInputDevice, IInputDevice, IMessagePackSerializationCallbackReceiver
	{
		#region Fields and Constants

		/// <summary>
		/// Sampling rate for recording and tracker curves while no solver suit component exists
		/// yet, so `_solverSSPComponent?.GetHardwareRate()` yields null.
		/// </summary>
		private const float DEFAULT_FALLBACK_SAMPLING_RATE = 100;

		private const bool AUTO_CALIBRATION = false;

		/// <summary>
		/// Seeds _calibrationTimeOut, in seconds.
		/// </summary>
		private const double AUTO_CALIBRATION_TIME = 2.0;

		/// <summary>
		/// Milliseconds the solver thread stalls on _recordingReadyEvent after it finds a pending
		/// start, giving StartRecording time to rebind constraints and key calibration before the
		/// first recorded frame.
		/// </summary>
		private const int START_RECORDING_WAIT_TIME = 1500;

		/// <summary>
		/// Built from AUTO_CALIBRATION_TIME, so it starts at two seconds.
		/// </summary>
		[IgnoreMember]
		private TimeLong _calibrationTimeOut = new TimeLong(AUTO_CALIBRATION_TIME);

		/// <summary>
		/// Set to true by Deserialize.
		/// </summary>
		[IgnoreMember]
		private bool _isCalibrated;

		/// <summary>
		/// Private Newton created by PrepareLiveNewton that the solver writes into. KillSolver
		/// clears it, which makes HasNewtons false and ends SolverLoop on its next pass.
		/// </summary>
		[IgnoreMember]
		public readonly ComponentReference<NewtonComponent> liveNewtonReference = new ComponentReference<NewtonComponent>();

		/// <summary>
		/// When true, SolverLoop calls ReviewCurrentFrameBudgetSimple after each batch of frames it
		/// processes while not recording.
		/// </summary>
		[IgnoreMember]
		public bool isBudgetPlanningEnable { get; set; } = true;

		/// <summary>
		/// Plan index from 0 to 4, changed only by ReviewCurrentFrameBudget; a higher plan selects
		/// a longer frame budget and more skipping.
		/// </summary>
		[IgnoreMember]
		public int currentBudgetPlan { get; private set; }

		//owner variables
		//dont serialize
		[IgnoreMember]
		private SensorBodyModelRuntimeData _sensorBodyModelRuntimeData;

		/// <summary>
		/// Hips position of the live Newton, captured in StartRecording next to the locomotion
		/// state.
		/// </summary>
		[IgnoreMember]
		private Vector3 _simulationBodyModelPosition;

		/// <summary>
		/// Set in CheckConstraintsOnPair when the paired Newton is an unpaired ghost.
		/// PlaySimulations returns early while it is set, so gait and locomotion stop updating.
		/// </summary>
		[IgnoreMember]
		private bool _isSimulationPaused;

		/// <summary>
		/// PrepareToStartRecording creates it fresh and StartRecording sets it. The solver thread
		/// waits on it when entering the Recording phase and when completing a forced stop while
		/// idle.
		/// </summary>
		[IgnoreMember]
		private ManualResetEventSlim _recordingReadyEvent;

		/// <summary>
		/// Times every SolveSmartsuitPro call; GetSolveOperationTimeInfo reads it and ResetTimers
		/// clears it.
		/// </summary>
		[IgnoreMember]
		public OperationTimeTracker solveTotalTime { get; } = new OperationTimeTracker();

		[IgnoreMember]	
		public override bool hasOwnSolver => true;

		[IgnoreMember]
		public override bool HasDirectDataAssignment => true;

		[IgnoreMember]
		public override string targetReferenceKey => "SmartSuitPro";

		/// <summary>
		/// Only ReviewCurrentFrameBudget sets this to false, once the plan goes past 3. No code in
		/// this class sets it back to true.
		/// </summary>
		[IgnoreMember]
		public bool solveInRealTime { get; private set; } = true;

		/// <summary>
		/// Options shared by every constraint execution. The solver thread and DirectDataAssignment
		/// each overwrite its time before use.
		/// </summary>
		[IgnoreMember]
		private BaseConstraint.ExecutionOptions _options = new BaseConstraint.ExecutionOptions(TimeLong.zero);

		/// <summary>
		/// Counts budget reviews toward a plan change. The plan moves once the count exceeds
		/// HARDWARE_FREQUENCY_FULL, that is on the 101st counted review, and the count then
		/// restarts.
		/// </summary>
		[IgnoreMember]
		private int currentPlanChangeCounter;

		/// <summary>
		/// Background thread running SolverLoop. It is started lazily by SolverAddFrame or
		/// TryToRunSolver, and only when it is null or no longer alive.
		/// </summary>
		[IgnoreMember]
		private Thread _solverThread;
		#endregion

		/// <summary>
		/// Key under which the live Newton's animatable is inserted into the solver animatable
		/// array. ResolveDependencies removes any persisted reference stored under this key.
		/// </summary>
		public const string LIVE_NEWTON_KEY = "LiveNewton";

		/// <summary>
		/// Solver feed rates in Hz for the budget plans; each FRAME_BUDGET constant below is 1/rate
		/// seconds.
		/// </summary>
		public const int HARDWARE_FREQUENCY_FULL = 100;
		public const int HARDWARE_FREQUENCY_HALF = 60;
		public const int HARDWARE_FREQUENCY_QUATER = 45;
		public const int HARDWARE_FREQUENCY_LOWEST = 30;

		public const float FRAME_BUDGET_FULL = 1.0f/HARDWARE_FREQUENCY_FULL; //10ms for 100Hz
		public const float FRAME_BUDGET_HALF = 1.0f/HARDWARE_FREQUENCY_HALF; //16.6ms for 60Hz
		public const float FRAME_BUDGET_QUATER = 1.0f/HARDWARE_FREQUENCY_QUATER; //22.22ms for 45Hz
		public const float FRAME_BUDGET_LOWEST = 1.0f/HARDWARE_FREQUENCY_LOWEST; //33.33ms for 30Hz

		[SerializationConstructor]
		private SmartsuitProLiveAction()
		{
			_logger = Entities.Abstractions.Helper.Logger.GetLogger<SmartsuitProLiveAction>();
		}

		public SmartsuitProLiveAction(string name, string deviceID, Components.Animation.AnimatableComponent smartsuitProAnimatableComponent) : base(name, deviceID, JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, Entities.Abstractions.Helper.Logger.GetLogger<SmartsuitProLiveAction>())
		{
			liveTargetReference.component = smartsuitProAnimatableComponent;

			// The listener must be attached before anything assigns pairedNewtonReference, or the
			// handler that retargets the main reference would not run.
			AddNewtonReferenceListeners(); //call here so that all newton logic occurs (onValueChange)

			PrepareLiveNewton();

			// With a null component the lifted comparison `null > 0` is false, so the pairing
			// constraint is set up only when the live suit reports at least one sensor.
			if (smartsuitProAnimatableComponent?.entity.GetComponent<SmartsuitProComponent>().GetSensorCount() > 0)
			{
				SmartsuitProNewtonRelations.InitializePairingSmartsuitProConstraint(this, MAIN_TARGET_REFERENCE_KEY, LIVE_NEWTON_KEY, "SmartSuitPro");
			}
		}

		#region Properties

		[IgnoreMember]
		public bool IsSmartsuitPro2 => GetLiveInputComponent<SmartsuitProComponent>()?.IsSmartsuitPro2 ?? false;

		[IgnoreMember]
		public bool IsGloveReadySuit => GetLiveInputComponent<SmartsuitProComponent>()?.IsGloveReadySuit ?? false;

		public NewtonComponent GetLiveNewton()
		{
			return liveNewtonReference.component;
		}

		/// <summary>
		/// Returns the solver suit root, which stays null until the first frame has arrived through
		/// SolverAddFrame.
		/// </summary>
		public override Entity GetSolverLiveEntity()
		{
			return solverSSPRootEntity;
		}

		#endregion

		#region Deserialization
		public void OnBeforeSerialize()
		{
		}
		/// <summary>
		/// Restores the plugin product ID when the deserialized data carried zero.
		/// </summary>
		public void OnAfterDeserialize()
		{
			if (ProductID == 0)
			{
				ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID;
			}
		}
		#endregion

		#region Calibration and Smoothing
		/// <summary>
		/// Does nothing until both the live Newton and the solver suit exist. It calibrates the
		/// solver suit against the live Newton, then copies those calibrations into the suit on the
		/// live target entity so both hold the same values.
		/// </summary>
		public void Calibrate(List<object> bundledCommands, CommandAPICalibrationInput calibrationInput)
		{
			if (liveNewtonReference.component == null || solverSSPRootEntity == null) { return; }
			var solverSSP = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();

			SmartsuitProNewtonRelations.CalibrateSmartsuitProToNewton(solverSSP, liveNewtonReference.component);
			SmartsuitProNewtonRelations.SyncSmartsuitProComponentCalibrations(solverSSP, liveTargetReference.component.entity.GetComponentInChildren<SmartsuitProComponent>());
		}

		/// <summary>
		/// For every MCU on the solver suit, it clears and keys the calibration offset and raw
		/// forward direction into targetAction under the live target key, then waits for the frame
		/// cache. StartRecording calls it with null commands.
		/// </summary>
		public void AddCalibrationKeys(TimeAction targetAction, List<object> bundledCommands)
		{
			if (liveNewtonReference.component == null || solverSSPRootEntity == null) { return; }
			var solverSSP = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();
			foreach (var mcuComponent in solverSSP.GetAllMCUComponents())
			{
				targetAction.ClearAndKeyProperty(mcuComponent.calibrationOffset, mcuComponent, liveTargetReferenceKey, nameof(mcuComponent.calibrationOffset), bundledCommands);
				targetAction.ClearAndKeyProperty(mcuComponent.GetRawForwardDirection(), mcuComponent, liveTargetReferenceKey, nameof(mcuComponent.forwardDirection), bundledCommands);
			}
			WaitForPreparingFrameCache();
		}

		private void PerformAutoCalibration(TimeLong deltaTime)
		{
		}

		/// <summary>
		/// Returns true only when the live Newton, the paired Newton and the solver suit exist,
		/// five sensors are nearly still, and the legs and feet are in a narrow stance.
		/// </summary>
		private bool IsCalibrationPose()
		{
			if (liveNewtonReference.component == null || pairedNewtonReference.component == null || solverSSPRootEntity == null) return false;

			var solverSSPComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();

			// Squared lengths are compared with 5, so each acceleration magnitude must stay at or
			// below about 2.24 in the sensor's units.
			var leftHip = solverSSPComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHip).acceleration.LengthSquared();
			var leftFoot = solverSSPComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftFoot).acceleration.LengthSquared();
			var rightFoot = solverSSPComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightFoot).acceleration.LengthSquared();
			var leftHand = solverSSPComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftHand).acceleration.LengthSquared();
			var rightHand = solverSSPComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightHand).acceleration.LengthSquared();

			//Inside for relax
			if (leftHip > 5.0f || leftFoot > 5.0f || rightFoot > 5.0f || leftHand > 5.0f || rightHand > 5.0f)
				return false;
			
			var leftFootIKTarget = liveNewtonReference.component.locomotionComponent.leftFootIKTargetPosition;
			var rightFootIKTarget = liveNewtonReference.component.locomotionComponent.rightFootIKTargetPosition;
			var humanoid = liveNewtonReference.component.humanoidComponent;
			var hips = humanoid.GetBoneEntity(HumanBodyBone.Hips).transform.position;
			var leftThigh = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform.position;
			var rightThigh = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform.position;

			// Difference between the hip-to-left-thigh and hip-to-right-thigh distances. For
			// example, 0.20 and 0.10 give 0.10, which passes the 0.15 limit.
			var stance = MathF.Abs(Vector3.Distance(hips, leftThigh) - Vector3.Distance(hips, rightThigh));
			var spacing = MathF.Abs(Vector3.Distance(leftFootIKTarget, rightFootIKTarget));
			if (stance > 0.15f || spacing > 0.3f)
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Solving

		/// <summary>
		/// Called on the solver thread from SolveSmartsuitPro. It runs gait analysis before
		/// locomotion, each against the solver suit, and skips both while paused or before the
		/// solver entities exist.
		/// </summary>
		public void PlaySimulations(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time, TimeLong deltaTime, bool localRecording)
		{
			if (liveNewtonReference.component == null || solverSSPRootEntity == null || _isSimulationPaused)
			{
				return;
			}

			var solverSSP = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();

			PlayBipedGaitAnalyzer(liveNewtonReference.component, solverSSP, time, localRecording);
			PlayLocomotion(liveNewtonReference.component, solverSSP, time, deltaTime, localRecording);
		}

		private void PlayBipedGaitAnalyzer(NewtonComponent newtonComponent, SmartsuitProComponent smartsuitProComponent, TimeLong time, bool localRecording)
		{
			if (newtonComponent.footGaitAnalyzerComponent == null)
				return;

			newtonComponent.footGaitAnalyzerComponent.PlaybackTimeless(smartsuitProComponent);
			// Foot locks are keyed only for recorded frames at non-negative times. The cast relies
			// on PrepareRecordingFrameCacheInternal having created a SmartsuitProFrameCache.
			if (localRecording && time >= TimeLong.zero)
			{
				((SmartsuitProFrameCache) recordingFrameCache).KeyFootLockCurves(time, newtonComponent, USE_CONST_KEY_REDUCER);
			}
		}

		private void PlayLocomotion(NewtonComponent newtonComponent, SmartsuitProComponent smartsuitProComponent, TimeLong time, TimeLong deltaTime, bool localRecording)
		{
			// Without a locomotion component the step is logged and skipped on every solve.
			if (newtonComponent.locomotionComponent == null)
			{
				_logger.Information("locomotionComponent is missing");
				return;
			}

			//Copy fixer values from solver action to newton component
			var solverAction = GetFirstConstraintByType<LocomotionConstraint>();
			// Copies the constraint's settings into the locomotion component before playback, so
			// edits made on the constraint take effect on the next solve.
			if (solverAction != null)
			{
				newtonComponent.locomotionComponent.SyncronizeEngine(solverAction);
			}

			//Apply engine parameters
			if(TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, "!.LocomotionComponent.SnapSpacing", out var spacingCurve))
			{
				if(spacingCurve is FloatCurve spacingFC)
				{
					// These curves are read at time zero, so they act as constant engine
					// parameters rather than animated ones.
					newtonComponent.locomotionComponent.SnapSpacing = spacingFC.Evaluate(TimeLong.zero);
				}
			}
			if(TryGetFCurve(MAIN_TARGET_REFERENCE_KEY, "!.LocomotionComponent.UseSnapSpacing", out var spacingModeCurve))
			{
				if(spacingModeCurve is FloatCurve spacingModeFC)
				{
					newtonComponent.locomotionComponent.UseSnapSpacing = spacingModeFC.EvaluateBool(TimeLong.zero);
				}
			}

			newtonComponent.locomotionComponent.PlaybackTimeless(smartsuitProComponent, deltaTime);
			// The tracker correction computed by this playback is written back into the solver
			// suit and used by the next suit solve.
			smartsuitProComponent.ForwardDirectionCorrection	= newtonComponent.locomotionComponent.TrackerOrientationCorrection;

			// Same rule as foot locks: locomotion is keyed only while recording and at times not
			// below zero.
			if (localRecording && time >= TimeLong.zero)
			{
				((SmartsuitProFrameCache) recordingFrameCache).KeyLocomotion(time, newtonComponent, USE_CONST_KEY_REDUCER);
			}
		}

		/// <summary>
		/// The ready event is created before the base call so StartRecording and the solver thread
		/// work with a fresh, unset handle for this take.
		/// </summary>
		public override void PrepareToStartRecording(long systemTimeStamp)
		{
			if(_solverThread == null)
			{
				_logger.Warning("we are about to start recording, but solver thread is not running yet, do we have pairing?!");
			}
			_recordingReadyEvent = new ManualResetEventSlim();
			base.PrepareToStartRecording(systemTimeStamp);
			// Tracker curves are created only when the live Newton's tracker attachment differs
			// from what the cache already samples.
			SmartsuitProFrameCache smartsuitFrameCache = (SmartsuitProFrameCache) recordingFrameCache;
			//Try to add optional curves to the frame cache
			if(GetLiveNewton().locomotionComponent.HasTrackerAttached() != smartsuitFrameCache.AreTrackerCurvesSampled)
			{
				AddCurveToActionOptions curveOptions = new AddCurveToActionOptions
				{
					animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
					liveAction = this,
					recordingAction = recordingAction,
					component = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>(),
					samplingRate = _solverSSPComponent?.GetHardwareRate() ?? DEFAULT_FALLBACK_SAMPLING_RATE
				};
				smartsuitFrameCache.CreateTrackerCurves(curveOptions);
			}
		}

		/// <summary>
		/// Needs both Newtons and the solver suit. It builds a recording action whose first
		/// animatable targets the paired Newton, adds the live suit reference, and prepares the
		/// cache at the solver suit's hardware rate.
		/// </summary>
		protected override void PrepareRecordingFrameCacheInternal()
		{
			if(!HasNewtons()) { return; }

			if (solverSSPRootEntity == null) { return; }

			CreateRecordingAction();
			recordingAction.animatables[0].SetTarget(pairedNewtonReference.component.animatableComponent);
			recordingAction.AddReference(liveTargetReferenceKey, liveTargetReference.component);

			//Set up whole clip recording anim curves.
			recordingFrameCache = new SmartsuitProFrameCache(GetLiveNewton(), _solverSSPComponent);

			AddCurveToActionOptions curveOptions = new AddCurveToActionOptions
			{
				animatableComponent = liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
				liveAction = this,
				recordingAction = recordingAction,
				component = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>(),
				samplingRate = _solverSSPComponent?.GetHardwareRate() ?? DEFAULT_FALLBACK_SAMPLING_RATE
			};
			recordingFrameCache.TryPrepareRecordingCurvesCache(curveOptions);
		}

		/// <summary>
		/// After the base succeeds, it binds the recorded suit constraint to the Newton path under
		/// the main key and the sensor path under "SmartSuitPro" at reference index 1. It also
		/// changes a locomotion EngineVersion of 0 to 2.
		/// </summary>
		public override bool StartRecording(TimeLong timeStamp)
		{
			if (!base.StartRecording(timeStamp)){ return false; }
			
			var similator = recordingAction.GetFirstConstraintByType<SmartsuitProConstraint>();
			string newtonComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
			string sensorComponentPath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartsuitProComponent));
			similator.SetComponentReference(newtonComponentPath, MAIN_TARGET_REFERENCE_KEY);
			similator.SetComponentReference(1, sensorComponentPath, "SmartSuitPro");
			var locomotion = recordingAction.GetFirstConstraintByType<LocomotionConstraint>();
			if (locomotion.EngineVersion == 0)
				locomotion.EngineVersion = 2;
			locomotion.SetComponentReference(newtonComponentPath, MAIN_TARGET_REFERENCE_KEY);

			if(solverSSPRootEntity != null)
			{
				AddCalibrationKeys(recordingAction, null);
			}

			//Record sensor body position 
			var locomotionComponent = GetLiveNewton().locomotionComponent;
			// Captures the locomotion state at the start of the take.
			// ApplyRecordedActionIntoANewLayerAction hands it to one actor clip and then clears
			// it.
			_sensorBodyModelRuntimeData = locomotionComponent.StoreSimulationState(TimeLong.zero);
			_simulationBodyModelPosition = GetLiveNewton().humanoidComponent.GetBoneEntity(HumanBodyBone.Hips).transform.position;

			// Set last, so a solver thread stalled in DoProcessInputFrames resumes only after
			// constraints, calibration keys and the captured state are in place.
			_recordingReadyEvent.Set();

			return true;
		}
		
		/// <summary>
		/// Waits up to 500 ms for the loop to go idle, then up to 5000 ms for the solver to signal
		/// that recording ended.
		/// </summary>
		public override void StopRecording()
		{
			//if our solver thread is in process of dataEvent.WaitOne(10);
			SolverWait();
			RecordingFinishWait();
			//if event didn't signaled then our thread is dead or naughty
			//we need to set signal callback
			if (isRecording)
			{
				// If the flag is still set, the solver thread is asked to stop by itself and is
				// given up to 2000 ms more.
				ForceSolverRecordingStop();
				RecordingFinishWait(2000);
			}

			//fail safe when no frame is receive from the SSP
			//to help locomotion constraint find protagonist.Humanoid
			if (recordingFrameCache.AreCurvesEmpty())
			{
				// When no hardware frame was recorded, the cache is rebuilt and the solver suit is
				// recorded once at time zero, so the take still holds curves.
				PrepareRecordingFrameCache();
				_logger.Warning($"[Smartsuit Live Action {name}] didn't receive any of hardware packets during recording");
				if(solverSSPRootEntity != null)
				{
					recordingFrameCache.RecordComponent(solverSSPRootEntity, TimeLong.zero);
				}
			}

			base.StopRecording();
		}
		#endregion

		#region Writing Into Takes

		/// <summary>
		/// Clones the recording constraints and curves into the new layer action. It adds colored
		/// curve shortcuts for the left and right foot-lock paths of the paired Newton.
		/// </summary>
		public override void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip, BaseTimeActionLayer layer, TimeAction newLayerAction, TimeLong recordingLength)
		{
			newLayerAction.CloneConstraints(recordingAction);
			newLayerAction.AddReference(liveTargetReferenceKey, liveTargetReference.component);

			NewtonComponent pairedNewton = pairedNewtonReference.component;
			pairedNewton.CopyFootLocksCurves(recordingAction);
			newLayerAction.MigrateCurves(recordingAction.fCurves, recordingLength);
			AnimatablePath leftFootLockPath = pairedNewton.footGaitAnalyzerComponent.GetLeftFootLockedPath(pairedNewton.animatableComponent);
			AnimatablePath rightLFootLockPath = pairedNewton.footGaitAnalyzerComponent.GetRightFootLockedPath(pairedNewton.animatableComponent);
			layer.curveShortcuts.Add(new CurveReference("Left Foot", MAIN_TARGET_REFERENCE_KEY, leftFootLockPath.ToString(),Color.blue));
			layer.curveShortcuts.Add(new CurveReference("Right Foot", MAIN_TARGET_REFERENCE_KEY, rightLFootLockPath.ToString(), Color.green));

			actorClip.sensorBodyModelRuntimeData = _sensorBodyModelRuntimeData;
			// Cleared after handing over, so a second take applied from the same recording gets no
			// runtime data.
			_sensorBodyModelRuntimeData = null;
		}
		#endregion

		#region Serialization, Disposing
		/// <summary>
		/// Order matters: the paired reference must be deserialized before the listeners and live
		/// Newton are rebuilt. The input buffer is registered only for a non-empty deviceID, and
		/// the curves are then played at time zero.
		/// </summary>
		public override void Deserialize(IWorldOfEntities world)
		{
			base.Deserialize(world);
			pairedNewtonReference.Deserialize(world);
			AddNewtonReferenceListeners();
			PrepareLiveNewton();
			_isCalibrated = true;

			//deserialized SimulatedSensorHubAction (this) doesn't have a reference to input frame buffer, since deviceID is there for the pair action
			if(deviceID.Length > 0)
				inputBuffer = (world as World).RegisterHubFrameBuffer<SmartsuitProFrameBuffer>(JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, deviceID);
			SolverDeserialize();
		}

		private void AddNewtonReferenceListeners()
		{
			// Paired with RemoveNewtonReferenceListeners in Dispose. Both the constructor and
			// Deserialize add it, and each call adds one more subscription.
			pairedNewtonReference.onValueChange += PairedNewtonReferenceOnValueChange;
		}

		private void RemoveNewtonReferenceListeners()
		{
			pairedNewtonReference.onValueChange -= PairedNewtonReferenceOnValueChange;
		}

		/// <summary>
		/// For a null Newton it unsubscribes the profile event and detaches the main target
		/// reference. Otherwise it retargets that reference to the new animatable, subscribes to
		/// profile changes, and copies lengths to the live Newton, resetting it to the origin.
		/// </summary>
		private void PairedNewtonReferenceOnValueChange(object sender, NewtonComponent newton)
		{
			if (newton == null)
			{
				//this is needed else world.Clear will strip the real components, and actions won't have any components inside.
				BaseAnimatableReference animatableReference = FindReference(MAIN_TARGET_REFERENCE_KEY);
				if (animatableReference != null)
				{
					if (animatableReference.target.component != null)
					{
						NewtonComponent newtonComponent = animatableReference.target.component.entity.GetComponent<NewtonComponent>();
						if(newtonComponent.actorProfileComponent != null)
						{
							newtonComponent.actorProfileComponent.onApplyProfileToSkeleton -= OnPairedNewtonApplyProfileToSkeletonEvent;
						}
						animatableReference.SetTarget(null);
					}
				}

				return;
			}

			var animatable = newton?.animatableComponent;
			if (animatable != null)
			{
				FindReference(MAIN_TARGET_REFERENCE_KEY).target.component = animatable;
			}
			else
			{
				_logger.Information("Animatable was not found with Newton: {newtonName}", newton.FriendlyName);
			}

			//Subscribe to profile updates
			if(newton?.actorProfileComponent != null)
			{
				// Keeps the live Newton's bone lengths in step whenever the paired actor's profile
				// is reapplied.
				newton.actorProfileComponent.onApplyProfileToSkeleton += OnPairedNewtonApplyProfileToSkeletonEvent;
			}

			if (pairedNewtonReference.component != null && liveNewtonReference.component != null)
			{
				newton?.actorProfileComponent?.CopyLengthsToNewton(liveNewtonReference.component);
				liveNewtonReference.component.ResetPosition(Vector3.Zero);
			}

			// Forces UpdatePairedSSPComponent on the solver thread to look the paired suit up
			// again for the new Newton.
			_pairedSSPComponent = null;
		}

		/// <summary>
		/// Called when the paired NewtonComponent gets a new profile to apply to the skeleton, so that the solver entities match the paired entities
		/// </summary>
		private void OnPairedNewtonApplyProfileToSkeletonEvent(object sender, Entity e)
		{
			// The sender is cast directly, so the event must come from an ActorProfileComponent.
			ActorProfileComponent profile = (ActorProfileComponent) sender;
			if(profile != null && liveNewtonReference.component != null)
			{
				profile.CopyLengthsToNewton(liveNewtonReference.component);
			}
		}


		/// <summary>
		/// Stops and frees the solver state before removing the listener.
		/// </summary>
		public override void Dispose()
		{
			KillSolver();
			RemoveNewtonReferenceListeners();
		}

		public override void ResolveDependencies(IWorldOfEntities world)
		{
			base.ResolveDependencies(world);
			// A persisted live Newton reference is dropped because the live Newton is recreated at
			// runtime and inserted by InitializeSolverSSPEntities.
			if(FindReference(LIVE_NEWTON_KEY) != null)
			{
				RemoveReference(LIVE_NEWTON_KEY);
			}
		}
		#endregion

		#region Pair/Detach Overrides

		public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
		{
		}

		/// <summary>
		/// Stores the paired Newton and pauses simulation for an unpaired ghost. It disables the
		/// treadmill constraint when present, then appends the property path and the Newton guid to
		/// bundledCommands, which must not be null.
		/// </summary>
		public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2, BaseClip clip,
										BaseLiveInputComponent liveInputComponent, NewtonComponent newtonComponent, List<object> bundledCommands)
		{
			//freeze it here, but also in Solver
			pairedNewtonReference.component = newtonComponent;
			// The same ghost test turns the locomotion, toe-bend and humanoid-retargeting
			// constraints on or off below.
			_isSimulationPaused = newtonComponent.IsUnpairedLiveInputGhost();

			// Locomotion constraint
			var locomotionConstraint = GetFirstConstraintByType<LocomotionConstraint>();
			if (locomotionConstraint != null)
			{
				locomotionConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}
			// Treadmill constraint
			var treadmillConstraint = GetFirstConstraintByType<TreadmillConstraint>();
			if (treadmillConstraint != null)
			{
				treadmillConstraint.isConstraintActive = false;
			}
			// ToeBend constraint
			var toeBendConstraint = GetFirstConstraintByType<ToeBendConstraint>();
			if (toeBendConstraint != null)
			{
				toeBendConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}
			// HumanoidRetargeting constraint
			var humanoidRetargetingConstraint = GetFirstConstraintByType<HumanoidRetargetingConstraint>();
			if(humanoidRetargetingConstraint != null)
			{
				humanoidRetargetingConstraint.isConstraintActive = !newtonComponent.IsUnpairedLiveInputGhost();
			}

			var actionID = ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedNewtonReference));
			bundledCommands.Add(actionID);
			bundledCommands.Add(new[] { newtonComponent.guid.ToString() });
		}

		#endregion

		#region Solver, Runtime Stuff

		/// <summary>
		/// Set from the first frame buffer or by Deserialize. SolverLoop sets it to null when it
		/// exits, and the next SolverAddFrame assigns it again.
		/// </summary>
		[IgnoreMember]
		public SmartsuitProFrameBuffer inputBuffer { get; private set; }

		/// <summary>
		/// Root of the private solver suit. While it is null, SolverAddFrame builds it from the
		/// next frame.
		/// </summary>
		[IgnoreMember]
		public Entity solverSSPRootEntity { get; private set; }

		[IgnoreMember]
		public AnimatableComponent solverSSPAnimatable { get; private set; }

		/// <summary>
		/// Drops every solver suit reference; afterwards the next incoming frame rebuilds them.
		/// </summary>
		private void FreeSolverSSPEntities()
		{
			_solverSSPWorld = null;
			solverSSPRootEntity = null;
			solverSSPAnimatable = null;
			_solverAnimatables = null;
			_solverSSPReference = null;
		}

		/// <summary>
		/// Loads a new Newton world, takes its first root entity as the live Newton, and stores the
		/// NewtonComponent found under it.
		/// </summary>
		public void PrepareLiveNewton()
		{
			var world = EntityFactory.LoadNewtonWorld(false);
			var newton = world.RootEntities[0];
			newton.Rename("liveNewton");
			liveNewtonReference.component = newton.GetComponentInChildren<NewtonComponent>();
		}

		/// <summary>
		/// Loop condition of SolverLoop, initially true. KillSolver clears it, and the loop still
		/// drains any frames left in the buffer and interpolator.
		/// </summary>
		[IgnoreMember]
		private bool _isProcessing = true;

		/// <summary>
		/// Blocks new input, stops the loop flag and waits up to 500 ms for idle before releasing
		/// the Newton, the solver entities and the recording cache.
		/// </summary>
		private void KillSolver()
		{
			shouldBlockInputSolveProcessing = true;

			_isProcessing = false;
			//if our solver thread is in process of dataEvent.WaitOne(10);
			SolverWait();
			liveNewtonReference.component = null;
			FreeSolverSSPEntities();
			FreeRecordingFrameCache();
		}
		/// <summary>
		/// Copies the live suit's calibration into the solver suit and builds the solver animatable
		/// array. For example, [A0, A1, A2] becomes [A0, LiveNewton, A1, A2], and then the entry
		/// whose key matches the live target is replaced with the solver suit. At least two
		/// animatables are required.
		/// </summary>
		internal bool InitializeSolverSSPEntities()
		{
			_solverSSPComponent = solverSSPRootEntity.GetComponent<SmartsuitProComponent>();
			var live = liveTargetReference.component.entity.GetComponent<SmartsuitProComponent>();
			_solverSSPComponent.CopyCalibrationValuesFrom(live);

			if(animatables.Count <= 1)
			{
				_logger.Error($@"{nameof(SmartsuitProLiveAction)} doesn't have an expected list of animatables!");
				return false;
			}

			// We want live Newton added as well. For both smartsuit and eventual glove.
			_solverAnimatables = new BaseAnimatableReference[animatables.Count + 1];
			_solverAnimatables[0] = animatables[0];
			_solverAnimatables[1] = new AnimatableReferenceKey(LIVE_NEWTON_KEY, liveNewtonReference.component.animatableComponent);
			for (int i = 1; i < animatables.Count; i++)
			{
				_solverAnimatables[i + 1] = animatables[i];
			}

			// We want to override Animatable Reference for smartsuit so that it belongs to the solver SensorHubRoot.
			_solverSSPReference = new AnimatableReference(liveTargetReferenceKey, solverSSPAnimatable);
			int index = Array.FindIndex(_solverAnimatables, (e) => { return e.GetKey() == liveTargetReferenceKey; });
			if(index < 0)
			{
				_logger.Error($@"{nameof(SmartsuitProLiveAction)} animatables doesn't have reference to solver SSP!");
				return false;
			}
			// Constraints using this array write into the solver suit instead of the live suit
			// entity.
			_solverAnimatables[index] = _solverSSPReference;
			return true;
		}
		[IgnoreMember]
		private Entities.Persistence.World _solverSSPWorld;
		
		/// <summary>
		/// Solver-side suit component; its boost mode picks the solver period and its hardware rate
		/// sets the curve sampling.
		/// </summary>
		[IgnoreMember]
		private SmartsuitProComponent _solverSSPComponent;
		/// <summary>
		/// Paired suit, resolved lazily on the solver thread and reset to null whenever the paired
		/// Newton changes.
		/// </summary>
		[IgnoreMember]
		private SmartsuitProComponent _pairedSSPComponent;

		/// <summary>
		/// Queues the frame for the solver; when the receiver is not live it also updates straight
		/// from the latest frame. It returns true in every case.
		/// </summary>
		public override bool InputDataReceived(LiveInputFrameBuffer sensorHubFrameBuffer)
		{
			base.InputDataReceived(sensorHubFrameBuffer);
			SolverAddFrame(sensorHubFrameBuffer as SmartsuitProFrameBuffer);
			
			if (IsDataReceiverLive() == false)
			{
				OnUpdateFromLatestLiveFrame();
			}

			return true;
		}
		/// <summary>
		/// Solver view of the animatables, built by InitializeSolverSSPEntities and cleared by
		/// FreeSolverSSPEntities.
		/// </summary>
		[IgnoreMember]
		BaseAnimatableReference[] _solverAnimatables;
		[IgnoreMember]
		AnimatableReference _solverSSPReference;

		/// <summary>
		/// Returns at once while input is blocked. When no solver thread is running it builds the
		/// solver suit from this buffer if missing, and starts the thread only once both Newtons
		/// and the suit exist.
		/// </summary>
		private void SolverAddFrame(SmartsuitProFrameBuffer sensorHubFrameBuffer)
		{
			if (shouldBlockInputSolveProcessing)
			{
				return;
			}
			if (_isProcessing == false || _solverThread == null || _solverThread.IsAlive == false)
			{
				if (solverSSPRootEntity == null)
				{
					CreateInternalSSPEntitiesForSolver(sensorHubFrameBuffer);
					// These need to be created before we prepare solver thread.
					// We assume Smartsuit input will come on addFrame. This is too slow/late to prepare for solver thread.
					inputBuffer = sensorHubFrameBuffer;
				}

				// We need to Solve constraints here (SmartsuitProSolverConstraint) since we don't know what deviceID will be sent.
				// We can only then later initialize the Component for SmartsuitProActor. Else created from scratch.
				// To compare device SN.
								
				if(HasNewtons() && solverSSPRootEntity != null)
				{
					// The buffer is stored before the thread starts because SolverLoop reads
					// inputBuffer in its loop condition.
					inputBuffer = sensorHubFrameBuffer;
					_isProcessing = true;
					// This should not trigger multiple times if we have multiple frames that
					// have not been accepted.
					if (_solverThread == null || _solverThread.IsAlive == false)
					{
						_solverThread = new Thread(() => SolverLoop());
						_solverThread.IsBackground = true;

						_solverThread.Start();
					}
				}
			}

			// Empty is reset before data is signaled, so a SolverWait caller waits until the loop
			// has drained this frame.
			_emptyEvent.Reset();
			_dataEvent.Set();
		}

		/// <summary>
		/// Names the solver suit from the first frame's product ID plus "Paired", gives it its own
		/// World, and applies that frame to create its components. If initialization fails,
		/// everything is freed and false is returned.
		/// </summary>
		private bool CreateInternalSSPEntitiesForSolver(SmartsuitProFrameBuffer sensorHubFrameBuffer)
		{
			var firsSensorHubFrame = sensorHubFrameBuffer.GetLatestLiveFrameTyped();
			string name = $@"{SmartsuitProFrameToWorldUpdater.ConvertSuitIDToSuitName(firsSensorHubFrame.UserProductID)}Paired";

			solverSSPRootEntity = EntityFactory.CreateAnimatableEntityWithTransform(name);

			_solverSSPWorld = new World();
			_solverSSPWorld.AddEntityAsRoot(solverSSPRootEntity);
			//Merge input frame
			new SmartsuitProFrameToWorldUpdater().UpdateFrameToWorld(solverSSPRootEntity, firsSensorHubFrame, null);
			solverSSPAnimatable = solverSSPRootEntity.GetComponentInChildren<AnimatableComponent>();
			_solverSSPComponent = solverSSPRootEntity.GetComponentInChildren<SmartsuitProComponent>();

			if (!InitializeSolverSSPEntities())
			{
				FreeSolverSSPEntities();
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Same start rule as SolverAddFrame, but it creates no entities and needs inputBuffer
		/// already set. It does not signal _dataEvent, so the new loop waits up to 10 ms per pass
		/// for data.
		/// </summary>
		public void TryToRunSolver()
		{
			if (shouldBlockInputSolveProcessing)
			{
				return;
			}
			if (_isProcessing == false || _solverThread == null || _solverThread.IsAlive == false)
			{
				bool haveLiveNewton = liveNewtonReference.component != null;
				bool gotPairedNewton = pairedNewtonReference.component != null;
				if (haveLiveNewton && gotPairedNewton && solverSSPRootEntity != null &&
					inputBuffer != null)
				{
					_isProcessing = true;
					// This should not trigger multiple times if we have multiple frames that
					// have not been accepted.
					if (_solverThread == null || _solverThread.IsAlive == false)
					{
						_solverThread = new Thread(() => SolverLoop());
						_solverThread.IsBackground = true;
						_solverThread.Start();
					}
				}
			}
		}

		/// <summary>
		/// Waits up to 500 ms for the loop's idle signal. Because the handle auto-resets, each
		/// signal releases one waiter.
		/// </summary>
		public void SolverWait()
		{
			if(!_emptyEvent.WaitOne(500))
			{
				_logger.Warning("[SSP Live Action] action {name} didn't receive the empty signal!", name);
			}
		}

		/// <summary>
		/// Waits for the solver thread to signal that recording stopped, with a timeout in
		/// milliseconds. A call made during the Recording phase only logs a warning.
		/// </summary>
		public void RecordingFinishWait(int waitTime = 5000)
		{
			if (recordingPhase == RecordingPhase.Recording)
			{
				_logger.Warning("[SSP Live Action] the method must be called when we are about to stop, {name}!", name);
			}
			_recordingEvent.WaitOne(waitTime);
		}

		/// <summary>
		/// Only raises the flag; the solver thread clears it and completes the stop either while
		/// processing frames or while idle.
		/// </summary>
		public void ForceSolverRecordingStop()
		{
			if (isRecording)
			{
				_logger.Error($@"[SSP Live Action] We are going to force recording stop {name}");
				_forceRecordingStop = true;
			}
		}
		/// <summary>
		/// Converter shared by all instances and created lazily by the first merge call.
		/// </summary>
		private static SmartsuitProFrameToWorldUpdater s_converter = null;

		/// <summary>
		/// Set for each incoming frame. The loop uses it only as a wake-up with a 10 ms timeout.
		/// </summary>
		[IgnoreMember]
		private readonly AutoResetEvent _dataEvent = new AutoResetEvent(false);
		/// <summary>
		/// Set by the loop each idle pass and reset on new data; SolverWait consumes it.
		/// </summary>
		[IgnoreMember]
		private readonly AutoResetEvent _emptyEvent = new AutoResetEvent(false);
		/// <summary>
		/// Signals that the solver finished a recording. It is reset when recording starts and set
		/// on a normal or forced stop.
		/// </summary>
		[IgnoreMember]
		private readonly AutoResetEvent _recordingEvent = new AutoResetEvent(false);

		/// <summary>
		/// Raised by ForceSolverRecordingStop and cleared by the solver thread.
		/// </summary>
		[IgnoreMember]
		private bool _forceRecordingStop;

		/// <summary>
		/// Keeps running while the flag is set, the buffer has data, or the interpolator still
		/// holds frames. It ends at once if either Newton is gone. With no new data it drains the
		/// interpolator, finishes any forced stop, signals idle and waits up to 10 ms. With data it
		/// processes the frames, solves, and reviews the budget when not recording.
		/// </summary>
		private void SolverLoop()
		{
			_emptyEvent.Reset();
			//we need thread safe object
			SensorHubFrameQueueInterpolator frameQueueInterpolator = new ();
			//only our thread can mutate anim, don't aks to wait for dataEvent, else we will lost suprise stops
			while(_isProcessing || inputBuffer.IsDataReady() || !frameQueueInterpolator.IsQueueEmpty())
			{
				//Double check that it wasn't zeroed out from destroying the paired newton
				if(!HasNewtons())
				{
					// The main thread may clear either Newton at any time, so this check runs on
					// every pass.
					_isProcessing = false;
					return;
				}

				UpdatePairedSSPComponent();

				if (inputBuffer.IsDataReady() == false)
				{
					if(!frameQueueInterpolator.IsQueueEmpty())
					{
						DoSolverSteps(frameQueueInterpolator, isRecording);
					}

					// Idle path for a forced stop: no new packets arrive, so the forced stop has to be
					// completed here or StopRecording would wait on _recordingEvent until its timeout.
					if(_forceRecordingStop)
					{
						// Completes a forced stop when no packets arrive, since the frame path
						// below would never see the flag.
						_forceRecordingStop = false;
						//just stop touching recordingFrameCache
						//both this thread and StopRecording() will firstly subscribe to this wait
						_recordingReadyEvent.Wait(1500);
						// Waits up to 1500 ms for StartRecording before leaving the recording
						// phase and releasing StopRecording.
						SetRecordingPhase(RecordingPhase.NoRecording);
						_recordingEvent.Set();
					}

					//wake up sensor hub freq calculator
					//wake up all our waiters
					_emptyEvent.Set();

					// The 10 ms timeout makes the loop poll even when no data event arrives.
					_dataEvent.WaitOne(10);
					continue;
				}

				//start recording asap,else we will lost initial pose
				bool localRecording = isRecording;
				//solve thread will watch isRecording to Signal Recording is started

				DoProcessInputFrames(frameQueueInterpolator, ref localRecording);

				// DoProcessInputFrames may switch localRecording on or off, so the solve uses the
				// updated value.
				DoSolverSteps(frameQueueInterpolator, localRecording);

				if(isBudgetPlanningEnable)
				{
					if(!localRecording)
						ReviewCurrentFrameBudgetSimple();
				}
			}
			// Cleared on exit; a restart depends on SolverAddFrame or Deserialize assigning a
			// buffer again.
			inputBuffer = null;
			
		}

		/// <summary>
		/// Runs on the solver thread and reads the paired Newton once into a local, because the
		/// main thread may null it meanwhile. It propagates the solver suit's Pro2 flag every pass.
		/// </summary>
		private void UpdatePairedSSPComponent()
		{
			bool success;
			//this is called from the solver thread. There can be a race condition with main thread in CheckConstraintsOnPair
			//where the main thread can set a null paired newton ref
			NewtonComponent newtonRef = pairedNewtonReference.component;
			if(_pairedSSPComponent == null && newtonRef != null)
			{
				success = newtonRef.TryGetPairedBodyCapture(out PairedSensorhubDevice<BaseLiveInputComponent> device, false);
				if (success)
				{
					_pairedSSPComponent = device?.device as SmartsuitProComponent;
				}
			}

			_pairedSSPComponent?.SetIsSmartsuitPro2(_solverSSPComponent.IsSmartsuitPro2);
		}

		/// <summary>
		/// Swaps the buffer's queues and walks the read queue. Each packet bumps _packetCounter,
		/// and with dataSkip 2 only even counts are processed: packets 1 to 4 keep 2 and 4.
		/// </summary>
		private void DoProcessInputFrames(SensorHubFrameQueueInterpolator solverFrames, ref bool localRecording)
		{
			inputBuffer.SwapQueues();
			TimeLong recordingTimeIndex = TimeLong.zero;
			int frameCount = inputBuffer.GetReadQueue().GetCount();
			for (int i = 0; i < frameCount; i++)
			{
				SensorHubFrame frame = inputBuffer.GetReadQueue().GetByIndex(i);
				TimeLong hardwareTimestamp = frame.TimeStamp;
				_packetCounter++;
				if (dataSkip <= 0 || _packetCounter % dataSkip == 0)
				{
					//Time to start the recording!
					if (recordingPhase == RecordingPhase.PendingStart)
					{
						//gently wait till our SIH frequency will be calculated/stabilized
						_recordingEvent.Reset();
						//Stall here so that we can play it back after the solvestep is done.
						_recordingReadyEvent.Wait(START_RECORDING_WAIT_TIME);
						// A pending start stalls here for StartRecording, then enters Recording
						// and rebases the interpolator on this frame, so the first recorded frame
						// is this packet.
						SetRecordingPhase(RecordingPhase.Recording);
						localRecording = true;
						//reset the interpolator state to fill sub frames and interpolate with new frame
						solverFrames.ReBase(recordingBaseTimestamp, frame);
					}

					bool refreshLastFrame = false;
					if (localRecording)
					{
						// Frames older than the recording base are clamped to zero and not
						// recorded as regular frames.
						recordingTimeIndex = hardwareTimestamp - recordingBaseTimestamp;
						if (recordingTimeIndex < TimeLong.zero)
						{
							recordingTimeIndex = TimeLong.zero;
							refreshLastFrame = true;
						}

						// Ends on a forced stop, or once a pending stop sees a frame past the
						// recording duration.
						if (_forceRecordingStop || ((recordingPhase == RecordingPhase.PendingStop) && (recordingTimeIndex > recordingDuration)))
						{
							_forceRecordingStop = false;
							localRecording = false;

							SetRecordingPhase(RecordingPhase.NoRecording);

							//final silent frame record
							double validDeltaTime = LastHardwareTimestamp.GetSecondsDouble() - recordingBaseTimestamp.GetSecondsDouble();

							// LastHardwareTimestamp still holds the previous frame here. Base 0 s,
							// previous 4.98 s, duration 5.0 s and current index 5.02 s give
							// (5.0-4.98)/(5.02-4.98) = 0.5, so a blended frame is written at
							// exactly the duration. A non-positive interval gives 0, and nothing
							// is written.
							double finalFraction = validDeltaTime > 0 ? (recordingDuration.GetSecondsDouble() - validDeltaTime) / (recordingTimeIndex.GetSecondsDouble() - validDeltaTime) : 0;
							if(finalFraction > 0)
							{
								recordingFrameCache.RecordFrame(solverSSPRootEntity, recordingDuration, frame, finalFraction);
							}

							//notify that recording stopped
							_recordingEvent.Set();
						}
					}

					//when Recording + Emulation are disabled we still wanna average realHardStep
					averageRealHardwareStep = Mathf.Lerp(
						averageRealHardwareStep, frame.TimeStamp.GetSeconds() - LastHardwareTimestamp.GetSeconds(), 0.5f);
					// Runs for every accepted packet. The step average weighs old and new equally,
					// so 0.010 and 0.020 give 0.015.
					LastHardwareTimestamp = hardwareTimestamp;
					LastSystemAlignedStamp = LastSystemTimestamp;

					//and last frame during the recording
					//recording frame and solver frame indexing are not the same!
					if (localRecording && !refreshLastFrame)
					{
						// The frame that ends recording is not written here, since localRecording
						// is already false; only the blended final frame above covers it.
						recordingFrameCache.RecordFrame(solverSSPRootEntity, recordingTimeIndex, frame, 1.0);
					}

					solverFrames.AddFrame(ref frame);

					// Counts accepted packets; DoSolverSteps solves only when this is a multiple
					// of emulationSkip.
					_emulationCounter++;
				}
			}
			
			// The live view is refreshed once per batch rather than once per packet.
			if (frameCount > 0)
			{
				OnUpdateFromLatestLiveFrame();
			}

		}

		/// <summary>
		/// Sets a 5 ms period in boost mode and 10 ms otherwise, then merges and solves each
		/// sub-step frame the interpolator yields.
		/// </summary>
		private void DoSolverSteps(SensorHubFrameQueueInterpolator solverFrames, bool localRecording)
		{
			Stopwatch sw = Stopwatch.StartNew();
			//process huge lag or freq mismatch, this will ensure we reproduce almost the real recording on a stablized base frequency (or use none deterministic extrapolation to fill the time gap)
			//hard limit for frame stepping to prevent editor freezes
			int stepCounter = 0;
			//boost frames
			solverFrames.SetPeriod(_solverSSPComponent.isInBoostMode ? SOLVER_TIMESTEP_200 : SOLVER_TIMESTEP_100);
			while (solverFrames.PullSubStepFrame())
			{
				//hard limit till the ms approximation will fix some time/frequency out of sync problem
				double solverElapsedTime = (double) sw.ElapsedTicks / Stopwatch.Frequency;
				// Caps a batch at 129 solved steps or 0.1 s of wall time, so a large backlog
				// cannot stall the thread.
				if (stepCounter > 128 || solverElapsedTime > 0.1)
				{
					break;
				}

				{
					TimeLong recordingTimeIndex = solverFrames.lastComputedFrame.TimeStamp;
					//Solver uses recording time stamp
					if (localRecording)
					{
						// While recording, constraints are evaluated at time relative to the
						// recording base; otherwise the raw hardware timestamp is used.
						recordingTimeIndex = solverFrames.lastComputedFrame.TimeStamp - recordingBaseTimestamp;
					}
				
					MergeInputFrameDirect(solverSSPRootEntity, solverFrames.lastComputedFrame);
					// The counter is fixed during a batch, so all sub-steps of a batch either
					// solve or skip together.
					if (emulationSkip == 0 || _emulationCounter % emulationSkip == 0)
					{
						SolveSmartsuitPro(recordingTimeIndex, solverFrames.GetPeriodTime(), localRecording);
						//to debug driven frequency for the GUI
						solverRate.Increment();
					}
					
				}

				stepCounter++;
			}
		}

		/// <summary>
		/// Pairs sensors by index across the two frames and blends them by fraction. The previous
		/// frame must list at least as many sensors, in the same order.
		/// </summary>
		public void MergeInputFrameDirect(Entity syncedRootEntity, BaseLiveInputFrame prevFrame, BaseLiveInputFrame nextFrame, Time timeStamp, float fraction)
		{
			if (s_converter == null)
			{
				s_converter = new SmartsuitProFrameToWorldUpdater();
			}
			var sensorHubComponent = syncedRootEntity.GetComponentInChildren<SensorHubComponent>();
			if(sensorHubComponent == null)
			{
				return;
			}

			SensorHubFrame prev = prevFrame as SensorHubFrame;
			SensorHubFrame next = nextFrame as SensorHubFrame;

			sensorHubComponent.timeStamp = next.TimeStamp;

			for (int i = 0, n = next.sensors.Length; i < n; i++)
			{
				var prevSensor = prev.sensors[i];
				ref var nextSensor = ref next.sensors[i];
				if (sensorHubComponent.TryGetMCUComponentForSensorType(nextSensor.addr, out var solverDeviceComponent))
				{
					s_converter.MapMCUToSensorComponent(solverDeviceComponent, prevSensor, nextSensor, fraction);
				}
			}
		}

		/// <summary>
		/// Applies each sensor of one frame to the matching MCU component by address; sensors with
		/// no matching component are ignored.
		/// </summary>
		public void MergeInputFrameDirect(Entity syncedRootEntity, SensorHubFrame frame)
		{
			if (s_converter == null)
			{
				s_converter = new SmartsuitProFrameToWorldUpdater();
			}
			var sensorHubComponent = syncedRootEntity.GetComponentInChildren<SensorHubComponent>();
			if(sensorHubComponent == null)
			{
				return;
			}

			sensorHubComponent.timeStamp = frame.TimeStamp;

			for (int i = 0, n = frame.sensors.Length; i < n; i++)
			{
				ref var nextSensor = ref frame.sensors[i];
				if (sensorHubComponent.TryGetMCUComponentForSensorType(nextSensor.addr, out var solverDeviceComponent))
				{
					s_converter.MapMCUToSensorComponent(solverDeviceComponent, ref nextSensor);
				}
			}
		}

		#endregion
		#region Frame Budget Management


		/// <summary>
		/// The solver runs only while both the live and the paired Newton exist.
		/// </summary>
		private bool HasNewtons()
		{
			var haveLive = liveNewtonReference.component != null;
			return  haveLive && (pairedNewtonReference.component != null);
		}
		[IgnoreMember]
		private int _packetCounter = 0;
		[IgnoreMember]
		private int _emulationCounter = 0;

		/// <summary>
		/// 0 processes every packet; a positive n processes one packet in n.
		/// </summary>
		[IgnoreMember]
		public int dataSkip = 0;
		/// <summary>
		/// 0 solves on every accepted packet; a positive n solves on one in n.
		/// </summary>
		[IgnoreMember]
		public int emulationSkip = 0;

		/// <summary>
		/// In the background half the packets are taken and one in four of those is solved, so
		/// roughly one packet in eight drives the solver. In the foreground nothing is skipped.
		/// </summary>
		private void ReviewCurrentFrameBudgetSimple()
		{
			if (IsInBackground)
			{
				dataSkip = 2;
				emulationSkip = 4;
				return;
			}
			else
			{
				dataSkip = 0;
				emulationSkip = 0;
			}

			//data skip so that we still run the solvers but skip part of the signals
			//emu skip is skipping solver completely
			//background app
		}

		/// <summary>
		/// Compares frameTime with the current plan's budget. An overrun above 1 ms counts toward
		/// moving the plan up; otherwise the count moves it down when above plan 0. The same
		/// counter serves both directions.
		/// </summary>
		private void ReviewCurrentFrameBudget(float frameTime)
		{
			//background app
			if (IsInBackground)
			{
				dataSkip = 2;
				emulationSkip = 4;
				return;
			}

			//we'll try to recover the framerate
			dataSkip = 0;

			float frameBudget = FRAME_BUDGET_FULL;
			switch(currentBudgetPlan)
			{
				case 0:
					frameBudget = FRAME_BUDGET_FULL;
					break;
				case 1:
					frameBudget = FRAME_BUDGET_HALF;
					break;
				case 2:
					frameBudget = FRAME_BUDGET_QUATER;
					break;
				case 3:
					frameBudget = FRAME_BUDGET_LOWEST;
					break;
			}

			//check is we wanna up or simplify the solver's feed
			float frameFishing = (frameTime - frameBudget);
			// At plan 1 the budget is 1/60 ≈ 0.0167 s, so a frame time of 0.020 s overruns by
			// 0.0033 s and counts.
			if (frameFishing > 0.001f) //1ms fishing
			{
				currentPlanChangeCounter++;
				
				if (currentPlanChangeCounter > HARDWARE_FREQUENCY_FULL)
				{
					//give chance for the PC to calm it-self
					currentPlanChangeCounter = 0;
					currentBudgetPlan++;
				}

				//save the app from the unsolvable budget

				if (currentBudgetPlan > 3)
				{
					// A plan past 3 is held at 4, and solving is marked as no longer real time.
					currentBudgetPlan = 4;
					solveInRealTime = false;
				}

			}
			else if (frameFishing < 0.001f && currentBudgetPlan > 0)
			{
				currentPlanChangeCounter++;
				
				if (currentPlanChangeCounter > HARDWARE_FREQUENCY_FULL)
				{
					//give chance for the PC to calm it-self
					currentPlanChangeCounter = 0;
					currentBudgetPlan--;
				}
			}

			dataSkip = 0;
			// Plans 1 and 2 thin out solves; plans 3 and 4 thin out packets instead, taking every
			// second or third.
			switch (currentBudgetPlan)
			{
				case 1:
					emulationSkip = 2;
					break;
				case 2:
					emulationSkip = 3;
					break;
				case 3: //slow mode, 2 packet buffer
					emulationSkip = 0;
					dataSkip = 2;//every even, seems perfect for 60HZ
					break;
				case 4: //play with dataSkip
					emulationSkip = 0;
					dataSkip = 3;
					break;
				default:
					emulationSkip = 0;
					break;
			}

		}

		#endregion

		#region Exposed Gizmos
		/// <summary>
		/// Returns a one-element array holding the tracker's text form.
		/// </summary>
		public string[] GetSolveOperationTimeInfo()
		{
			var result = new string[1];
			result[0] = $"{solveTotalTime}";

			return result;
		}

		public void ResetTimers()
		{
			solveTotalTime.Reset();
		}

		#endregion
		/// <summary>
		/// Sub-step periods for the interpolator: 10 ms normally and 5 ms in boost mode.
		/// </summary>
		private static TimeLong SOLVER_TIMESTEP_100 = new TimeLong(seconds: 0.01);
		private static TimeLong SOLVER_TIMESTEP_150 = new TimeLong(seconds: 0.0066);
		private static TimeLong SOLVER_TIMESTEP_200 = new TimeLong(seconds: 0.005);
		/// <summary>
		/// Resets the clip pass of every animatable, then plays the live target's curves at time
		/// zero under a lock on this instance.
		/// </summary>
		private void SolverDeserialize()
		{
			animatables.ForEach(a => ResetClipPass(a));
			lock (this)
			{
				PlayCurvesPass(Time.zero, BlendMethod.replace, FindReference(liveTargetReferenceKey));
			}
		}
		/// <summary>
		/// Runs the suit constraint first, then gait and locomotion playback, then the locomotion
		/// constraint, all on the solver view of the animatables. Only in the foreground is the
		/// live humanoid copied into the paired Newton's pose processor.
		/// </summary>
		private void SolveSmartsuitPro(TimeLong currentTime, TimeLong deltaTime, bool localRecording)
		{
			solveTotalTime.Start();

			_options.time = currentTime;

			//we run UpdateTransform inside Execute
			var smartsuitConstraint = GetFirstConstraintByType(typeof(SmartsuitProConstraint)) as SmartsuitProConstraint;
			// The suit constraint updates transforms inside Execute, so the simulations that
			// follow read the solved pose.
			smartsuitConstraint.Execute(_solverAnimatables, _options);
			PlaySimulations(_solverAnimatables, currentTime, deltaTime, localRecording);
			//LocomotionConstraint
			var locomotionConstraint = GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
			locomotionConstraint.Execute(_solverAnimatables, _options);

			if (IsInBackground == false && pairedNewtonReference.component != null)
			{
				var poseProcessor = pairedNewtonReference.component.PoseProcessor;
				var liveHumanoid = liveNewtonReference.component.humanoidComponent;
				poseProcessor.CopyTransformComponentsToHiPose(liveHumanoid);
			}

			solveTotalTime.Stop();
		}

		/// <summary>
		/// Applies pending transform changes on the paired Newton, then evaluates the remaining
		/// deferred constraints. It leaves out the suit and locomotion constraints because the
		/// solver thread already runs them, and returns true even without a paired Newton.
		/// </summary>
		public override bool DirectDataAssignment(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time)
		{
			//Pull from the animatable and assign directly to the paired newton
			NewtonComponent newtonComponent = pairedNewtonReference.component;
			if(newtonComponent != null)
			{
				//Make sure that we can copy the changed Transform Components
				_options.time = time;
				newtonComponent.PoseProcessor.ApplyChangesToTransformComponentsForced();

				//Run the constraints that are applied deeper in the layer stack if they need it
				List<TimeConstraintContainer> constraintsToRun = constraints.containers.FindAll(x => !x.constraint.ApplyInLayerImmediately && x.constraint.GetType() != typeof(SmartsuitProConstraint) && x.constraint.GetType() != typeof(LocomotionConstraint));
				foreach(TimeConstraintContainer constraintContainer in constraintsToRun)
				{
					constraintContainer?.Evaluate(animatables, _options);
				}
			}
			return true;
		}
	}
}
