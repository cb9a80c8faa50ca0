/*
 * Blends additively: the second value, scaled by blendvalue, is added onto the first. Floats and
 * vectors add (3 + 4·0.5 = 5), quaternions compose with a partial rotation toward the second, and
 * bools are ORed. The scaled vector form multiplies each component instead of adding.
 */
using System.Numerics;
using EntityMathematics;

namespace Entities.Animation.Layers.Private
{
	public class AdditiveBlend : BlendMethod
	{
		public float blendvalue { get; private set; }

		public AdditiveBlend(float blendvalue)
		{
			this.blendvalue = blendvalue;
		}

		/// <summary>
		/// Positive f2: the factor runs from 1 to f2 as b goes from 0 to 1, so f1 2, f2 3, b 0.5
		/// give 2·2 = 4. Otherwise the factor is f2·b, so f2 −1 gives −1.
		/// </summary>
		static float ScaleBlend(float f1, float f2, float b)
		{
			float d1 = f2 > 0 ? 1f : 0f;
			return f1 * ((f2 - d1) * b + d1);
		}

		public override float Evaluate(float value1, float value2)
		{
			return value1 + value2 * blendvalue;
		}

		public override object Evaluate(object value1, object value2, bool scale)
		{
			if (value1 is Quaternion q1)
				if (value2 is Quaternion q2)
					return q1 * Quaternion.Lerp(Quaternion.Identity, q2, blendvalue);
			if (value1 is Vector3 v1)
				if (value2 is Vector3 v2)
					return scale
						? new Vector3(ScaleBlend(v1.X, v2.X, blendvalue), ScaleBlend(v1.Y, v2.Y, blendvalue), ScaleBlend(v1.Z, v2.Z, blendvalue))
						: v1 + v2 * blendvalue;
			if (value1 is float f1)
				if (value2 is float f2)
					return f1 + f2 * blendvalue;
			if (value1 is bool b1)
				if (value2 is bool b2)
					return b1 | b2;
			// Mismatched or other types return value2.
			return value2;
		}

		public override Quaternion Evaluate(Quaternion value1, Quaternion value2)
		{
			return value1 * Quaternion.Lerp(Quaternion.Identity, value2, blendvalue);
		}

		/// <summary>
		/// This overload always scales and does not read the scale flag.
		/// </summary>
		public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale)
		{
			return new Vector3(ScaleBlend(value1.X, value2.X, blendvalue), ScaleBlend(value1.Y, value2.Y, blendvalue), ScaleBlend(value1.Z, value2.Z, blendvalue));
		}

		public override Vector3 Evaluate(Vector3 value1, Vector3 value2)
		{
			return value1 + value2 * blendvalue;
		}

		public override bool Evaluate(bool value1, bool value2)
		{
			return value1 | value2;
		}
	}
}
