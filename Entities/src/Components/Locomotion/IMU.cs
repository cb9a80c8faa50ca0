/*
 * Dead-reckons a foot-mounted IMU and judges where the foot pivots. ImuIntegrator.Update takes
 * body-frame acceleration in g and a gyro rate for each time step and integrates orientation. When
 * the sensor looks still, it snaps orientation to gravity and zeroes velocity; otherwise it
 * removes gravity and integrates velocity and position. The smoothed velocity, world gyro and
 * position feed EstimatePivotPoint and ClassifyPivot. ContactEvaluator reads an integrator that
 * its caller keeps updating and turns the impact level, contact timer and pivot class into a
 * contact decision.
 */
using Entities.Components.Locomotion;
using EntityMathematics;
using EntityMathematics.Extensions;
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using static Entities.Components.Locomotion.ImuIntegrator;
using static Entities.Components.Locomotion.ToeContactDetector;

namespace Entities.Components.Locomotion
{
    public class ImuIntegrator
    {
        private Quaternion _orientation = Quaternion.Identity;
        private Vector3 _velocity = Vector3.Zero;
        private Vector3 _position = Vector3.Zero;
        /// <summary>
        /// Seconds since the last still sample or forced contact; HasRecentContact counts anything
        /// under 2 s as recent.
        /// </summary>
        private float _timeSinceLastContact;

        private const float GravityMagnitude = 9.81f;
        private const float StaticGyroThreshold = 0.05f;
        private const float StaticAccelThreshold = 0.3f;
        private const float ContactTimeoutSeconds = 2.0f;
        private const float AccelSmoothingFactor = 0.8f; // 0 = no update, 1 = instant snap
        /// <summary>
        /// Velocity smoothing is slow: each step moves the output a tenth of the way toward the raw
        /// integrated velocity.
        /// </summary>
        private const float VelocitySmoothingFactor = 0.1f;
        private const float GyroSmoothingFactor = 0.1f;
        /// <summary>
        /// Gravity points along +Z in the world frame, the same axis that still samples are aligned
        /// to.
        /// </summary>
        private static readonly Vector3 WorldGravity = new(0, 0, GravityMagnitude);

        private Vector3 _filteredAccel = Vector3.Zero;
        private Vector3 _filteredVelocity = Vector3.Zero;
        private Vector3 _filterdGyro = Vector3.Zero;
        private Vector3 _lastGyroWorld = Vector3.Zero;

        public Quaternion Orientation => _orientation;

        public Vector3 AccelerationWorld => Vector3.Transform(_filteredAccel, _orientation);

        public Vector3 LastGyro => _filterdGyro;

        public Vector3 Velocity => _filteredVelocity;

        public Vector3 Position => _position;

