/*
 * Extension helpers for System.Numerics vectors, quaternions and matrices, with angles in degrees
 * except in ToEulerRad. Euler builds quaternions from degree triples, and ToEuler and ToEulerRad
 * read them back; the cached 90-degree X rotation is used by the quaternion axis remap.
 * ComposeMatrix scales and positions a System.Numerics rotation matrix, then transposes it so the
 * translation sits in M14, M24 and M34, which is where MultiplyPoint3x4 reads it. AngleAxis,
 * Normalize and ProjectOnPlane return identity or the input unchanged when a length is zero or
 * near zero.
 */
using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class NumericsExtension
    {
        public const float DEG2RAG = (float)(Math.PI / 180.0);

        /// <summary>
        /// Holds 90 degrees about X, with X and W about 0.7071 and Y and Z 0. Euler reads no static
        /// field, so it can run during type initialization.
        /// </summary>
        private static Quaternion s_euler90 = NumericsExtension.Euler(90f, 0f, 0f);

        public static float Get(this Vector3 vector, int index)
        {
            switch (index)
            {
                case 0: return vector.X;
                case 1: return vector.Y;
                case 2: return vector.Z;
                default: throw new Exception("Cannot access and Vector3 index other than 1,2 or 3");
            }
        }

        public static Quaternion Invert(this Quaternion quaternion) => Quaternion.Inverse(quaternion);

        /// <summary>
        /// Right-multiplies by the cached 90-degree X rotation, then sets Y to the old Z and Z to
        /// the negated old Y, keeping W and X.
        /// </summary>
        public static Quaternion FromNEDToEntities(this Quaternion original)
        {
            var temp = Quaternion.Multiply(original, s_euler90);
            var temp1 = temp.Y;
            temp.Y = temp.Z;
            temp.Z = -temp1;

            return temp;
        }

        /// <summary>
        /// Negating Y and Z is the quaternion form of the Vector3 overload's mirroring of X, so a
        /// rotation and a position flipped together stay consistent; temp is a struct copy, so the
        /// caller's value is untouched.
        /// </summary>
        public static Quaternion FlipHandedness(this Quaternion temp)
        {
            temp.Y = -temp.Y;
            temp.Z = -temp.Z;
            return temp;
        }

        public static Vector3 FromNEDToEntities(this Vector3 original) => new Vector3(-original.X, -original.Z, original.Y);

        public static Vector3 FlipHandedness(this Vector3 original) => new Vector3(-original.X, original.Y, original.Z);

        /// <summary>
        /// Expands the quaternion into a 3x3 rotation matrix, which is a pure rotation only for
        /// unit quaternions. Example: (0, 0, 0.7071, 0.7071), which is 90 degrees about Z, gives zz
        /// = wz = 1, so (1, 0, 0) maps to (0, 1, 0).
        /// </summary>
        public static Vector3 MultiplyWithVector(this Quaternion quaternion, Vector3 vector3)
        {
            var x2 = quaternion.X * 2f;
            var y2 = quaternion.Y * 2f;
            var z2 = quaternion.Z * 2f;
            var xx = quaternion.X * x2;
            var yy = quaternion.Y * y2;
            var zz = quaternion.Z * z2;
            var xy = quaternion.X * y2;
            var xz = quaternion.X * z2;
            var yz = quaternion.Y * z2;
            var wx = quaternion.W * x2;
            var wy = quaternion.W * y2;
            var wz = quaternion.W * z2;
            Vector3 result;
            result.X = ((1f - (yy + zz)) * vector3.X) + ((xy - wz) * vector3.Y) + ((xz + wy) * vector3.Z);
            result.Y = ((xy + wz) * vector3.X) + ((1f - (xx + zz)) * vector3.Y) + ((yz - wx) * vector3.Z);
            result.Z = ((xz - wy) * vector3.X) + ((yz + wx) * vector3.Y) + ((1f - (xx + yy)) * vector3.Z);
            return result;
        }

        public static Quaternion Euler(this Vector3 vector) => Euler(vector.X, vector.Y, vector.Z);

        /// <summary>
        /// Half angles in radians are combined into the Hamilton product qY * qX * qZ of
        /// single-axis rotations. Example: (90, 0, 0) gives cosX = sinX ≈ 0.7071, with cos 1 and
        /// sin 0 on the other axes, so W = X ≈ 0.7071 and Y = Z = 0.
        /// </summary>
        public static Quaternion Euler(float X, float Y, float Z)
        {
            var conX = X * Math.PI / 180;
            var conY = Y * Math.PI / 180;
            var conZ = Z * Math.PI / 180;
            var cosX = (float)Math.Cos(conX * 0.5f);
            var cosY = (float)Math.Cos(conY * 0.5f);
            var cosZ = (float)Math.Cos(conZ * 0.5f);
            var sinX = (float)Math.Sin(conX * 0.5f);
            var sinY = (float)Math.Sin(conY * 0.5f);
            var sinZ = (float)Math.Sin(conZ * 0.5f);

            Quaternion q;
            q.W = (cosX * cosY * cosZ) + (sinX * sinY * sinZ);
            q.X = (sinX * cosY * cosZ) + (cosX * sinY * sinZ);
            q.Y = (cosX * sinY * cosZ) - (sinX * cosY * sinZ);
            q.Z = (cosX * cosY * sinZ) - (sinX * sinY * cosZ);

            return q;
        }

        public static Matrix4x4 ComposeMatrix(this Vector3 position) => ComposeMatrix(position, Quaternion.Identity, Vector3.One);
        public static Matrix4x4 ComposeMatrix(this Vector3 position, Quaternion rotation) => ComposeMatrix(position, rotation, Vector3.One);

        /// <summary>
        /// The row-layout rotation is scaled and given a row-four translation, then transposed so
        /// the axes become columns and the translation moves to M14, M24 and M34. Example: position
        /// (1, 2, 3) with the defaults fills those three cells, and MultiplyPoint3x4 then maps the
        /// origin to (1, 2, 3).
        /// </summary>
        public static Matrix4x4 ComposeMatrix(this Vector3 position, Quaternion rotation, Vector3 scale) => Matrix4x4.Transpose(SetPosition(
            Scale(Matrix4x4.CreateFromQuaternion(rotation), scale), position));

        /// <summary>
        /// Row i of a CreateFromQuaternion matrix is the rotated local axis i, so multiplying the
        /// rows by X, Y and Z scales along the local axes.
        /// </summary>
        public static Matrix4x4 Scale(this Matrix4x4 matrix, Vector3 vector)
        {
            var m   = matrix;
            var vx  = vector.X;
            var vy  = vector.Y;
            var vz  = vector.Z;
            m.M11 *= vx;
            m.M21 *= vy;
            m.M31 *= vz;
            m.M12 *= vx;
            m.M22 *= vy;
            m.M32 *= vz;
            m.M13 *= vx;
            m.M23 *= vy;
            m.M33 *= vz;
            m.M14 *= vx;
            m.M24 *= vy;
            m.M34 *= vz;
            return m;
        }

        public static Matrix4x4 SetPosition(this Matrix4x4 matrix, Vector3 vector)
        {
            var m = matrix;
            m.M41 = vector.X;
            m.M42 = vector.Y;
            m.M43 = vector.Z;
            return m;
        }

        /// <summary>
        /// Column-vector product with the fourth column as translation, matching ComposeMatrix
        /// output; the fourth row is ignored, so there is no perspective divide.
        /// </summary>
        public static Vector3 MultiplyPoint3x4(this Matrix4x4 m, Vector3 point)
        {
            Vector3 res;
            var x = (m.M11 * point.X + m.M12 * point.Y
                     + m.M13 * point.Z) + m.M14;
            var y = m.M21 * point.X + m.M22 * point.Y
                    + m.M23 * point.Z + m.M24;
            var z = m.M31 * point.X + m.M32 * point.Y
                    + m.M33 * point.Z + m.M34;
            res.X = x;
            res.Y = y;
            res.Z = z;
            return res;
        }

        public static Vector3 MultiplyPointVector(this Matrix4x4 m, Vector3 vector)
        {
            Vector3 res;
            var x = (m.M11 * vector.X + m.M12 * vector.Y) + m.M13 * vector.Z;
            var y = (m.M21 * vector.X + m.M22 * vector.Y) + m.M23 * vector.Z;
            var z = (m.M31 * vector.X + m.M32 * vector.Y) + m.M33 * vector.Z;
            res.X = x;
            res.Y = y;
            res.Z = z;
            return res;
        }

        public static float Magnitude(this Vector2 vector2) => (float)Math.Sqrt((vector2.X * vector2.X) + (vector2.Y * vector2.Y));

        public static float Magnitude(this Vector3 vector3) => (float)Math.Sqrt((vector3.X * vector3.X) + (vector3.Y * vector3.Y) + (vector3.Z * vector3.Z));

        /// <summary>
        /// test is half the sine of the pitch about X, scaled by the squared length so the cut-off
        /// also works unnormalized. Beyond 0.4995 (a sine of 0.999, about 87.4 degrees) Y and Z
        /// can't be separated, so the combined turn goes to Y and Z is 0. Example: Euler(90, 0, 0)
        /// gives test 0.5, so the result is (90, 0, 0).
        /// </summary>
        public static Vector3 ToEuler(this Quaternion q)
        {
            Vector3 v;
            float sqw = q.W * q.W;
            float sqx = q.X * q.X;
            float sqy = q.Y * q.Y;
            float sqz = q.Z * q.Z;
            float unit = sqx + sqy + sqz + sqw; // if normalised is one, otherwise is correction factor
            float test = q.X * q.W - q.Y * q.Z;
            if (test > 0.4995f * unit) { // singularity at north pole
                v.X = (float)(Math.PI / 2);
                v.Y = (float)(2 * Math.Atan2(q.Y, q.X));
                v.Z = 0;
            }
            else if (test < -0.4995f * unit) { // singularity at south pole
                v.X = (float)(-Math.PI / 2);
                v.Y = (float)(-2 * Math.Atan2(q.Y, q.X));
                v.Z = 0;
            }
            else
            {
                v.X = (float)Math.Asin(2f * (q.W * q.X - q.Y * q.Z));
                v.Y = (float)Math.Atan2(2 * q.W * q.Y + 2 * q.Z * q.X, 1 - 2 * (q.X * q.X + q.Y * q.Y));
                v.Z = (float)Math.Atan2(2 * q.W * q.Z + 2 * q.X * q.Y, 1 - 2 * (q.Z * q.Z + q.X * q.X));
            }

            v *= Mathf.Rad2Deg;
            // C# % keeps the sign, so the angles stay within (-360, 360) and negative ones are not
            // wrapped to positive.
            v.X %= 360;
            v.Y %= 360;
            v.Z %= 360;
            return v;
        }

        /// <summary>
        /// Converts to Euler angle in Radian
        /// </summary>
        public static Vector3 ToEulerRad(this Quaternion q)
        {
            Vector3 v;
            float sqw = q.W * q.W;
            float sqx = q.X * q.X;
            float sqy = q.Y * q.Y;
            float sqz = q.Z * q.Z;
            float unit = sqx + sqy + sqz + sqw; // if normalised is one, otherwise is correction factor
            float test = q.X * q.W - q.Y * q.Z;
            if (test > 0.4995f * unit) { // singularity at north pole
                v.X = (float)(Math.PI / 2);
                v.Y = (float)(2 * Math.Atan2(q.Y, q.X));
                v.Z = 0;
            }
            else if (test < -0.4995f * unit) { // singularity at south pole
                v.X = (float)(-Math.PI / 2);
                v.Y = (float)(-2 * Math.Atan2(q.Y, q.X));
                v.Z = 0;
            }
            else
            {
                v.X = (float)Math.Asin(2f * (q.W * q.X - q.Y * q.Z));
                v.Y = (float)Math.Atan2(2 * q.W * q.Y + 2 * q.Z * q.X, 1 - 2 * (q.X * q.X + q.Y * q.Y));
                v.Z = (float)Math.Atan2(2 * q.W * q.Z + 2 * q.X * q.Y, 1 - 2 * (q.Z * q.Z + q.X * q.X));
            }

            // Unlike ToEuler, there is no degree conversion and no % wrap.
            return v;
        }

        /// <summary>
        /// The magnitude is Vector3Extensions.Angle in degrees, and the sign is that of axis ·
        /// (from × to), taken in double. A NaN makes Math.Sign throw; the exception is logged and
        /// sign stays 0. A zero triple product also gives 0.
        /// </summary>
        public static float SignedAngle(this Vector3 from, Vector3 to, Vector3 axis)
        {
            float unsignedAngle = Vector3Extensions.Angle(from, to);
            float cross_x = (float)((double)from.Y * to.Z - (double)from.Z * to.Y);
            float cross_y = (float)((double)from.Z * to.X - (double)from.X * to.Z);
            float cross_z = (float)((double)from.X * to.Y - (double)from.Y * to.X);
            float sign = 0;
            try { sign = Math.Sign((float)((double)axis.X * cross_x + (double)axis.Y * cross_y + (double)axis.Z * cross_z)); }
            catch (Exception e) { Console.WriteLine(e); }

            return unsignedAngle * sign;
        }

        /// <summary>
        /// Half the angle in radians feeds sin for the normalized axis and cos for W, and an
        /// exactly zero axis returns identity. Example: 90 degrees about (0, 2, 0) gives Y = W ≈
        /// 0.7071 and X = Z = 0.
        /// </summary>
        public static Quaternion AngleAxis(this float degrees, Vector3 axis)
        {
            if (axis.LengthSquared() == 0.0f)
            {
                return Quaternion.Identity;
            }

            Quaternion result = Quaternion.Identity;

            float d = degrees * DEG2RAG;
            d *= 0.5f;
            axis.NormalizeSafe();
            axis *= (float)Math.Sin(d);
            result.X = axis.X;
            result.Y = axis.Y;
            result.Z = axis.Z;
            result.W = (float)Math.Cos(d);
            return Normalize(result);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            Quaternion result;
            Normalize(ref q, out result);
            return result;
        }

        /// <summary>
        /// Quaternions with squared length below 1e-15 are returned unchanged rather than divided
        /// by a near-zero length.
        /// </summary>
        public static void Normalize(ref Quaternion q, out Quaternion result)
        {
            if (q.LengthSquared() < 1e-15f)
            {
                result = q;
                return;
            }

            var f = 1.0f / length(q);
            result = q * f;
        }

        public static float length(Quaternion quaternion) => (float)Math.Sqrt(quaternion.X * quaternion.X + quaternion.Y * quaternion.Y + quaternion.Z * quaternion.Z +
                                                                               quaternion.W * quaternion.W);

        public static Vector3 Clone(this Vector3 vector3) => new(vector3.X, vector3.Y, vector3.Z);

        public static Quaternion Clone(this Quaternion quaternion) => new(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W);

        public static Quaternion CreateQuaternion(float value) => new(value, value, value, value);

        /// <summary>
        /// val is the distance along the ray only when direction has unit length, and it isn't
        /// clamped, so points behind position project behind it.
        /// </summary>
        public static Vector3 ProjectPointOnRay(this Ray ray, Vector3 point)
        {
            var val = Vector3.Dot(point - ray.position, ray.direction);
            return ray.position + ray.direction * val;
        }

        /// <summary>
        /// Removes the component along the normal, dividing by its squared length so the normal
        /// need not be unit. Example: (1, 2, 3) on normal (0, 2, 0) has dot 4 and sqrMag 4, giving
        /// (1, 0, 3).
        /// </summary>
        public static Vector3 ProjectOnPlane(this Vector3 vector, Vector3 planeNormal)
        {
            var sqrMag = Vector3.Dot(planeNormal, planeNormal);
            if (sqrMag < float.Epsilon)
            {
                return vector;
            }

            var dot = Vector3.Dot(vector, planeNormal);
            return new Vector3(vector.X - planeNormal.X * dot / sqrMag, vector.Y - planeNormal.Y * dot / sqrMag, vector.Z - planeNormal.Z * dot / sqrMag);
        }

        public static Vector3 MultiplyPoint(this Matrix4x4 m, Vector3 point) => MultiplyPoint3x4(m, point);

        public static Vector3 Scale(Vector3 factor1, Vector3 factor2) => new(factor1.X * factor2.X, factor1.Y * factor2.Y, factor1.Z * factor2.Z);

        public static Vector4 ToVector4(this Quaternion q) => new(q.X, q.Y, q.Z, q.W);

        public static Quaternion ToQuaternion(this Vector4 v) => new(v.X, v.Y, v.Z, v.W);
        public static Vector3 GetVector3(this Vector4 vector4) => new(vector4.X, vector4.Y, vector4.Z);
    }
}
