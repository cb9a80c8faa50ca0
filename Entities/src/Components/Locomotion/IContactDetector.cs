using System;

namespace Entities.Components.Locomotion
{
    public enum DetectorStatus
    {
        Idle,
        Completed,
        Canceled,
        Aborted
    }

    /// <summary>
    /// A detector that follows IMU samples of one foot and reports a finished contact
    /// (OnCompleted with its DetectorResult) or an aborted one (OnAborted).
    /// </summary>
    public interface IContactDetector
    {
        string Id { get; }
        DetectorStatus Status { get; }

        event Action<IContactDetector, DetectorResult> OnCompleted;
        event Action<IContactDetector> OnAborted;

        void Reset();
        void Cancel();
        void Update(float accelX, float accelY, float accelZ, float gyroX, float gyroY, float gyroZ, float timestamp);
    }
}
