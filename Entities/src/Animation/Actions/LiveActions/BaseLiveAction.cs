/*
 * Base class for live input device actions. It tracks a live target component, hardware and system
 * timestamps, and input and solver rate counters. It also runs a recording lifecycle that writes
 * device frames through a frame cache into a separate recording action. Device liveness arrives
 * through OnUpdateFromLatestLiveFrame or FireOnDataReceiverStateChangedEvent. When not recording,
 * these prepare the recording cache in the background when data starts and free it when data
 * stops. Recording runs in this order: PrepareToStartRecording, StartRecording, frames into the
 * cache, PrepareToStopRecording, StopRecording, ApplyRecordedActionIntoANewLayerAction, then
 * PostStopRecording. recordingAction and recordingFrameCache are guarded by frameCacheSync because
 * preparation also runs on thread-pool tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Exceptions;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Connection;
using Entities.Helper;
using Entities.Helper.Debugging;
using Serilog;
using EntityMathematics;
using Entities.Animation.AnimatablePaths;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;


namespace Entities.Animation.Actions.LiveActions
{
    /// <summary>
    /// The MessagePack Union keys 0 to 5 are the stored discriminators for the concrete subclasses,
    /// so renumbering them changes how existing serialized data is read back.
    /// </summary>
    [MessagePackObject(false)]
    [Union(0, typeof(GenericLiveAction))]
    [Union(1, typeof(SmartsuitProLiveAction))]
    [Union(2, typeof(SmartgloveLiveAction))]
    [Union(3, typeof(FaceCaptureLiveAction))]
    [Union(4, typeof(SkeletalLiveAction))]
    [Union(5, typeof(CoilProLiveAction))]
    public abstract class BaseLiveAction : TimeAction, IDisposable, IInputDevice
    {
        /// <summary>
        /// When set, OnUpdateFromLatestLiveFrame hands the liveness check to this poller instead of
        /// firing the data-receiver event directly.
        /// </summary>
        [IgnoreMember] 
        private LiveActionStatePoller _statePoller;
        
        /// <summary>
        /// When false, DirectDataAssignment returns false without playing any constraints.
        /// </summary>
        [IgnoreMember]
        public abstract bool HasDirectDataAssignment { get; }
        
        internal void AssignStatePoller(LiveActionStatePoller statePoller)
        {
            _statePoller = statePoller;
        }

        /// <summary>
        /// Holds the last state passed to FireOnDataReceiverStateChangedEvent.
        /// OnUpdateFromLatestLiveFrame reads it to decide whether liveness still has to be
        /// signalled.
        /// </summary>
        [IgnoreMember] 
        private bool _isDataReceiverLive = false;

        internal const int RECORDING_CACHE_WAIT_TIME = 3000;
        
        /// <summary>
        /// Resolved against the world in both ResolveDependencies and Deserialize, and read by
        /// recording, target lookup and the timestamp alignment.
        /// </summary>
        [Key("LiveTarget")]
        [ExposedProperty("Target")]
        public ComponentReference<AnimatableComponent> liveTargetReference { get; private set; }
            = new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Returned as targetReferenceKey, and used as the reference key when looking up the
        /// TimeStamp curve in IsRecordedActionNotEmpty.
        /// </summary>
        [Key("LiveTargetKey")] 
        public string liveTargetReferenceKey { get; set; } = "*MainTarget*";

        [Key("InputDeviceID")]
        protected string deviceID { get; set; } = "";

        [IgnoreMember]
        public float hardwareDataRate { get; protected set; } = 100;
        /// <summary>
        /// Defaults to one step of the default 100 Hz hardwareDataRate, so 1/100 s.
        /// </summary>
        [IgnoreMember]
        public float averageRealHardwareStep { get; internal set; } = 1 / 100f;

        /// <summary>
        /// Incremented for every input frame in InputDataReceived, and reset together with
        /// solverRate when the device stops sending while not recording.
        /// </summary>
        [IgnoreMember]
        public readonly SamplesCounter inputProcessRate = new SamplesCounter(100);

        [IgnoreMember]
        public readonly SamplesCounter solverRate = new SamplesCounter(100);

        public static bool USE_CONST_KEY_REDUCER { get; set; } = true;

        /// <summary>
        /// Hardware clock of the latest frame. It is the reference point for recordingBaseTimestamp
        /// and GetRecordingLocalTime.
        /// </summary>
        [IgnoreMember]
        public TimeLong LastHardwareTimestamp { get; internal set; } = TimeLong.zero;

        /// <summary>
        /// Set in PrepareToStartRecording as LastHardwareTimestamp plus the clamped system-time
        /// gap.
        /// </summary>
        [IgnoreMember]
        public TimeLong recordingBaseTimestamp { get; protected set; } = TimeLong.zero;
        
        /// <summary>
        /// Kept after recording stops, so StopRecording can hand it to the frame cache.
        /// </summary>
        [IgnoreMember]
        public TimeLong recordingDuration { get; private set; } = TimeLong.zero;

        /// <summary>
        /// Be aware of creating this variable with:
        /// Logger.GetCurrentClassLogger()
        /// If you have inherited class from this class those loggers will back to
        /// this class, so information will be lost.
        /// </summary>
        [IgnoreMember] 
        protected ILogger _logger { get; set; }

        /// <summary>
        /// The display name gets an " Action" suffix, so name "Face" becomes "Face Action". The
        /// plugin id is stored as ProductID.
        /// </summary>
        protected BaseLiveAction(string name, string deviceID, int pluginID, ILogger logger = null)
        {
            _logger = logger ?? Logger.GetLogger<BaseLiveAction>();

            this.name = name + " Action";
            this.deviceID = deviceID;
            ProductID = pluginID;
        }

        /// <summary>
        /// Deserialization path: only the logger is set here, and every keyed member is filled from
        /// the stored data.
        /// </summary>
        [SerializationConstructor]
        protected BaseLiveAction() { _logger = Logger.GetLogger<BaseLiveAction>(); }

        #region TimeAction overrides and overloads

        /// <summary>
        /// Redirects the base target key to the serialized live key, so the live target follows
        /// liveTargetReferenceKey.
        /// </summary>
        [IgnoreMember]
        public override string targetReferenceKey => liveTargetReferenceKey;
        
        #endregion
        
        #region IInputDevice implementation

        /// <summary>
        /// Serialized under "pluginID". Some subclasses restore a default after deserialization
        /// when it reads back as 0.
        /// </summary>
        [Key("pluginID")] public int ProductID { get; protected set; }
        [IgnoreMember] public string DeviceID => deviceID;
        [IgnoreMember] public virtual bool hasOwnSolver => false;
        [IgnoreMember] public bool shouldBlockInputSolveProcessing { get; protected set; }

        [IgnoreMember]
        public bool IsInBackground { get; private set; }

        /// <summary>
        /// Only stores the flag; nothing in this class reads IsInBackground.
        /// </summary>
        public void SetInBackgroundState(bool mode)
        {
            IsInBackground = mode;
        }

        [IgnoreMember]
        public override string TotalPath => SerializedPropertyChange.BuildPath("Action", PathSegment);
        [IgnoreMember]
        public long LastSystemTimestamp { get; internal set; } = 0;
        [IgnoreMember] 
        public long LastSystemAlignedStamp { get; internal set; } = 0;

        /// <summary>
        /// Converts the TimeLong to seconds and plays the constraints with replace blending onto
        /// the given animatables. It returns true only when the subclass supports direct
        /// assignment.
        /// </summary>
        public virtual bool DirectDataAssignment (ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time)
        {
            if (!HasDirectDataAssignment)
                return false;

            Time tptr = new Time(time.GetSeconds());
            BlendMethod bmptr = BlendMethod.replace;
            PlayConstraintsPass(animatables, tptr, bmptr, true);

            return true;
        }

        /// <summary>
        /// Reading this is true for every phase except NoRecording. Setting it to true always moves
        /// to PendingStart, and logs an error first if a recording phase is already active. Setting
        /// it to false moves to PendingStop only when a phase is active, and does nothing
        /// otherwise.
        /// </summary>
        [IgnoreMember]
        public bool isRecording
        {
            get => recordingPhase != RecordingPhase.NoRecording;
            set
            {
                if (value) // true
                {
                    if (recordingPhase != RecordingPhase.NoRecording)
                        _logger.Error("[BaseLiveAction " + this.name + "] change recording state while already recording!");
                    
                    SetRecordingPhase(RecordingPhase.PendingStart);
                }
                else // false
                {
                    if (recordingPhase != RecordingPhase.NoRecording)
                        SetRecordingPhase(RecordingPhase.PendingStop);
                }
            }
        }

        [IgnoreMember]
        internal RecordingPhase recordingPhase { get; private set; } = RecordingPhase.NoRecording;
        
        /// <summary>
        /// The only way recordingPhase changes. The isRecording setter covers the pending phases,
        /// and callers use this directly for Recording and NoRecording.
        /// </summary>
        internal void SetRecordingPhase(RecordingPhase phase)
        {
            recordingPhase = phase;
        }

        public enum RecordingPhase
        {
            NoRecording,
            PendingStart,
            Recording,
            PendingStop,
        }

        /// <summary>
        /// Time elapsed in hardware clock since the recording base. For example, a last hardware
        /// time of 12.5 s minus a base of 10 s gives 2.5 s.
        /// </summary>
        public TimeLong GetRecordingLocalTime()
        {
            return LastHardwareTimestamp - recordingBaseTimestamp;
        }

        /// <summary>
        /// Non-null only between cache preparation and FreeRecordingFrameCache. It is one of the
        /// three conditions checked by IsRecordingCacheReady.
        /// </summary>
        [IgnoreMember]
        public TimeAction recordingAction { get; private set; } = null;

        /// <summary>
        /// Always replaces any previous recording action with a new empty one, so call it only
        /// while holding frameCacheSync during preparation.
        /// </summary>
        protected void CreateRecordingAction()
        {
            recordingAction = new TimeAction();
        }

        /// <summary>
        /// Set by subclass preparation. FreeRecordingFrameCache frees its curves but keeps the
        /// object, so IsRecordingCacheReady also has to check allocation.
        /// </summary>
        [IgnoreMember]
        protected BaseLiveFrameCache recordingFrameCache { get; set; } = null;

        /// <summary>
        /// Resolves the live target after the base dependencies, so the target component is
        /// available to the recording and lookup methods.
        /// </summary>
        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);

            liveTargetReference.Deserialize(world);
        }

        /// <summary>
        /// Both this and GetSolverLiveEntity default to the live target's entity and return null
        /// when the target is not resolved. They are virtual so a subclass can return different
        /// entities.
        /// </summary>
        public virtual Entity GetSyncedLiveEntity()
        {
            return liveTargetReference.component?.entity;
        }

        public virtual Entity GetSolverLiveEntity()
        {
            return liveTargetReference.component?.entity;
        }

        /// <summary>
        /// Conduit4 and giants need to signal that they are getting data or have stopped.
        /// That is why we need to manually call this method from up above.
        ///
        /// This event is also called from actions auto triggered from TimeBasedList from time to time. (when device is lost/or comes up)
        /// </summary>
        public void FireOnDataReceiverStateChangedEvent(bool newState)
        {
            // Cache memory is only touched outside recording, so a drop-out in the middle of a
            // recording keeps the cache. The flag and the event below still update in every case.
            if (!isRecording)
            {
                if (!newState)
                {
                    // free up memory while device is not sending any data
                    FreeRecordingFrameCache();

                    inputProcessRate.Reset();
                    solverRate.Reset();
                }
                else // newState true
                {
                    // usage of fire and forget task is valid, each execution has own segment of codes to run
                    TaskHelper.FireAndForgetExecute(PrepareRecordingFrameCacheAsync());
                }
            }

            // Updated after the cache work, so listeners see the new state only after memory has
            // been freed or its preparation has been started.
            _isDataReceiverLive = newState;
            onDataReceiverLiveStateChanged?.Invoke(this, newState);
        }

        public event EventHandler<bool> onDataReceiverLiveStateChanged;

        public bool IsDataReceiverLive() => _isDataReceiverLive;

        public enum DataReceiverQuality
        {
            NO_DATA = 0,
            POOR = 1,
            NORMAL = 2,
            TURBO = 3
        }

        public DataReceiverQuality GetDataReceivingQuality()
        {
            return DataReceiverQuality.NO_DATA;
        }

        /// <summary>
        /// Stamps the system clock and counts the frame. Returning false leaves it to overrides to
        /// report that the frame was consumed.
        /// </summary>
        public virtual bool InputDataReceived(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            LastSystemTimestamp = Stopwatch.GetTimestamp();
            inputProcessRate.Increment();

            return false;
        }

        /// <summary>
        /// Runs on every frame, but only acts while the receiver is not yet marked live. After the
        /// first signal, later frames do nothing here.
        /// </summary>
        public virtual void OnUpdateFromLatestLiveFrame()
        {
            // if poller is not null we need to wake up async process
            if (!_isDataReceiverLive)
            {
                if(_statePoller != null)
                    _statePoller.RunSafeCheckForLiveAction(this);
                else
                    FireOnDataReceiverStateChangedEvent(true);
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Re-resolves the live target after base deserialization, the same as ResolveDependencies
        /// does.
        /// </summary>
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);

            liveTargetReference.Deserialize(world);
        }
        #endregion

        #region Recording related

        /// <summary>
        /// Returns false if cache was not completed willingly or there is
        /// some other problem, nothing to do with work in progress.
        /// </summary>
        public bool WaitForPreparingFrameCache()
        {
            // Taking the lock blocks until any running preparation, which holds the same lock, has
            // finished. The readiness check then reflects its result.
            lock(frameCacheSync)
                return IsRecordingCacheReady();
        }

        /// <summary>
        /// Ready means the recording action exists, the cache object exists and its curves are
        /// allocated. A freed or failed cache fails the last check.
        /// </summary>
        public bool IsRecordingCacheReady()
        {
            return recordingAction != null && recordingFrameCache != null && recordingFrameCache.IsCacheAllocated();
        }

        /// <summary>
        /// The first check avoids scheduling a task when the cache is already ready. With
        /// forceUpdateCache the cache is rebuilt anyway, as PostStopRecording requests.
        /// </summary>
        internal async Task PrepareRecordingFrameCacheAsync(bool forceUpdateCache = false)
        {
            lock(frameCacheSync)
                if (IsRecordingCacheReady() && !forceUpdateCache)
                    return;
            
            // prevent task switch deadlock with MainThreadSchedule scheduler
            await Task.Run(() =>
            {
                lock (frameCacheSync)
                {
                    // this is slow operation, task will be scheduled and
                    // work done in the task.
                    PrepareRecordingFrameCacheInternal();
                }
            });
        }

        /// <summary>
        /// Synchronous fallback used by StartRecording. It re-checks readiness under the lock so
        /// that a task that finished in the meantime is not repeated.
        /// </summary>
        internal void PrepareRecordingFrameCache()
        {
            lock (frameCacheSync)
            {
                // increase the chance to cache only once
                if (!IsRecordingCacheReady())
                    PrepareRecordingFrameCacheInternal();
            }
        }

        /// <summary>
        /// Called while frameCacheSync is held. Implementations set recordingAction and
        /// recordingFrameCache, and may leave them null when no target is available.
        /// </summary>
        protected abstract void PrepareRecordingFrameCacheInternal();

        /// <summary>
        /// Guards recordingAction and recordingFrameCache between caller threads and the Task.Run
        /// preparation. The lock is re-entrant, so preparation code can call
        /// FreeRecordingFrameCache.
        /// </summary>
        [IgnoreMember]
        protected readonly object frameCacheSync = new object(); 

        /// <summary>
        /// The subclass hook runs before recordingAction is cleared, so it can still see the
        /// recording state. Dropping recordingAction is enough to make IsRecordingCacheReady false.
        /// </summary>
        internal void FreeRecordingFrameCache()
        {
            lock (frameCacheSync)
            {
                OnFreeRecordingFrameCache();

                recordingAction = null;
                recordingFrameCache?.FreeCurvesCache();
            }
        }

        internal virtual void OnFreeRecordingFrameCache() { }

        /// <summary>
        /// Sync device time to ensure aligned timings animations values.
        /// TimeAssignment's CRITICAL
        /// 
        /// You should call this method before StartRecording.
        /// After that call StartRecording, which could fire a task to async land and
        /// we don't want TimeStamp change asynchronously.
        /// </summary>
        public virtual void PrepareToStartRecording(long systemTimeStamp)
        {
            // Gap in seconds between the given system stamp and the last aligned stamp. With
            // Stopwatch.Frequency of 10,000,000 and a difference of 5,000,000 ticks, the gap is
            // 0.5 s. With no aligned stamp yet (0), the gap is 0.
            double sinceLast = (systemTimeStamp - (LastSystemAlignedStamp > 0 ? LastSystemAlignedStamp : systemTimeStamp)) / ((double)Stopwatch.Frequency);
            // Limits the correction to one second either way, so a 3 s gap becomes 1 s.
            sinceLast = Mathf.Clamp(sinceLast, -1, 1);
            TimeLong advance = new TimeLong(sinceLast);
            recordingBaseTimestamp = LastHardwareTimestamp + advance;

            // this will ensure we have the same TimeStamp for recording that we have
            // on our device.
            if(liveTargetReference.component != null)
            {
                // The live input component on the target entity gets the same base timestamp, so
                // its recorded TimeStamp values start aligned with the device clock.
                var bodyCaptureComponent =
                    liveTargetReference.component.entity.GetComponentWithInterface<BaseLiveInputComponent>();

                if (bodyCaptureComponent != null)
                    bodyCaptureComponent.timeStamp = recordingBaseTimestamp;
            }

            // Must come last, after the timestamps are set; the phase becomes PendingStart.
            isRecording = true;
        }

        public virtual bool StartRecording(TimeLong timeStamp)
        {
            // Blocks on any preparation still running. If the cache is not ready afterwards, it is
            // prepared synchronously on this thread.
            if (!WaitForPreparingFrameCache())
            {
                _logger.Warning("[BaseLiveAction " + this.name + "] Recording Frame Cache is not ready for recording, let's do it now!");
                PrepareRecordingFrameCache();
            }

            // A cache that exists but failed to allocate aborts the recording. A null cache falls
            // through and is caught by the final return.
            if (recordingFrameCache != null && !recordingFrameCache.IsCacheAllocated())
                return false;

            // Copies this live action's constraints and animatables into the recording action, so
            // the recorded curves target the same references.
            recordingAction?.CloneConstraints(this);
            recordingAction?.CloneAnimatables(this);

            // Stores the solver entity's initial state at local time zero.
            recordingFrameCache?.RecordComponent(GetSolverLiveEntity(), TimeLong.zero);

            // Succeeds only when the target entity, the recording action and the cache all exist.
            return liveTargetReference.component?.entity != null && recordingAction != null && recordingFrameCache != null;
        }

        /// <summary>
        /// Has no null checks, so it needs a successful StartRecording and an existing target
        /// entity.
        /// </summary>
        public virtual void RecordInputFrameDirect(BaseLiveInputFrame frame, TimeLong timeStamp, double fraction = 1)
        {
            recordingFrameCache.RecordFrame(liveTargetReference.component.entity, timeStamp, frame, fraction);
        }

        /// <summary>
        /// Saves the duration before moving to PendingStop, so StopRecording can finish the cache
        /// with it.
        /// </summary>
        public virtual void PrepareToStopRecording(RecordingDurationProvider recordingDuration)
        {
            // this must be visible even after recording was stopped, this
            // way we know how long must be applied curves to the
            // new layer action
            this.recordingDuration = recordingDuration.duration;

            isRecording = false;
        }

        /// <summary>
        /// Any phase still active is forced to NoRecording with a warning. The cache is then
        /// finished with the duration saved by PrepareToStopRecording.
        /// </summary>
        public virtual void StopRecording()
        {
            if (isRecording)
            {
                _logger.Warning("[BaseLiveAction " + this.name + "] Recording must be finished on that stage! Probably packages not longer receiving, is it a test?!");
                SetRecordingPhase(RecordingPhase.NoRecording);
            }

            recordingFrameCache?.FinishRecording(recordingDuration);
        }

        /// <summary>
        /// Frees the finished cache, then forces a background rebuild so the next recording starts
        /// with a fresh one. Apply the recorded action before calling this, because freeing clears
        /// recordingAction.
        /// </summary>
        public virtual void PostStopRecording()
        {
            FreeRecordingFrameCache();
            // usage of fire and forget task is valid, each execution has own segment of codes to run
            TaskHelper.FireAndForgetExecute(PrepareRecordingFrameCacheAsync(true));
        }

        /// <summary>
        /// Also true right after cache preparation, since the recording action is created then, not
        /// only after a recording.
        /// </summary>
        public bool HasRecordedAction()
        {
            return recordingAction != null;
        }

        /// <summary>
        /// Without a live input component there is no TimeStamp curve to inspect, so the result is
        /// treated as not empty. Otherwise the TimeStamp curve must hold more than one key; a
        /// single key counts as empty.
        /// </summary>
        public virtual bool IsRecordedActionNotEmpty()
        {
            var timeStampComponent = liveTargetReference.component?.entity.GetComponentWithInterface<BaseLiveInputComponent>();
            if (timeStampComponent == null)
                return true;

            var path = liveTargetReference.component.GetPathForAnimationAttributeInComponent(timeStampComponent, "TimeStamp").ToString();
            // Refreshes the curve time ranges before the curve is fetched and its key count is
            // read.
            recordingAction?.fCurves.RequestTimeRangeUpdate();
            var curve = recordingAction?.GetFCurve(liveTargetReferenceKey, path);

            _logger.Information($"[BaseLiveAction {this.name}] recordingAction {this.recordingAction} and {curve}, {curve?.keyCount ?? 0}");

            return recordingAction != null && curve != null && curve.keyCount > 1;
        }

        /// <summary>
        /// Reads from recordingAction, so it must run before PostStopRecording or
        /// FreeRecordingFrameCache clears it. The curves are migrated to cover recordingLength.
        /// </summary>
        public virtual void ApplyRecordedActionIntoANewLayerAction(ActorClip actorClip, BaseTimeActionLayer layer, TimeAction newLayerAction, TimeLong recordingLength)
        {
            newLayerAction.CloneConstraints(recordingAction);
            newLayerAction.CloneAnimatables(recordingAction);
            newLayerAction.MigrateCurves(recordingAction.fCurves, recordingLength);
        }

        #endregion

        /// <summary>
        /// Returns null when no synced entity exists, or when that entity has no component
        /// implementing T.
        /// </summary>
        public T GetLiveInputComponent<T>() where T : BaseLiveInputComponent
        {
            var syncedLiveEntity = GetSyncedLiveEntity();
            if (syncedLiveEntity == null)
                return default;

            return syncedLiveEntity.GetComponentWithInterface<T>();
        }

        /// <summary>
        /// Keeps the base options and only marks the execution as live.
        /// </summary>
        public override BaseConstraint.ExecutionOptions GetExecutionOptions(Time timetype)
        {
            var options = base.GetExecutionOptions(timetype);
            options.isLive = true;
            return options;
        }

        public abstract void Dispose();

        /// <summary>
        /// Adds the device's constraints to this action. When bundledCommands is not null, it also
        /// appends a property path and the added values to it.
        /// </summary>
        public abstract void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands);

        /// <summary>
        /// Rewires existing constraints when devices are paired, and may throw
        /// PairInputDeviceException when the expected constraint is missing.
        /// </summary>
        public abstract void CheckConstraintsOnPair(
            string animatableKey, string animatableKey2, BaseClip clip, BaseLiveInputComponent liveInputComponent,
            NewtonComponent newtonComponent, List<object> bundledCommands);
    }
}
