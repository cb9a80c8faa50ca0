/*
 * Tracks a foot's contact phase one IMU sample at a time. Each Update call feeds gyro X into one
 * peak detector and acceleration magnitude into another. It records the timestamps of peaks, zero
 * crossings and strong rotation in per-instance fields, then uses those times to move the phase
 * between Idle and Stance. Reset clears the phase, flags and both peak detectors, and Cancel marks
 * the run canceled. The private Abort raises OnAborted before resetting. ValueTracker reports the
 * current phase as a number scaled by a third.
 */
using System;
using EntityMathematics.Extensions;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// Outcome carried by OnCompleted: which detector fired, the start and end times of the event,
    /// and an optional metadata map that is null unless supplied.
    /// </summary>
    public record DetectorResult(string DetectorId, float StartTime, float EndTime, System.Collections.Generic.IDictionary<string, object> Meta = null);
    public class ToeContactDetector : IContactDetector
    {
        public string Id { get; }
        public DetectorStatus Status { get; private set; }  

        private readonly float _accelStrikeThreshold;
        private readonly float _gyroPeakThreshold;
        private readonly float _stanceAccelVariance;
        private readonly float _maxStrikeWindow;
        private readonly float _maxToeOffWindow;

        /// <summary>
        /// Timestamp at which Update last changed _phase. It is compared with each sample's
        /// timestamp to measure how long the phase has lasted, and Reset puts it back to 0.
        /// </summary>
        private float _phaseStartTime;
        private float _startTime;

        private bool _strikePeakSeen;
        private bool _toeOffPeakSeen;

        private readonly PeakDetector _gyroXPeakDetector;
        private readonly PeakDetector _accelMagPeakDetector;
        private ToeContactPhase _phase;

        public event Action<IContactDetector, DetectorResult> OnCompleted;
        public event Action<IContactDetector> OnAborted;

        /// <summary>
        /// The acceleration and gyro thresholds are stored and also passed to the two peak
        /// detectors; the stance variance and window limits are only stored. No Reset runs here, so
        /// _phase starts at Idle as the enum's default.
        /// </summary>
        public ToeContactDetector(string id, float accelStrikeThreshold = 2.0f, float gyroPeakThreshold = 40f,
                                  float stanceAccelVariance = 1f, float maxStrikeWindow = 0.15f, float maxToeOffWindow = 0.2f)
        {
            Id = id;
            _accelStrikeThreshold = accelStrikeThreshold;
            _gyroPeakThreshold = gyroPeakThreshold;
            _stanceAccelVariance = stanceAccelVariance;
            _maxStrikeWindow = maxStrikeWindow;
            _maxToeOffWindow = maxToeOffWindow;

            // These peak detectors take a threshold, a minimum time between peaks in seconds and a
            // smoothing window in samples.
            _gyroXPeakDetector = new PeakDetector(gyroPeakThreshold, minInterval: 0.03f, smoothingWindow: 2);
            _accelMagPeakDetector = new PeakDetector(accelStrikeThreshold, minInterval: 0.03f, smoothingWindow: 3);
        }

        /// <summary>
        /// Returns to Idle and clears both peak detectors. The lastSeen timestamps below keep their
        /// values, so a sample after Reset still compares against times recorded before it.
        /// </summary>
        public void Reset()
        {
            Status = DetectorStatus.Idle;
            _phase = ToeContactPhase.Idle;
            _strikePeakSeen = false;
            _toeOffPeakSeen = false;
            _phaseStartTime = 0f;
            _startTime = 0f;
            _gyroXPeakDetector.Reset();
            _accelMagPeakDetector.Reset();
        }

        /// <summary>
        /// Timestamps of the most recent events Update has seen, or -1 before any. Update refreshes
        /// each one on every sample that shows its event.
        /// </summary>
        float lastSeenGyroPeak = -1;
        float lastSeenAccelPeak = -1;
        float lastSeenAccelLittlePeak = -1;
        float lastseenGyroZero = -1;
        float lastseenGyroZeroDown= -1;
        float lastseenGyroHighMax= -1;
        float lastseenReleased = -1;
        float lastseenStance = -1;
        private readonly float _stanceGyroThreshold = 0.5f;
        private readonly float _stanceInitWindow = 0.2f;

        float _gyroXPeakDetectorThreshold()
        {
            return _gyroPeakThreshold;
        }
        float _accelMagPeakDetectorThreshold()
        {
            return _accelStrikeThreshold;
        }

        public void Cancel()
        {
            // A completed or already canceled detector stays as it is; any other status, Aborted
            // included, becomes Canceled. Unlike Abort, no event is raised and no reset is done.
            if (Status == DetectorStatus.Completed || Status == DetectorStatus.Canceled) return;

            Status = DetectorStatus.Canceled;
            _phase = ToeContactPhase.Aborted;
        }

        /// <summary>
        /// Casts the phase to its enum position and divides by 3, so Idle gives 0, Stance (position
        /// 3) gives 1 and Aborted (position 7) about 2.33.
        /// </summary>
        public float ValueTracker()
        {
            int currentPhase = (int)_phase;
            return currentPhase / 3f;
        }

        public void Update(float accelX, float accelY, float accelZ, float gyroX, float gyroY, float gyroZ, float timestamp)
        {
            var accelMag = MathF.Sqrt(accelX * accelX + accelY * accelY + accelZ * accelZ);
            var gyroMag = MathF.Sqrt(gyroX * gyroX + gyroY * gyroY + gyroZ * gyroZ);
            var gyroZPeakResult = _gyroXPeakDetector.Update(gyroX, timestamp);
            var accelMagPeakResult = _accelMagPeakDetector.Update(accelMag, timestamp);
            // These magnitude gates apply on top of the detectors' own thresholds: an acceleration
            // peak counts only above 1.15, and a gyro peak only when the full rotation magnitude
            // exceeds 1.5.
            if (accelMagPeakResult.Peak != PeakType.None && accelMag > 1.15f)
            {
                lastSeenAccelPeak = timestamp;
            }
            if(gyroZPeakResult.Peak != PeakType.None && gyroMag > 1.5f)
            {
                lastSeenGyroPeak = timestamp;
            }
            // Upward and downward zero crossings of gyro X are kept in separate timestamps.
            switch (gyroZPeakResult.ZeroCrossing) 
            {
                case ZeroCrossingType.NegativeToPositive:
                    lastseenGyroZero = timestamp;
                    break;
                case ZeroCrossingType.PositiveToNegative:
                    lastseenGyroZeroDown = timestamp;
                    break;
                default:
                    break;
            }
            // Any rotation over 0.5 in magnitude refreshes this time; the Idle case treats more
            // than half a second without it as no motion.
            if (gyroMag > 0.5f)
            {
                lastseenGyroHighMax = timestamp;
            }

            float timeSinceSeenAccelPattern = timestamp - lastSeenAccelPeak;
            float timeSinceLastGyroHighMax = timestamp - lastseenGyroHighMax;
            float timeSinceUpdatedPhase = timestamp - _phaseStartTime;
            // True only when an acceleration peak was recorded on this very sample, because only
            // then is the difference exactly 0. Example: a peak at t = 1.20 gives 0 at 1.20, but
            // at 1.21 it gives 0.01 and this is false.
            var neverseenBigAccelPattern = timeSinceSeenAccelPattern == 0;
            switch (_phase)
            {
                case ToeContactPhase.Idle:
                    // Both checks run in turn; if both hold, the second sets the same phase and
                    // start time again. Example: with the phase started at 0 and the last strong
                    // rotation at 0.05, a sample at 0.6 gives 0.55 > 0.5 and enters Stance.
                    if (timeSinceUpdatedPhase > 0.1f && neverseenBigAccelPattern)
                    {
                        _phase = ToeContactPhase.Stance; // We are in a stable period directly after setting the foot down; recalibrate to prevent error propegation
                        _phaseStartTime = timestamp;
                    }
                    if (timeSinceLastGyroHighMax > 0.5) // if no big increase in gyro for a while
                    {
                        _phase = ToeContactPhase.Stance; // We need to recalibrate because we have no data to compare to
                        _phaseStartTime = timestamp;
                    }
                    break;
                case ToeContactPhase.Stance:
                    // Stance returns to Idle under the same condition that lets Idle enter it:
                    // more than 0.1 s in the phase plus a peak on this sample. Update leaves all
                    // other phases unchanged.
                    if (timeSinceUpdatedPhase > 0.1f && neverseenBigAccelPattern)
                    {
                        _phase = ToeContactPhase.Idle;
                        _phaseStartTime = timestamp;
                    }
                    break;
                default:
                    break;
            }
            return;
        }

        /// <summary>
        /// OnAborted is raised while Status is still Aborted, and then Reset sets it back to Idle.
        /// Handlers therefore see the aborted state, while later readers see Idle.
        /// </summary>
        private void Abort(float time)
        {
            Status = DetectorStatus.Aborted;
            _phase = ToeContactPhase.Aborted;
            OnAborted?.Invoke(this);
            Reset();
        }

        /// <summary>
        /// Order matters, because ValueTracker uses each member's position.
        /// </summary>
        public enum ToeContactPhase
        {
            Idle,
            ToeStrikeCandidate,
            ToeStrikePeakProgress,
            Stance,
            ToeOffCandidate,
            ToeOffPeakProgress,
            Complete,
            Aborted
        }
    }
}
