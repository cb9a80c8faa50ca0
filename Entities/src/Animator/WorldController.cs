/*
 * Drives a world's animation time from a periodic clock. On each tick, the current time comes
 * either from a stopwatch while recording, or from the tick delta scaled by a playback speed,
 * wrapped or clamped to the play range. That range is read by the min and max properties from the
 * world's active clip. The world is then played back at that time whenever it says an update is
 * due, and listeners are told about world and time changes; non-looping playback stops at the end.
 * Navigation, play, pause, record and stop change the same state from outside the tick.
 * TimeUpdateEventArgs carries the time and playing state to listeners.
 */
using Entities.Persistence;
using Entities.Animator;
using Entities.Animation.ClipPlayer;
using Entities.Helper.Clock;
using EntityMathematics;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using EntityTypes;
using Serilog;

namespace Entities.Animator
{
    public class TimeUpdateEventArgs : EventArgs
    {
        public TimeLong currentTime;
        public bool isPlaying { get; private set; }

        public TimeUpdateEventArgs(TimeLong currentTime, bool isPlaying)
        {
            this.currentTime = currentTime;
            this.isPlaying = isPlaying;
        }
    }

    public class WorldAnimatorController : IDisposable
    {
        public const float PLAYBACK_SPEED_DEFAULT = 1.0f;

        /// <summary>
        /// The setter snaps speeds to this table, which runs from 1/16 to 16 times.
        /// </summary>
        public static readonly float[] s_allowedSpeedMultipliers =
            {1 / 16.0f, 1 / 8.0f, 1 / 4.0f, 1 / 2.0f, 1.0f, 2.0f, 4.0f, 8.0f, 16.0f};

        /// <summary>
        /// When true, the constructors replace the default threaded clock with an AsyncClock.
        /// </summary>
        public static bool ForceSingleThread { get; set; } = false;

        public event EventHandler onTimeChange;
        public event EventHandler<TimeUpdateEventArgs> onTimeUpdated;
        public event EventHandler onWorldUpdated;
        public event EventHandler<float> onPlaybackSpeedMultiplierChanged;
        /// <summary>
        /// Raised by GoTo, frame steps, Play, Pause and TogglePlay unless IsInteractionSilent is
        /// true; clock-driven time changes raise onTimeUpdated instead.
        /// </summary>
        public event EventHandler<TimeUpdateEventArgs> OnInteraction;

        public bool IsInteractionSilent { get; set; } = false;

        public Persistence.World world { get; private set; }

        public bool isPlaying { get; private set; } = false;
        public bool isRecording { get; private set; } = false;

        public bool isLooping { get; private set; }= true;
        public bool isIdlingUpdate { get; set; } = true;

        public float normalizedTime { get; private set; }
        public TimeLong currentTime { get; private set; }

        public TimeFrameRate timeFrameRate { get; private set; } = new TimeFrameRate(TimeFrameRateMode.Fixed100, 100d);

        public float PlaybackSpeedMultiplier
        {
            get => _clock.playbackSpeedMultiplier;
            set
            {
                // A value missing from the table snaps to the closest entry. The comparison is
                // strict, so a tie goes to the later, larger entry: 0.3 becomes 0.25 and 3 becomes
                // 4.
                _clock.playbackSpeedMultiplier = s_allowedSpeedMultipliers.Contains(value) ? value : s_allowedSpeedMultipliers.Aggregate((x, y) => Math.Abs(x - value) < Math.Abs(y - value) ? x : y);
                onPlaybackSpeedMultiplierChanged?.Invoke(this, _clock.playbackSpeedMultiplier);
            }
        }

        /// <summary>
        /// Static, so every instance reads and writes one logger, and the last constructor to run
        /// sets it for all of them.
        /// </summary>
        private static ILogger s_logger;

        private ILogger _logger
        {
            get => s_logger;
            set => s_logger = value;
        }

        /// <summary>
        /// Ticks reach this controller only after OnClockTick is subscribed, which the world
        /// constructor and SetClock do.
        /// </summary>
        private IClock _clock = new ThreadClock();

        private TimeLong _startRecordingLocalTime = TimeLong.zero;
        private long _startRecordingSystemTime;
        private bool _lastIsPlaying;
        /// <summary>
        /// Starts at maxTime so that the first tick counts as a time change.
        /// </summary>
        private TimeLong _lastTime = TimeLong.maxTime;

        #region Constructors

        public WorldAnimatorController(ILogger logger)
        {
            _logger = logger;
        }

