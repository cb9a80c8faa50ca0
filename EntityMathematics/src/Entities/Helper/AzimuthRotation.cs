/*
 * Converts rotations to and from a three-number azimuth vector and clamps rotations in that form.
 * In the vector, X and Y give the direction and size of the tilt of a chosen forward axis, and Z
 * gives the roll about that axis. A RollAxis picks the forward axis and its paired up axis, and
 * cached look rotations and their inverses for each choice feed the conversions. ApplyLimits runs
 * the whole path: RotationToAzimuthVector, then ArcClamp against per-axis limits, then
 * AzimuthVectorToRotation back. Other helpers extract only the roll or the tilt position, or turn
 * a position back into a direction.
 */
#region 

using System.Numerics;

using EntityMathematics;
using EntityMathematics.Extensions;

using static EntityMathematics.Extensions.NumericsExtension;
using static EntityMathematics.Extensions.QuaternionExtensions;
using static EntityMathematics.Extensions.Vector3Extensions;

using System;

#endregion

namespace Entities.Helper
{
    public static class AzimuthRotation
    {
        /// <summary>
        /// Each value picks the forward axis used by the conversions, and GetCoAxis supplies the up
        /// axis that goes with it.
        /// </summary>
        public enum RollAxis
        {
            Z_FORWARD,
            Y_FORWARD,
            X_FORWARD,
            Z_REVERSE,
            Y_REVERSE,
            X_REVERSE,
            /// <summary>
            /// x has the same underlying value as X_FORWARD, so every switch here treats it as
            /// X_FORWARD.
            /// </summary>
            x = X_FORWARD
        }

        public static Vector3 GetAxis(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return Vector3.UnitZ;
                case RollAxis.Y_FORWARD: return Vector3.UnitY;
                case RollAxis.X_FORWARD: return Vector3.UnitX;

                case RollAxis.Z_REVERSE: return -Vector3.UnitZ;
                case RollAxis.Y_REVERSE: return -Vector3.UnitY;
                case RollAxis.X_REVERSE: return -Vector3.UnitX;
            }

            // Reached only for a value outside the named ones, such as a cast integer, and falls
            // back to Z forward.
            return Vector3.UnitZ;
        }

        /// <summary>
        /// Pairs each forward axis with an up axis (Z→Y, Y→X, X→Z), negated for the reverse values.
        /// The look rotations below are built from the same pairs, so the two tables must change
        /// together.
        /// </summary>
        public static Vector3 GetCoAxis(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return Vector3.UnitY;
                case RollAxis.Y_FORWARD: return Vector3.UnitX;
                case RollAxis.X_FORWARD: return Vector3.UnitZ;

                case RollAxis.Z_REVERSE: return -Vector3.UnitY;
                case RollAxis.Y_REVERSE: return -Vector3.UnitX;
                case RollAxis.X_REVERSE: return -Vector3.UnitZ;
            }

