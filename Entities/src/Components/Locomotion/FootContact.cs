/*
 * Tracks one foot's contact state from per-update pose and acceleration samples. Init seeds the
 * state from a first sample. SetInputValues replaces the inputs, and Update then advances every
 * derived value, so inputs must be set before each Update. Update assigns the embedded PointState
 * support point, whose position setter derives velocity and acceleration from consecutive
 * positions. From that point Update builds the stillness, flatness, suppression, centre-of-gravity
 * and virtual-floor signals. The proximity, body-velocity and running steps read the support point
 * and motionDelta left by the latest calls, and all velocities are per-call position differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// One foot sample: position, orientation and raw acceleration; Update measures how far the
    /// acceleration magnitude is from 1.
    /// </summary>
    public record struct ContactInput(Vector3 position, Quaternion orientation, Vector3 acceleration);

    public class FootContact
    {
        public Vector3 position;
        public Quaternion orientation;
        public Vector3[] localPoints;

        public Vector3 rawAcceleration;
        public Vector3 LinearAcceleration;

        public PointState SupportPoint;
        /// <summary>
        /// True when the motionDelta from the latest UpdateBodyVelocity exceeds the one before it.
        /// </summary>
        public bool MotionDeltaRising => motionDelta > PreviousMotionDelta;

        public bool IsLowest;
        /// <summary>
        /// Average of the last five stillness values from Update, each 1 when the acceleration
        /// magnitude is exactly 1 and falling linearly to 0 at a distance of 1 from it.
        /// </summary>
        public float Lockable;
        public float HorizontalProximity;
        public float SupportProximity;

        public bool FollowMotion;
        public float motionDelta;
        public float PreviousMotionDelta;
        public float verticalSpin;

        public float Flat;
        /// <summary>
        /// Loading and UnLoading count consecutive updates in which Flat rose or fell by more than
        /// 0.001, and reset to 0 otherwise.
        /// </summary>
        public float Loading;
        public float UnLoading;
        public float RunningSupport;
        public float StandingSupport;
        public float CoSupport;

        public float SupportSuppression;
        public float SupportSuppressionCoolDown;
        public float RestingTime;

        public Vector3 cogPosition;
        public Vector3 cogVelocity;
        public float cogDot;

        public Quaternion prevOrientation = Quaternion.Identity;

        /// <summary>
        /// Holds at most five recent stillness samples; Update drops the oldest before adding a new
        /// one.
        /// </summary>
        private readonly Queue<float> _lockable = new Queue<float>();
        private float _vertVelocity;
        /// <summary>
        /// Height that fromFloor is measured from; LocalJump only ever raises it.
        /// </summary>
        private float _virtualFloor;
        private float _vertPeakDelta;
        private float _prevVertDelta;

        public float fromFloor;

        public FootContact(Vector3[] contactPoints)
        {
            localPoints = contactPoints;
        }

        internal void Init(ContactInput data)
        {
            position = data.position;
            orientation = data.orientation;
            rawAcceleration = data.acceleration;

            prevOrientation = orientation;
            SupportPoint.position = middlePointAndLowest();
            SupportPoint.Init();
            SupportSuppression = 1;
            // The centre of gravity starts at UnitY, so the first Update measures its cog step
            // from that point.
            cogPosition = Vector3.UnitY;
            cogVelocity = Vector3.Zero;
        }

        internal void SetInputValues(ContactInput data)
        {
            position = data.position;
            orientation = data.orientation;
            rawAcceleration = data.acceleration;
        }

        public void Update(TimeLong time)
        {
            SupportPoint.position = middlePointAndLowest();

            // Relative rotation from the current orientation to the previous one; its Y component
            // is kept as this update's vertical spin.
            var o = prevOrientation * Quaternion.Conjugate(orientation);
            verticalSpin = o.Y;
            prevOrientation = orientation;

            // A magnitude of 1.3 gives 0.7, and 2.5 gives 0.
            var diff = MathF.Abs(rawAcceleration.Magnitude() - 1f);
            var val = Mathf.Clamp01(Mathf.Max(0f, 1f - diff));

            if (_lockable.Count >= 5)
                _lockable.Dequeue();
            _lockable.Enqueue(val);
            Lockable = Mathf.Clamp01(_lockable.Average());
            var prvFlat = Flat;
            // Height component of the foot's rotated negative Z axis.
            Flat = (-orientation.MultiplyWithVector(Vector3.UnitZ)).Y;
            if (Flat > prvFlat + .001f)
                Loading++;
            else
                Loading = 0;
            if (Flat < prvFlat - .001f)
                UnLoading++;
            else
                UnLoading = 0;

            // Suppression drops to 0 and starts a 0.19 s cooldown when Lockable is under 0.8, more
            // than 0.05 s have passed since RestingTime, and no cooldown is running; it returns to
            // 1 only after the cooldown with Lockable at 0.75 or more, so values between 0.75 and
            // 0.8 leave it unchanged.
            var seconds = time.GetSeconds();
            var recentReset = seconds - RestingTime > .050f;
            var recentcool = time < SupportSuppressionCoolDown;
            if (recentReset && Lockable < 0.8f && !recentcool)
            {
                SupportSuppression = 0;
                SupportSuppressionCoolDown = seconds + .19f;
            }
            else
            {
                if (seconds > SupportSuppressionCoolDown && Lockable >= 0.75f)
                    SupportSuppression = 1;
            }

            // While the cooldown runs and the foot is unsteady, RestingTime follows the clock, so
            // a new drop needs another 0.05 s of unsteadiness after the cooldown ends.
            if (Lockable < 0.8f && recentcool)
                RestingTime = time.GetSeconds();

            var previousCog = cogPosition;
            // cogDot is the cosine between the smoothed cog velocity and this step; opposite
            // directions map to 0, and so do zero-length vectors, which make Normalize return NaN.
            cogPosition = -SupportPoint.position;
            Vector3 velocity = cogPosition - previousCog;
            cogDot = Vector3.Dot(Vector3.Normalize(cogVelocity), Vector3.Normalize(velocity));

            if (cogDot < 0 || float.IsNaN(cogDot))
                cogDot = 0;

            // Takes 5% of each new step, so cogVelocity changes slowly.
            cogVelocity = Vector3.Lerp(cogVelocity, velocity, 0.05f);


            LocalJump();
        }

        /// <summary>
        /// Keeps a virtual floor under the support point. _vertVelocity creeps up by 0.00001 each
        /// call and is pulled down to the sharpest fall seen at or below the floor. The floor is
        /// raised to the current height when the foot is more than 0.03 above it and _vertVelocity
        /// is positive. The foot must also still be rising by more than 0.001 per update, but
        /// slower than in the update before.
        /// </summary>
        private void LocalJump()
        {
            _vertVelocity += 0.00001f;

            var prevDelta = SupportPoint.Velocity.Y;

            fromFloor = Mathf.Max(0, SupportPoint.position.Y - _virtualFloor);
            // Any upward movement clears the recorded fall peak, so each descent starts a new one.
            if (prevDelta > 0)
            {
                _vertPeakDelta = 0;
            }
            else
            {
                if (prevDelta < _vertPeakDelta)
                {
                    if (fromFloor == 0)
                    {
                        _vertPeakDelta = prevDelta;
                        if (_vertPeakDelta < _vertVelocity)
                            _vertVelocity = _vertPeakDelta;
                    }
                }
            }

            float difference = prevDelta - _prevVertDelta;
            if (fromFloor > .03 && _vertVelocity > 0 && difference < 0 && prevDelta > .001f)
            {
                _virtualFloor = SupportPoint.position.Y;
            }
            _prevVertDelta = prevDelta;
        }

        public void UpdateProximity(Vector3 sharedFloor)
        {
            var difference = SupportPoint.position - sharedFloor;
            // Vertical offset counts ten times in SupportProximity and not at all in
            // HorizontalProximity: an offset of (0.03, 0.02, 0.04) gives 0.05 horizontally and
            // about 0.206 overall.
            difference.Y *= 10;
            HorizontalProximity = MathF.Sqrt(difference.X * difference.X + (difference.Z * difference.Z));
            SupportProximity = difference.Length();
        }


        public float NormalizedProximity = .5f;

        public void NormalizeProximity(float maxdistance)
        {
            // Gives 1 at the floor and 0 at maxdistance, going negative beyond it: maxdistance 0.5
            // and proximity 0.1 give 0.8. StandingSupport is reduced only when the support point
            // moves more than 1 unit per update.
            NormalizedProximity = 1 - (1 / maxdistance * SupportProximity);
            StandingSupport = NormalizedProximity * Mathf.Clamp01(1 / SupportPoint.Velocity.Magnitude());
        }

        public void UpdateBodyVelocity(Vector3 motionDirection, float speed)
        {
            var vel = SupportPoint.Velocity;
            vel.Y = 0;
            // The old value is kept first so MotionDeltaRising compares consecutive calls; only
            // horizontal foot velocity counts, and FollowMotion holds when the body is almost
            // stopped or the foot moves along the motion direction.
            PreviousMotionDelta = motionDelta;
            motionDelta = Vector3.Dot(motionDirection, vel);
            FollowMotion = speed < (0.001f) || motionDelta > 0;
        }

        public void UpdateRunning(bool thisIsSupporting)
        {
            if (thisIsSupporting)
            {
                // A motionDelta of 0.004 gives 0.4, and larger values are clamped.
                RunningSupport = Mathf.Clamp01(motionDelta * 100);
            }
            else RunningSupport = 0;
        }

        /// <summary>
        /// Rotates each local point and keeps the lowest rotated height, starting from 1, so the
        /// offset never exceeds 1; X and Z of the offset end as 0, so the result is the foot
        /// position shifted only vertically.
        /// </summary>
        private Vector3 middlePointAndLowest()
        {
            var middle = Vector3.UnitY;
            for (int i = 0; i < localPoints.Length; i++)
            {
                Vector3 p = orientation.MultiplyWithVector(localPoints[i]);
                middle.X += p.X;
                middle.Z += p.Z;
                if (p.Y < middle.Y) middle.Y = p.Y;
            }
            middle.X /= localPoints.Length;
            middle.Z /= localPoints.Length;

            middle.X = 0;
            middle.Z = 0;

            return position + middle;
        }
    }

    /// <summary>
    /// Each assignment to position stores the step from the previous value as Velocity, blends 10%
    /// of the change in that step into Acceleration, and caches speed and horizontal speed.
    /// </summary>
    public struct PointState
    {
        private Vector3 _position;
        private Vector3 _previousPosition;

        public Vector3 position
        {
            get => _position;
            set
            {
                _previousPosition = _position;
                _position = value;
                var delta = _position - _previousPosition;
                _accleration = Vector3.Lerp(_accleration, delta - _velocity, .1f);
                _velocity = delta;
                _speed = _velocity.Magnitude();
                _horzSpeed = HorizontalVelocity.Magnitude();
            }
        }

        private Vector3 _velocity;
        private Vector3 _accleration;
        private float _horzSpeed;
        private float _speed;

        public readonly Vector3 Velocity => _velocity;
        public readonly Vector3 Acceleration => _accleration;

        public readonly float HorizontalSpeed => _horzSpeed;

        public readonly Vector3 HorizontalVelocity => new Vector3(_velocity.X, 0, _velocity.Z);

        /// <summary>
        /// Distance of the stored position from the vertical axis, and its height.
        /// </summary>
        public readonly float Horizontal => MathF.Sqrt(_position.Z * _position.Z + _position.X * _position.X);
        public readonly float Vertical => _position.Y;

        public PointState(Vector3 position)
        {
            _position = position;
            _previousPosition = position;
            _velocity = Vector3.Zero;
            _accleration = Vector3.Zero;
            _horzSpeed = 0;
            _speed = 0;
        }

        /// <summary>
        /// Sets the previous position to the current one without touching velocity or acceleration.
        /// </summary>
        public void Init()
        {
            _previousPosition = _position;
        }
    }
}