        public WorldAnimatorController() : this(Abstractions.Helper.Logger.GetLogger<WorldAnimatorController>())
        {
            // With no world yet, these setters only raise onTimeChange. This constructor neither
            // subscribes to nor starts the clock, so no ticks arrive until SetClock is called.
            minTime = TimeLong.zero;
            maxTime = new TimeLong(15d);

            if (ForceSingleThread) _clock = new AsyncClock();
            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;
        }

        public WorldAnimatorController(World world, bool setMinMaxToWholeRecording = true) : this(Abstractions.Helper.Logger.GetLogger<WorldAnimatorController>())
        {
            // The world is set before the clock starts, so the first tick already reads that
            // world's play range.
            SetWorld(world, setMinMaxToWholeRecording);

            if (ForceSingleThread) _clock = new AsyncClock();
            _clock.onClockTick += OnClockTick;
            _clock.Initialize(60);
            _clock.Start();

            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;
        }


        #endregion

        #region Public methods

        public void SetWorld(World world, bool setMinMaxToWholeRecording = true)
        {
            this.world = world;
            if (setMinMaxToWholeRecording)
            {
                SetMinMaxToWholeRecording();
            }
        }

        internal void SetMinMaxToWholeRecording()
        {
            // Does nothing without a world or an active clip.
            if (world != null && world.TryGetActiveClip(out IClipPlayer clip))
            {
                foreach (var track in clip.GetClips())
                {
                    // Set play range to tracks union
                    track.SetPlayRangeToLayersRange();
                }
            }
        }

        public void SetClock(IClock clock)
        {
            // The old clock is disposed but its tick handler is not removed here.
            _clock?.Dispose();
            _clock = clock;
            _clock.onClockTick += OnClockTick;
            _clock.Initialize(60);
            _clock.Start();

            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;

            // Compares the exact type, so a subclass of SyncClock keeps looping.
            if (isLooping && clock.GetType() == typeof(SyncClock))
            {
                isLooping = false;
                _logger.Warning("[WorldAnimatorController] - Setting SyncClock with looping will cause an infinite loop. Disabling loop");
            }
            if (ForceSingleThread)
            {
                _logger.Warning("[WorldAnimatorController] - You are overriding a clock while ForceSingle thread is true");
            }

        }

        public void SetFrameRate(TimeFrameRate frameRate)
        {
            timeFrameRate = frameRate;
        }

        public void SetLoop(bool value)
        {
            isLooping = value;
        }

        public void GoToNormalizedTime(float normalizedTime)
        {
            // For example, with a 2 s to 12 s range, 0.5 gives 7 s, while 1.5 would give 17 s and
            // is clamped to 12 s.
            GoTo(new TimeLong(GetDenormalizedTime(normalizedTime, minTime.GetSeconds(), maxTime.GetSeconds())));
        }
      
