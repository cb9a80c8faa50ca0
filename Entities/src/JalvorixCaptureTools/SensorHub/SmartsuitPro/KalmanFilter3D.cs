using System;
using System.Numerics;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// Constant-acceleration Kalman filter for the position and velocity of one suit sensor.
    /// The three axes share one model (same transition, noise and measurement), so one 2x2
    /// covariance over [position, velocity] serves all of them. Each prediction covers one sensor
    /// frame of SamplePeriod seconds: the measured acceleration (m/s²) drives the state, and the
    /// control velocity (the body model's velocity for that sensor) is then fused in as a velocity
    /// observation whose trust depends on the ControlMode. Update corrects the position towards a
    /// measured position (the sensor's place on the skeleton) with the variance set by SetSigma.
    /// </summary>
    public class KalmanFilter3D : ICloneable
    {
        public enum ControlMode
        {
            /// <summary>The sensor is locked (foot on the ground): the control velocity is trusted.</summary>
            Locked,
            /// <summary>The sensor moves freely: the acceleration leads, the control velocity only nudges.</summary>
            Unlocked
        }

        /// <summary>Duration of one prediction step: one suit frame at 100 Hz.</summary>
        public const double SamplePeriod = 0.01;

        private const double AccelerationNoise = 1.0;        // standard deviation of the acceleration input, m/s²
        private const double LockedVelocityVariance = 1e-4;  // (m/s)²
        private const double UnlockedVelocityVariance = 1.0; // (m/s)²
        private const double InitialPositionVariance = 1e-4; // m²
        private const double InitialVelocityVariance = 1e-2; // (m/s)²

        private Vector3 _position;
        private Vector3 _velocity;
        // Covariance [[p00, p01], [p10, p11]] over (position, velocity), shared by the three axes.
        private double _p00, _p01, _p10, _p11;
        private double _measurementVariance = 0.05;

        private KalmanFilter3D(Vector3 position)
        {
            _position = position;
            _velocity = Vector3.Zero;
            _p00 = InitialPositionVariance;
            _p11 = InitialVelocityVariance;
        }

        /// <summary>
        /// A filter at rest at the given position.
        /// </summary>
        public static KalmanFilter3D Create(Vector3 position)
        {
            return new KalmanFilter3D(position);
        }

        public Vector3 GetPosition() => _position;

        /// <summary>
        /// Moves the estimate without changing its velocity or uncertainty (a teleport of the body).
        /// </summary>
        public void SetPosition(Vector3 position) => _position = position;

        public Vector3 GetVelocity() => _velocity;

        /// <summary>
        /// Variance (m²) of the positions given to Update.
        /// </summary>
        public void SetSigma(double measurementVariance) => _measurementVariance = measurementVariance;

        /// <summary>
        /// Advances one frame with the acceleration, then fuses the control velocity: closely when
        /// Locked, loosely when Unlocked.
        /// </summary>
        public void PredictFlexible(Vector3 controlVelocity, Vector3 acceleration, ControlMode mode)
        {
            double dt = SamplePeriod;
            float fdt = (float)dt;

            // x' = F x + B a with F = [[1, dt], [0, 1]], B = [dt²/2, dt]
            _position += _velocity * fdt + acceleration * (0.5f * fdt * fdt);
            _velocity += acceleration * fdt;

            // P' = F P Fᵀ + Q, Q = σa² [[dt⁴/4, dt³/2], [dt³/2, dt²]]
            double p00 = _p00 + dt * (_p10 + _p01) + dt * dt * _p11;
            double p01 = _p01 + dt * _p11;
            double p10 = _p10 + dt * _p11;
            double p11 = _p11;
            double q = AccelerationNoise * AccelerationNoise;
            _p00 = p00 + q * dt * dt * dt * dt / 4.0;
            _p01 = p01 + q * dt * dt * dt / 2.0;
            _p10 = p10 + q * dt * dt * dt / 2.0;
            _p11 = p11 + q * dt * dt;

            // Velocity observation, H = [0, 1]
            double r = mode == ControlMode.Locked ? LockedVelocityVariance : UnlockedVelocityVariance;
            double s = _p11 + r;
            double k0 = _p01 / s;
            double k1 = _p11 / s;
            Vector3 innovation = controlVelocity - _velocity;
            _position += innovation * (float)k0;
            _velocity += innovation * (float)k1;

            // P = (I - K H) P
            double n00 = _p00 - k0 * _p10;
            double n01 = _p01 - k0 * _p11;
            double n10 = (1.0 - k1) * _p10;
            double n11 = (1.0 - k1) * _p11;
            _p00 = n00; _p01 = n01; _p10 = n10; _p11 = n11;
        }

        /// <summary>
        /// Corrects the estimate with a measured position, H = [1, 0].
        /// </summary>
        public void Update(Vector3 measuredPosition)
        {
            double s = _p00 + _measurementVariance;
            double k0 = _p00 / s;
            double k1 = _p10 / s;
            Vector3 innovation = measuredPosition - _position;
            _position += innovation * (float)k0;
            _velocity += innovation * (float)k1;

            double n00 = (1.0 - k0) * _p00;
            double n01 = (1.0 - k0) * _p01;
            double n10 = _p10 - k1 * _p00;
            double n11 = _p11 - k1 * _p01;
            _p00 = n00; _p01 = n01; _p10 = n10; _p11 = n11;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
