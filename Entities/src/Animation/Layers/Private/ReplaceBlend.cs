/*
 * Replaces outright: every overload returns value2 and ignores value1, the scale flag and any
 * blend amount.
 */
using System.Numerics;

namespace Entities.Animation.Layers.Private
{
	public class ReplaceBlend : BlendMethod
	{
		public override float Evaluate(float value1, float value2)
		{
			return value2;
		}

		public override object Evaluate(object value1, object value2, bool scale)
		{
			return value2;
		}

		public override Quaternion Evaluate(Quaternion value1, Quaternion value2)
		{
			return value2;
		}

		public override Vector3 Evaluate(Vector3 value1, Vector3 value2, bool scale)
		{
			return value2;
		}

		public override Vector3 Evaluate(Vector3 value1, Vector3 value2)
		{
			return value2;
		}

		public override bool Evaluate(bool value1, bool value2)
		{
			return value2;
		}
	}
}