        // append: relative change to current time
        public void GoTo(TimeLong time, bool append = false)
        {
            // With append, time is an offset from the current time; the result is not clamped to
            // the play range.
            currentTime = append ? currentTime + time : time;

            UpdateNormalizedTime();
            // if it is not Silent then trigger OnInteraction
            if (IsInteractionSilent == false) OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        public void GoToFrame(int frames)
        {
            // The frame index is turned into a time using the frame rate's rate value, and is not
            // clamped.
            currentTime = new TimeLong(frames, timeFrameRate.rate);
            UpdateNormalizedTime();
            if (IsInteractionSilent == false) OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        public void GoToFirstFrame()
        {
            GoTo(minTime);
        }

        public void GoToLastFrame()
        {
            GoTo(maxTime);
        }

        public void GoToNextFrame()
        {
            // Past the last frame, looping wraps to the first frame; otherwise it stays on the
            // last.
            int frame = currentTime.GetFrame(timeFrameRate) + 1;
            if (frame > maxTime.GetFrame(timeFrameRate))
            {
                frame = isLooping ? minTime.GetFrame(timeFrameRate) : maxTime.GetFrame(timeFrameRate);
            }
            GoToFrame(frame);
        }

        public void GoToPreviousFrame()
        {
            // Before the first frame, looping wraps to the last frame; otherwise it stays on the
            // first.
            int frame = currentTime.GetFrame(timeFrameRate) - 1;
            if (frame < minTime.GetFrame(timeFrameRate))
            {
                frame = isLooping ? maxTime.GetFrame(timeFrameRate) : minTime.GetFrame(timeFrameRate);
            }
            GoToFrame(frame);
        }

        private void UpdateNormalizedTime()
        {
            normalizedTime = GetNormalizedTime(currentTime.GetSeconds(), minTime.GetSeconds(), maxTime.GetSeconds());
        }

        private static float GetNormalizedTime(float inputTime, float minTime, float maxTime)
        {
            // A zero-length range gives 0 instead of dividing by zero. The result is not clamped:
            // in a 2 s to 12 s range, 7 s gives 0.5 and 14 s gives 1.2.
            if (Math.Abs(maxTime - minTime) > float.Epsilon)
            {
                return (inputTime - minTime) / (maxTime - minTime);
            }
            else
            {
                return 0.0f;
            }
        }

        private static float GetDenormalizedTime(float normalizedTime, float minTime, float maxTime)
        {
            // Clamping keeps out-of-range fractions inside the play range.
            return Mathf.Clamp(normalizedTime * (maxTime - minTime) + minTime, minTime, maxTime);
        }

        private void AdvancePlaybackCurrentTime(float deltaTime)
        {
            // An empty or inverted range pins time to minTime, even while paused.
            if (maxTime > minTime)
            {
                if (isPlaying)
                {
                    // The delta is scaled by speed, so a 0.5 s tick at speed 2 advances 1 s.
                    currentTime += deltaTime * PlaybackSpeedMultiplier;
                    if (isLooping)
                    {
                        if (currentTime < minTime)
                        {
                            // Whole range lengths are added or removed until time is back in
                            // range; minTime and maxTime are re-read from the clip on each access.
                            // For a 0 to 10 s range, 11.5 becomes 1.5 and -3 becomes 7.
                            while (currentTime < minTime)
                                currentTime += maxTime - minTime;
                        }
                        else if (currentTime > maxTime)
                        {
                            while (currentTime > maxTime)
                                currentTime -= maxTime - minTime;
                        }
                    }
                    else
                    {
                        if (currentTime < minTime)
                        {
                            // Without looping, time is clamped to the nearest bound.
                            currentTime = minTime;
                        }
                        else if (currentTime > maxTime)
                        {
                            currentTime = maxTime;
                        }
                    }
                }
            }
            else
            {
                currentTime = minTime;
            }
        }

        private void AdvanceRecordingCurrentTime()
        {
            // Update current time from elapsed recording time
            var recordingElapsedTime = ((double) (Stopwatch.GetTimestamp() - _startRecordingSystemTime)) / Stopwatch.Frequency;
            // Stopwatch ticks divided by Frequency give the seconds since Record was called, which
            // are added to the start timestamp; the speed multiplier does not apply while
            // recording.
            currentTime = _startRecordingLocalTime + new TimeLong(recordingElapsedTime);
        }

        private void OnClockTick(ClockInfo clockInfo)
        {
            if (isRecording)
            {
                AdvanceRecordingCurrentTime();
            }
            else
            {
                AdvancePlaybackCurrentTime(clockInfo.deltaTime);
            }
            
            // Update world if playing or isIdling is activated
            var hasTimeChanged = _lastTime != currentTime || !(_lastIsPlaying == isPlaying);
            // hasTimeChanged compares against the last announced time. _lastTime is updated only
            // when onTimeUpdated fires, so a change the world was not ready for stays pending on
            // later ticks.
            if (isIdlingUpdate || isPlaying)
            {
                // The world decides from the delta whether an update is due. onWorldUpdated fires
                // on every such update, but onTimeUpdated fires only when the time or the playing
                // state changed.
                if (world != null && world.IsTimeToUpdateWorld(clockInfo.deltaTime))
                {
                    world.PlaybackAtTime(currentTime);
                    onWorldUpdated?.Invoke(world, null);

                    if (hasTimeChanged)
                    {
                        onTimeUpdated?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
                        _lastTime = currentTime;
                        _lastIsPlaying = isPlaying;
                    }
                }
            }

            // update time from playback range
            if (!isLooping && currentTime >= maxTime && isPlaying)
            {
                // Non-looping playback that reaches the end stops and rewinds to minTime; the
                // rewind goes through GoTo, so OnInteraction fires unless silenced.
                StopPlayback();
            }
            
            if (hasTimeChanged)
            {
                // normalizedTime is only recomputed when the time or playing state differs from
                // what was last announced.
                UpdateNormalizedTime();
            }
        }

        /// <summary>
        /// <para>Start of the current animation clip. (0.0 if no clip). </para>
        /// </summary>
        public TimeLong minTime
        {
            get
            {
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip))
                {
                    // The start of the active clip's play range, or zero without a world or clip.
                    return clip.GetPlayRangeStartTime();
                }

                return TimeLong.zero;
            }
            set
            {
                // Setting changes only the first valid clip's range, but onTimeChange is raised
                // even when no clip was changed.
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip) && clip.HasClips())
                {
                    // Change play range in first valid clip
                    clip.GetFirstValidClip().playRange.SetStart(value);
                }
                // force update of time range
                onTimeChange?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// <para> End of the current animation clip. (15 seconds if no clip). </para>
        /// </summary>
        public TimeLong maxTime
        {
            get
            {
                // While recording, the end follows the current time, so the range grows with the
                // recording and never wraps.
                if (isRecording) return currentTime;
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip))
                {
                    return clip.GetPlayRangeEndTime();
                }

