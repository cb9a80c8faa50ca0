using Entities.Abstractions.Helper;
using Entities.Animation.Actions.LiveActions;
using Entities.Persistence;
using EntityTypes;
using Serilog;
using System.Collections.Generic;
using System.Diagnostics;
using MessagePack;

namespace Entities.Helper
{
    /// <summary>
    /// This class reads out the selected source of time and provides the recording duration
    /// </summary>
    public abstract class RecordingDurationProvider
    {
        /// <summary>
        /// Start and stop times of a single live action, measured by system clock and by hardware clock
        /// </summary>
        protected class LiveActionTimeInfo
        {
            public TimeLong systemStartTime;
            public TimeLong hardwareStartTime;

            public TimeLong systemStopTime;
            public TimeLong hardwareStopTime;

            public TimeLong systemTimeDuration { get { return systemStopTime - systemStartTime; } }
            public TimeLong hardwareTimeDuration { get { return hardwareStopTime - hardwareStartTime; } }

            public LiveActionTimeInfo(TimeLong systemStartTime, TimeLong hardwareStartTime)
            {
                this.systemStartTime = systemStartTime;
                this.hardwareStartTime = hardwareStartTime;
            }

            public void SetStopTimes(TimeLong systemStopTime, TimeLong hardwareStopTime)
            {
                this.systemStopTime = systemStopTime;
                this.hardwareStopTime = hardwareStopTime;
            }
        }

        /// <summary>
        /// Start Time for the recording, that is saved into the save file
        /// </summary>
        public TimeLong referenceStartTime { get; protected set; }

        /// <summary>
        /// Stop Time for the recording, that is saved into the save file
        /// </summary>
        public TimeLong referenceStopTime { get; protected set; }

        /// <summary>
        /// Duration of the recoring, calculated from <see cref="referenceStartTime"/> and <see cref="referenceStopTime"/>
        /// </summary>
        public TimeLong duration { get; protected set; } = TimeLong.zero;

        /// <summary>
        /// This is the Start Time of whatever time source is used
        /// </summary>
        public long recordingSystemStart { get; private set; }

        /// <summary>
        /// Start and stop times of every registered live action
        /// </summary>
        protected readonly Dictionary<BaseLiveAction, LiveActionTimeInfo> actionTimes;

        private readonly ILogger _logger;

        protected RecordingDurationProvider()
        {
            duration = TimeLong.zero;
            actionTimes = new Dictionary<BaseLiveAction, LiveActionTimeInfo>();
            referenceStartTime = TimeLong.zero;
            referenceStopTime = TimeLong.zero;
            _logger = Logger.GetLogger<RecordingDurationProvider>();
        }

        /// <summary>
        /// Provides start time for live actions by reading the time right after the action was registered
        /// </summary>
        public void RegisterLiveActionStart(BaseLiveAction liveAction)
        {
            // A live action is registered only once per recording. A second call for the same
            // action is logged, and the first start time is kept.
            if (actionTimes.ContainsKey(liveAction))
            {
                _logger.Error($"[RecordingDurationProvider] liveAction {liveAction?.name ?? "empty"} is already has been added");
                return;
            }
            // Be Aware that convernting LastSystemTimestamp from ticks to seconds will lead to an inaccuracy
            LiveActionTimeInfo timeInfo = new LiveActionTimeInfo(new TimeLong((double)liveAction.LastSystemTimestamp / Stopwatch.Frequency), liveAction.LastHardwareTimestamp);
            actionTimes.Add(liveAction, timeInfo);
        }

        public virtual void StartRecording(World world, TimeLong referenceStartTime)
        {
            // The start time is taken in raw ticks and converted only at stop. This lets the
            // system-clock duration come from a single subtraction of two ticks.
            recordingSystemStart = Stopwatch.GetTimestamp();
            this.referenceStartTime = referenceStartTime;
            // Clearing here means live actions are registered after StartRecording. Anything
            // registered earlier is dropped.
            actionTimes.Clear();
        }

        public virtual void StopRecording(TimeLong referenceStopTime)
        {
            this.referenceStopTime = referenceStopTime;

            //Calculate stop times of all pending live actions.
            foreach (KeyValuePair<BaseLiveAction, LiveActionTimeInfo> kvp in actionTimes)
            {
                BaseLiveAction liveAction = kvp.Key;
                LiveActionTimeInfo timeInfo = kvp.Value;

                // Be Aware that convernting LastSystemTimestamp from ticks to seconds will lead to an inaccuracy
                var systemStopTime = (double)liveAction.LastSystemTimestamp / Stopwatch.Frequency;
                timeInfo.SetStopTimes(new TimeLong(systemStopTime), liveAction.LastHardwareTimestamp);
            }
        }

        public override string ToString()
        {
            return duration.ToString();
        }
    }

    /// <summary>
    /// This class reads out the system clock for duration calculation.
    /// Adapted to various recording settings.
    /// </summary>
    public class RecordingDurationSystemTime : RecordingDurationProvider
    {
        public RecordingDurationSystemTime() : base() { }

        public override void StopRecording(TimeLong referenceStopTime)
        {
            //Calculate stop times of all pending live actions
            base.StopRecording(referenceStopTime);

            //Start calculate max duration
            if (referenceStopTime > TimeLong.zero)
            {
                //The StopTime of the current Recording was set manually from the user
                duration = referenceStopTime - referenceStartTime;
            }
            else
            {
                //read current System time and calculate time offset
                long systemStopTime = Stopwatch.GetTimestamp();//work in tics here
                // Example: a start of 1,000,000 ticks and a stop of 31,000,000 ticks at 10,000,000
                // ticks per second gives a duration of 3 s.
                duration = new TimeLong((double)(systemStopTime - recordingSystemStart) / Stopwatch.Frequency);
            }

            // The stop time is rewritten from start plus duration, so both stay consistent even
            // when the clock path was used.
            this.referenceStopTime = referenceStartTime + duration;
        }
    }
}