        public bool HasRecentContact => _timeSinceLastContact < ContactTimeoutSeconds;
        public Vector3 WorldGyro => _lastGyroWorld;
        /// <summary>
        /// Order matters: orientation is integrated first so the still check can overwrite it, and
        /// the world gyro is computed last from the final orientation.
        /// </summary>
        public void Update(Vector3 accelBody, Vector3 gyroBody, float dt)
        {
            // Scales acceleration from g to m/s² so it can be checked against the 9.81 magnitude;
            // a still reading of (0,0,1) becomes (0,0,9.81).
            accelBody = accelBody * GravityMagnitude;
            // Integrate gyro
            _orientation = IntegrateGyro(_orientation, gyroBody, dt);

            // A still sample acts as a contact. Orientation is replaced with the shortest rotation
            // taking the measured gravity direction to +Z, which drops any rotation about Z
            // gathered by IntegrateGyro, and both velocities restart from zero. _filteredAccel is
            // not touched here and keeps its last moving value.
            if (IsStatic(accelBody, gyroBody))
            {
                // Align orientation so acceleration measured is in Z+
                Vector3 normAccel = Vector3.Normalize(accelBody);
                //The rotation needed to align the acceleration direction with world Z.
                Quaternion rotationToGravity = AlignVectors(normAccel, Vector3.UnitZ);
                _orientation = Quaternion.Normalize(rotationToGravity);
                _velocity = Vector3.Zero;
                _filteredVelocity = Vector3.Zero;
                _timeSinceLastContact = 0f;
            }
            else
            {
                _timeSinceLastContact += dt;

                // Remove gravity and integrate velocity
                Vector3 worldAccel = Vector3.Transform(accelBody, _orientation) - WorldGravity;
                // The raw worldAccel drives velocity, while its smoothed copy only feeds
                // AccelerationWorld. Position integrates the smoothed velocity, so it lags the raw
                // one.
                _filteredAccel = Vector3.Lerp(_filteredAccel, worldAccel, AccelSmoothingFactor);
                _velocity += worldAccel * dt;
                _filteredVelocity = Vector3.Lerp(_filteredVelocity, _velocity, VelocitySmoothingFactor);
                _position += _filteredVelocity * dt;
            }
            _filterdGyro = Vector3.Lerp(_filterdGyro, gyroBody, GyroSmoothingFactor);
            // The unsmoothed gyro is rotated into the world frame for pivot estimation.
            var right = Vector3.Transform(gyroBody, _orientation);
            _lastGyroWorld = right;
        }

        /// <summary>
        /// Expects acceleration already in m/s². Still means rotation under 0.05 and an
        /// acceleration magnitude within 0.3 of 9.81; for example, 9.6 passes and 9.4 does not.
        /// </summary>
        public bool IsStatic(Vector3 accelBody, Vector3 gyroBody)
        {
            var gyroMag = gyroBody.Length();
            var accelMag = accelBody.Length();
            return gyroMag < StaticGyroThreshold && MathF.Abs(accelMag - GravityMagnitude) < StaticAccelThreshold;
        }

        /// <summary>
        /// The rotation angle is rate magnitude times dt about the rate's axis; for example,
        /// (0,0,π) over 0.5 s gives a quarter turn about Z. Below 1e-6 the orientation is returned
        /// unchanged, which also avoids normalizing a zero vector.
        /// </summary>
        private static Quaternion IntegrateGyro(Quaternion current, Vector3 gyro, float dt)
        {
            float magnitude = gyro.Length() * dt;
            if (magnitude < 1e-6f) return current;

            Quaternion delta = Quaternion.CreateFromAxisAngle(Vector3.Normalize(gyro), magnitude);
            // Multiplying delta on the right applies the body-frame rotation before the current orientation.
            return Quaternion.Normalize(current * delta);
        }

        /// <summary>
        /// Builds the shortest-arc rotation in half-angle form: the cross product is the axis part,
        /// |from||to| + dot is the scalar part, and the result is normalized. Example: +X to +Z
        /// gives (0,-1,0,1)/√2, a quarter turn about -Y. A zero-length input returns identity.
        /// </summary>
        private static Quaternion AlignVectors(Vector3 from, Vector3 to)
        {
            // Rotates 'from' to align with 'to'
            Vector3 cross = Vector3.Cross(from, to);
            float dot = Vector3.Dot(from, to);
            float denom = (float)Math.Sqrt(from.LengthSquared() * to.LengthSquared());

            if (denom < 1e-6f) return Quaternion.Identity;

            return Quaternion.Normalize(new Quaternion(cross, denom + dot));
        }

        /// <summary>
        /// Clears only position and raw velocity; orientation and the smoothed velocity, which
        /// position integrates, are kept.
        /// </summary>
        public void ResetPosition()
        {
            _position = Vector3.Zero;
            _velocity = Vector3.Zero;
        }

        public void ForceContact()
        {
            _timeSinceLastContact = 0f;
        }

