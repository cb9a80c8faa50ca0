using System.Numerics;

namespace Entities.Components.Locomotion
{
	/// <summary>
	/// Per-foot position and level arrays, both sized by the feet count passed in.
	/// </summary>
	struct ToeBendState
	{
		public Vector3[] footposition;
		public float[] footLevel;

		public ToeBendState(int feetCount)
		{
			footposition = new Vector3[feetCount];
			footLevel = new float[feetCount];
		}
	}
}