            return Vector3.UnitY;
        }

        /// <summary>
        /// Look rotations for each forward/up pair. ForwardZ is the identity because Z forward with
        /// Y up is the base frame.
        /// </summary>
        private static Quaternion ForwardZ = Quaternion.Identity;
        private static Quaternion ForwardY = QuaternionExtensions.LookRotation(Vector3.UnitY, Vector3.UnitX);
        private static Quaternion ForwardX = QuaternionExtensions.LookRotation(Vector3.UnitX, Vector3.UnitZ);

        private static Quaternion ForwardZminus = QuaternionExtensions.LookRotation(-Vector3.UnitZ, -Vector3.UnitY);
        private static Quaternion ForwardYminus = QuaternionExtensions.LookRotation(-Vector3.UnitY, -Vector3.UnitX);
        private static Quaternion ForwardXminus = QuaternionExtensions.LookRotation(-Vector3.UnitX, -Vector3.UnitZ);

        public static Quaternion GetRotation(RollAxis axis) 
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return ForwardZ;
                case RollAxis.Y_FORWARD: return ForwardY;
                case RollAxis.X_FORWARD: return ForwardX;

                case RollAxis.Z_REVERSE: return ForwardZminus;
                case RollAxis.Y_REVERSE: return ForwardYminus;
                case RollAxis.X_REVERSE: return ForwardXminus;
            }

            return ForwardZ;
        }

        /// <summary>
        /// Static initializers run in textual order, so these inverses must stay below the fields
        /// they invert. If moved above them, they would invert default-valued quaternions.
        /// </summary>
        static Quaternion ForwardZInverse = Quaternion.Inverse(ForwardZ);
        static Quaternion ForwardYInverse = Quaternion.Inverse(ForwardY);
        static Quaternion ForwardXInverse = Quaternion.Inverse(ForwardX);

        static Quaternion ForwardZminusInverse = Quaternion.Inverse(ForwardZminus);
        static Quaternion ForwardYminusInverse = Quaternion.Inverse(ForwardYminus);
        static Quaternion ForwardXminusInverse = Quaternion.Inverse(ForwardXminus);

        public static Quaternion GetInverseRotation(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return ForwardZInverse;
                case RollAxis.Y_FORWARD: return ForwardYInverse;
                case RollAxis.X_FORWARD: return ForwardXInverse;

                case RollAxis.Z_REVERSE: return ForwardZminusInverse;
                case RollAxis.Y_REVERSE: return ForwardYminusInverse;
                case RollAxis.X_REVERSE: return ForwardXminusInverse;
            }

            return ForwardZInverse;
        }

        /// <summary>
        /// Converts the rotation to an azimuth vector for the axis, limits the tilt to an ellipse
        /// and the roll to a range set by Min and Max, then converts back.
        /// </summary>
        public static Quaternion ApplyLimits(this Quaternion quaternion, Vector3 Min, Vector3 Max, RollAxis axis)
        {
            return RotationToAzimuthVector(quaternion, axis)
                    .ArcClamp(Min, Max)
                    .AzimuthVectorToRotation(axis);
        }

        /// <summary>
        /// Also rewrites inQuaternion so that the new inQuaternion times quaternion equals the old
        /// inQuaternion times the limited result. C works out to in·limited·inverse(q)·inverse(in),
        /// so C·in = in·limited·inverse(q).
        /// </summary>
        public static Quaternion ApplyLimits(this Quaternion quaternion, ref Quaternion inQuaternion, Vector3 Min, Vector3 Max, RollAxis axis)
        {
            var limitedQuaternion = ApplyLimits(quaternion, Min, Max, axis);
            var W = inQuaternion * quaternion;
            var C = inQuaternion * limitedQuaternion * Quaternion.Inverse(W);
            inQuaternion = C * inQuaternion;
            return limitedQuaternion;
        }

        public static Vector3 RotationToAzimuthVector(this Quaternion rotation)
        {
            // vertical is where the rotation sends the forward axis, and its angle from forward is
            // the tilt size.
            var vertical = rotation.MultiplyWithVector(Vector3.UnitZ);
            var azimuth = Vector3Extensions.Angle(Vector3.UnitZ, vertical);
            // The tilt direction is vertical's XY projection scaled to length azimuth. With no
            // tilt that direction is undefined, so XY is zero.
            var xy = azimuth > 0 ? Vector2.Normalize(new Vector2(vertical.X, vertical.Y)) * azimuth : Vector2.Zero;
            var axis = Vector3.Cross(vertical, Vector3.UnitZ);
            // Rotating by azimuth about the axis perpendicular to vertical and forward removes the
            // tilt. What is left of the up axis, measured around forward, is the roll.
            var roll = (NumericsExtension.AngleAxis(azimuth, axis) * rotation).MultiplyWithVector(Vector3.UnitY);
            var z = NumericsExtension.SignedAngle(Vector3.UnitY, roll, Vector3.UnitZ);

            return new Vector3(xy.X, xy.Y, z);
        }

        /// <summary>
        /// Works like the overload above for any forward/up pair, but reads XY in the look-rotation
        /// frame of FORWARD and UPWARD.
        /// </summary>
        public static Vector3 RotationToAzimuthVector(this Quaternion rotation, Vector3 FORWARD, Vector3 UPWARD)
        {
            var vertical = rotation.MultiplyWithVector(FORWARD);
            var azimuth = Vector3Extensions.Angle(FORWARD, vertical);
            var axis = Vector3.Cross(vertical, FORWARD);
            var roll = (NumericsExtension.AngleAxis(azimuth, axis) * rotation).MultiplyWithVector(UPWARD);
            var z = NumericsExtension.SignedAngle(UPWARD, roll, FORWARD);

            // The inverse look rotation carries vertical into that frame, and it is rebuilt on
            // every call.
            var localVertical = Quaternion.Inverse(QuaternionExtensions.LookRotation(FORWARD, UPWARD)).MultiplyWithVector(vertical);
            var xy = azimuth > 0 ? Vector2.Normalize(new Vector2(localVertical.X, localVertical.Y)) * azimuth : Vector2.Zero;

            return new Vector3(xy.X, xy.Y, z);
        }

        /// <summary>
        /// Same steps as the FORWARD/UPWARD overload, but uses the cached inverse for the RollAxis
        /// instead of a fresh look rotation.
        /// </summary>
        public static Vector3 RotationToAzimuthVector(this Quaternion rotation, RollAxis fwd)
        {
            var FORWARD = GetAxis(fwd);
            var UPWARD = GetCoAxis(fwd);
            var rotationInverse = GetInverseRotation(fwd);

            var vertical = rotation.MultiplyWithVector(FORWARD);
            var azimuth = Vector3Extensions.Angle(FORWARD, vertical);
            var axis = Vector3.Cross(vertical, FORWARD);
            var roll = (NumericsExtension.AngleAxis(azimuth, axis) * rotation).MultiplyWithVector(UPWARD);
            var z = NumericsExtension.SignedAngle(UPWARD, roll, FORWARD);

            var localVertical = rotationInverse.MultiplyWithVector(vertical);
            var xy = azimuth > 0 ? Vector2.Normalize(new Vector2(localVertical.X, localVertical.Y)) * azimuth : Vector2.Zero;

            return new Vector3(xy.X, xy.Y, z);
        }

        /// <summary>
        /// Normalizes first, so only the direction matters. Writing !(azimuth &gt; 0) also returns
        /// zero when the angle is NaN, because any comparison with NaN is false.
        /// </summary>
        public static Vector2 AzimuthalPosition(this Vector3 vector)
        {
            var unit = Vector3.Normalize(vector);
            var azimuth = Vector3Extensions.Angle(Vector3.UnitZ, unit);

            if (!(azimuth > 0))
                return Vector2.Zero;

            return Vector2.Normalize(new Vector2(unit.X, unit.Y)) * azimuth;
        }
        /// <summary>
        /// Gives the tilt position of wherever the rotation sends Z, ignoring roll.
        /// </summary>
        public static Vector2 AzimuthalPosition(this Quaternion rot)
        {
            return rot.MultiplyWithVector(Vector3.UnitZ).AzimuthalPosition();
        }

        /// <summary>
        /// Computes only the roll component of RotationToAzimuthVector for the axis, skipping the
        /// XY step.
        /// </summary>
        public static float Roll(this Quaternion rotation, RollAxis fwd)
        {
            var forward = GetAxis(fwd);
            var upward = GetCoAxis(fwd);

            var vertical = rotation.MultiplyWithVector(forward);
            var azimuth = Vector3Extensions.Angle(forward, vertical);
            var axis = Vector3.Cross(vertical, forward);
            var roll = (NumericsExtension.AngleAxis(azimuth, axis) * rotation).MultiplyWithVector(upward);
            return NumericsExtension.SignedAngle(upward, roll, forward);
        }

        public static float Roll(this Quaternion rotation, Vector3 forward, Vector3 upward)
        {
            var vertical = rotation.MultiplyWithVector(forward);
            var azimuth = Vector3Extensions.Angle(forward, vertical);
            var axis = Vector3.Cross(vertical, forward);
            var roll = (NumericsExtension.AngleAxis(azimuth, axis) * rotation).MultiplyWithVector(upward);
            return NumericsExtension.SignedAngle(upward, roll, forward);
        }

        /// <summary>
        /// Undoes the parameterless RotationToAzimuthVector. Euler(0,0,roll) is the right-hand
        /// factor, so the roll about Z applies first, then a tilt of |xy| about Z×(x,y,0) =
        /// (-y,x,0). For (0,0,r) the tilt axis and angle are both zero, so only the roll remains.
        /// </summary>
        public static Quaternion AzimuthVectorToRotation(this Vector3 vector)
        {
            var rollAxis = Vector3.Cross(Vector3.UnitZ, new Vector3(vector.X, vector.Y, 0));
            var azimuth = new Vector2(vector.X, vector.Y).Magnitude();
            var roll = vector.Z;

            return NumericsExtension.AngleAxis(azimuth, rollAxis) * Euler(0, 0, roll);
        }

        /// <summary>
        /// Rotates XY into world space by the look rotation before crossing it with FORWARD. The
        /// roll goes to Euler as FORWARD·z, so FORWARD = -Z gives (0,0,-z).
        /// </summary>
        public static Quaternion AzimuthVectorToRotation(this Vector3 vector, Vector3 FORWARD, Vector3 UPWARD)
        {
            var _rotation = QuaternionExtensions.LookRotation(FORWARD, UPWARD);

            var axis = Vector3.Cross(FORWARD, _rotation.MultiplyWithVector(new Vector3(vector.X, vector.Y, 0)));
            var angle = new Vector2(vector.X, vector.Y).Magnitude();
            var roll = FORWARD * vector.Z;
            return NumericsExtension.AngleAxis(angle, axis) * NumericsExtension.Euler(roll);
        }

        /// <summary>
        /// Same as above, using the cached look rotation for the RollAxis.
        /// </summary>
        public static Quaternion AzimuthVectorToRotation(this Vector3 vector, RollAxis fwd)
        {
            var FORWARD = GetAxis(fwd);
            var _rotation = GetRotation(fwd);

            var axis = Vector3.Cross(FORWARD, _rotation.MultiplyWithVector(new Vector3(vector.X, vector.Y, 0)));
            var angle = new Vector2(vector.X, vector.Y).Magnitude();
            var roll = FORWARD * vector.Z;
            return NumericsExtension.AngleAxis(angle, axis) * NumericsExtension.Euler(roll);
        }

        /// <summary>
        /// Turns an azimuth position back into a unit direction by tilting Z by |xy| toward (x,y).
        /// The Z component is not used.
        /// </summary>
        public static Vector3 DirectionOfAzimuthalPosition(this Vector3 vector)
        {
            var axis = Vector3.Cross(Vector3.UnitZ, new Vector3(vector.X, vector.Y, 0));
            return NumericsExtension.AngleAxis(new Vector2(vector.X, vector.Y).Magnitude(), axis).MultiplyWithVector(Vector3.UnitZ);
        }

        /// <summary>
        /// Clamps each component on its own, so unlike ArcClamp it allows the XY corners of the
        /// box.
        /// </summary>
        public static Vector3 BoxClamp(this Vector3 vector, Vector3 min, Vector3 max)
        {
            return new Vector3(Mathf.Clamp(vector.X, min.X, max.X), Mathf.Clamp(vector.Y, min.Y, max.Y), Mathf.Clamp(vector.Z, min.Z, max.Z));
        }

        /// <summary>
        /// Keeps XY inside an ellipse whose semi-axes come from min or max for each quadrant, and
        /// clamps Z to [min.Z, max.Z]. For example, (2,0,5) with limits of ±1 gives Div (2,0) of
        /// length 2, the search settles on (1,0), and the result is (1,0,1).
        /// </summary>
        public static Vector3 ArcClamp(this Vector3 vector, Vector3 min, Vector3 max)
        {
            // Picks each limit by sign: negative components use min, while zero and positive ones
            // use max.
            var Mul = Vector3.Zero;
            Mul.X = vector.X < 0 ? min.X : max.X;
            Mul.Y = vector.Y < 0 ? min.Y : max.Y;
            Mul.Z = vector.Z < 0 ? min.Z : max.Z;

            var Div = vector;
            // A zero limit leaves that component undivided instead of dividing by zero, and the
            // boundary point then gets 0 on that axis.
            if (Mul.X != 0) Div.X /= Mul.X;
            if (Mul.Y != 0) Div.Y /= Mul.Y;
            Div.Z = 0;

            // A length below 1 means XY already lies inside the ellipse.
            var azimuth_mag = Div.Magnitude();

            // Z is clamped before the early return, so both paths return a clamped roll.
            vector.Z = Mathf.Clamp(vector.Z, min.Z, max.Z);

            if (azimuth_mag < 1)
                return vector;

            var iterations = 100;

            // The starting guess is the normalized scaled direction stretched back by Mul.
            // azimuth_error is its squared distance from the original XY.
            var azimuth_norm = Vector2.Normalize(new Vector2(Div.X, Div.Y));
            var azimuth_clamped = new Vector2(vector.X, vector.Y);
            var azimuth_scaled = new Vector2(azimuth_norm.X * Mul.X, azimuth_norm.Y * Mul.Y);
            var azimuth_error = (azimuth_clamped - azimuth_scaled).LengthSquared();

            float _azimuth_angle = 10f;
            // Rotates the direction about Z in steps, starting at 10. Each time the distance
            // grows, the step is halved and reversed, closing in on the nearest boundary point.
            // The loop stops after 100 steps or once the step is no more than 0.001.
            while (iterations > 0 && Math.Abs(_azimuth_angle) > 0.001f)
            {
                iterations--;

                var azimuth_vectored_rotation = NumericsExtension.AngleAxis(_azimuth_angle, Vector3.UnitZ).MultiplyWithVector(new Vector3(azimuth_norm.X, azimuth_norm.Y, 0));

                azimuth_scaled = new Vector2(azimuth_vectored_rotation.X * Mul.X, azimuth_vectored_rotation.Y * Mul.Y);
                var error_scaled = (azimuth_clamped - azimuth_scaled).LengthSquared();

                if (error_scaled > azimuth_error)
                    _azimuth_angle = _azimuth_angle * -0.5f;

                // The rotated direction is kept even when the error rose. The reversed half step
                // on the next pass moves back.
                azimuth_norm = new Vector2(azimuth_vectored_rotation.X, azimuth_vectored_rotation.Y);
                azimuth_error = error_scaled;
            }

            // Stretches the final unit direction by the limits that were picked from the input's
            // signs.
            vector.X = azimuth_norm.X * Mul.X;
            vector.Y = azimuth_norm.Y * Mul.Y;
            return vector;
        }

        /// <summary>
        /// World Space Rotation.
        /// </summary>
        /// <param name="from">World Space</param>
        /// <param name="to">World Space</param>
        public static Quaternion WorldRotation(Quaternion from, Quaternion to)
        {
            // The result R satisfies R * from == to.
            return to * Quaternion.Inverse(from);
        }
        
        /// <summary>
        /// Multiplies R on the left by the rotation built from R·axis and axis, then renormalizes.
        /// If that rotation carries R·axis back onto axis, the product keeps axis fixed and holds
        /// only R's twist about it.
        /// </summary>
        public static Quaternion Project(this Quaternion R, Vector3 axis)
            => Quaternion.Normalize(R.MultiplyWithVector(axis).FromToRotation(axis) * R);
    }
}