        /// <summary>
        /// For rigid rotation v = ω × r, so the pivot lies at position + (ω × v)/|ω|², across the
        /// rotation axis. Example: ω = (0,0,2) and v = (2,0,0) give ω × v = (0,4,0), which divided
        /// by 4 puts the pivot 1 unit along +Y. Returns null when |ω|² &lt; 1e-5 or speed &lt;
        /// 0.001.
        /// </summary>
        public Vector3? EstimatePivotPoint()
        {
            Vector3 omega = _lastGyroWorld;
            Vector3 v = _filteredVelocity;

            float omegaSquared = omega.LengthSquared();
            if (omegaSquared < 1e-5f || v.Length() < 0.001f)
            {
                //No angular velocity basically, so we cannot infer a pivot point (it's non-computable)
                return null;
            }
            Vector3 radiusVector = Vector3.Cross(omega, v) / omegaSquared;
            Vector3 pivotWorld = _position + radiusVector;
            return pivotWorld;
        }
        public enum FootRegion
        {
            Heel,
            Toe,
            Mid,
            Floating
        }
        /// <summary>
        /// Projects the pivot offset onto the forward and underside axes, both rotated into the
        /// world frame. An underside projection beyond 0.05 either way, using StaticGyroThreshold's
        /// value as a distance, means Floating. Otherwise forward over 0.04 gives Toe, under -0.04
        /// gives Heel, and anything between gives Mid. Example: offset (0.1,0,0.01) with forward +X
        /// and underside +Z gives Toe. No pivot also gives Floating.
        /// </summary>
        public FootRegion ClassifyPivot(Vector3 forwardBody, Vector3 undersideBody)
        {
            if (EstimatePivotPoint() is Vector3 pivotWorld)
            {
                Vector3 forwardWorld = Vector3.Transform(forwardBody, _orientation);
                Vector3 underSide = Vector3.Transform(undersideBody, _orientation);
                Vector3 pivotOffset = pivotWorld - _position;

                float forwardDot = Vector3.Dot(pivotOffset, forwardWorld);
                float downDot = MathF.Abs(Vector3.Dot(pivotOffset, underSide));
                if (downDot > StaticGyroThreshold)
                {
                    //Probably floating (magic number will probably be subject to change)
                    return FootRegion.Floating;
                }
                else
                {
                    if (forwardDot < -0.04f)
                        return FootRegion.Heel;
                    if (forwardDot > 0.04f)
                        return FootRegion.Toe;
                }
                return FootRegion.Mid;
            }

            return FootRegion.Floating;
        }
    }

    /// <summary>
    /// Reads an ImuIntegrator without updating it, so the caller updates the integrator before each
    /// EvaluateContact call. Both body axes are fixed at construction.
    /// </summary>
    public class ContactEvaluator
    {
        private readonly ImuIntegrator _imu;
        private readonly System.Numerics.Vector3 _forwardBody;
        private readonly System.Numerics.Vector3 _undersideBody;
        private int toeContact = 0;
        public ContactEvaluator(ImuIntegrator imu, System.Numerics.Vector3 forwardBody, System.Numerics.Vector3 undersideBody)
        {
            _imu = imu;
            _forwardBody = forwardBody;
            _undersideBody = undersideBody;
        }

        public bool EvaluateContact(out ImuIntegrator.FootRegion contactRegion)
        {

            // A large acceleration spike counts as an impact: it resets the contact timer and
            // position and returns Mid without consulting the pivot.
            if (_imu.AccelerationWorld.Magnitude() > 20)
            {
                _imu.ForceContact();
                _imu.ResetPosition();
                contactRegion = ImuIntegrator.FootRegion.Mid;
                return true;
            }
            // The region is classified before the recency check so the out value is set on every
            // return path.
            contactRegion = _imu.ClassifyPivot(_forwardBody, _undersideBody);
            if (!_imu.HasRecentContact)
                return false;

           

            if (contactRegion == ImuIntegrator.FootRegion.Floating)
                return false;

            return true;
        }
    }
}
