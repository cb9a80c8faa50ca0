/*
 * Interpolates from value1 at blendvalue 0 to value2 at 1; for example, 0.25 between 0 and 8 gives
 * 2. Bools and enums do not interpolate: they switch to value2 only once blendvalue reaches 1.
 */
using System.Numerics;
using EntityMathematics;

namespace Entities.Animation.Layers.Private
{
	public class LinearBlend : BlendMethod
	{
		public float blendvalue { get; private set; }

		public LinearBlend(float blendvalue)
		{
			this.blendvalue = blendvalue;
		}

		public override float Evaluate(float value1, float value2)
		{
			return Mathf.Lerp(value1, value2, blendvalue);
		}

		public override Quaternion Evaluate(Quaternion value1, Quaternion value2)
		{
			return Quaternion.Lerp(value1, value2, blendvalue);
		}

		public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale)
		{
			return Vector3.Lerp(value1, value2, blendvalue);
		}

		public override Vector3 Evaluate(Vector3 value1, Vector3 value2)
		{
			return Vector3.Lerp(value1, value2, blendvalue);
		}

		public override bool Evaluate(bool value1, bool value2)
		{
			return blendvalue >= 1f ? value2 : value1;
		}

		public override object Evaluate(object value1, object value2, bool scale)
		{
			if (value1 is float f1)
				if (value2 is float f2)
					return Mathf.Lerp(f1, f2, blendvalue);
			if (value1 is Quaternion q1)
				if (value2 is Quaternion q2)
					return Quaternion.Lerp(q1, q2, blendvalue);
			if (value1 is Vector3 v1)
				if (value2 is Vector3 v2)
					return Vector3.Lerp(v1, v2, blendvalue);
			if (value1 is bool b1)
				if (value2 is bool b2)
					return (blendvalue >= 1f) ? b2 : b1;
			// Enums step just like bools; any other mismatched type returns value2.
			if (value1.GetType().IsEnum && value2.GetType().IsEnum)
				return blendvalue >= 1f ? value2 : value1;
			return value2;
		}
	}
}