                // Without a world or clip, the end defaults to 15 s.
                return new TimeLong(15d);
            }
            set
            {
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip) && clip.HasClips())
                {
                    // Change play range in first valid clip
                    clip.GetFirstValidClip().playRange.SetEnd(value);
                }
                // force update of time range
                onTimeChange?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// <para>The duration of the current animation. (Read Only) </para>
        /// </summary>
        public float timeDuration
        {
            get
            {
                // Returns float.Epsilon rather than zero when there is no world or active clip.
                if (world == null || !world.TryGetActiveClip(out IClipPlayer clip)) return float.Epsilon;
                return clip.GetDuration();
            }
        }

        /// <summary>
        /// <para>The duration of the current animation, obtained from the content of layers (Read Only).</para>
        /// </summary>
        internal float duration
        {
            get
            {
                // Same fallback as timeDuration, but the length comes from the layers' content
                // instead of the clip's duration.
                if (world == null || !world.TryGetActiveClip(out IClipPlayer clip)) return float.Epsilon;
                return clip.GetLayersDuration();
            }
        }

        /// <summary>
        /// Play playback
        /// </summary>
        public void Play()
        {
            // At the end of a non-looping range the time rewinds first; otherwise the next tick's
            // end check would stop playback at once.
            if (!isLooping && currentTime == maxTime)
            {
                GoToFirstFrame();
            }

            isPlaying = true;
            // if it is not Silent then trigger OnInteraction
            if (IsInteractionSilent == false) OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        /// <summary>
        /// Start recording
        /// </summary>
        public async Task<bool> Record(TimeLong startTimestamp = default(TimeLong), string recordingClipName = null, object recordingContext = null)
        {
            // Stop recording before resuming
            if (isRecording)
            {
                // An active recording is finished first, using default arguments.
                await StopRecording();
            }
            isPlaying = false;
            // Start recording timer
            _startRecordingSystemTime = Stopwatch.GetTimestamp();
            // The stopwatch start is taken before awaiting the world, so recorded time counts from
            // this call. Until StartRecording completes, isRecording is still false and ticks
            // advance playback time instead.
            _startRecordingLocalTime = startTimestamp;
            // Attempt to start recording
            isRecording = await world.StartRecording(_startRecordingLocalTime, recordingClipName, recordingContext);
            return isRecording;
        }

        /// <summary>
        /// Toggle playback
        /// </summary>
        public void TogglePlay()
        {
            // Unlike Play, toggling does not rewind when sitting at the end of a non-looping
            // range.
            isPlaying = !isPlaying;
            // if it is not Silent then trigger OnInteraction
            if (IsInteractionSilent == false) OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        /// <summary>
        /// Pause playback
        /// </summary>
        public void Pause()
        {
            isPlaying = false;
            // if it is not Silent then trigger OnInteraction
            if (IsInteractionSilent == false) OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        /// <summary>
        /// To Dispose the WorldController
        /// </summary>
        public void Dispose()
        {
            // Unsubscribing before disposing keeps a late tick from reaching this controller.
            _clock.onClockTick -= OnClockTick;
            _clock.Dispose();
        }

        /// <summary>
        /// Stop playback and return to start frame
        /// </summary>
        public void StopPlayback()
        {
            if (isRecording)
            {
                throw new InvalidOperationException("Please use StopRecording when stopping a recording");
            }
            isPlaying = false;
            GoToFirstFrame();
        }

        /// <summary>
        /// Stop Recording playback at stopTimestamp
        /// </summary>
        public async Task<IClipPlayer> StopRecording(TimeLong stopTimestamp = default(TimeLong), IProgress<float> progress = null,
            bool canceled = false, bool setActiveClip = true)
        {
            if (!isRecording)
            {
                throw new InvalidOperationException("Please use StopPlayback when stopping a playback");
            }
            // Stop recording
            var clip = await world.StopRecording(stopTimestamp, progress, autoSubmit:true, canceled:canceled, setActiveClip:setActiveClip);
            // isRecording is cleared only after the world finishes, so if world.StopRecording
            // throws, the controller stays in recording mode.
            isRecording = false;
            GoToFirstFrame();
            return clip;
        }

        public void FireEvents()
        {
            // Events fire only while paused and while the world's pipeline is inactive, using the
            // current time.
            if (!isPlaying && world != null && world.RunningPipeline == World.Pipeline.Inactive)
            {
                world.FireCurrentEventQueue(currentTime);
            }
        }
        #endregion

    }
}
