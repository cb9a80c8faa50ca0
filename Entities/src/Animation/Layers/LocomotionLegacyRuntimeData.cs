/*
 * Runtime data that holds a hip position and velocity.
 */
using System.Numerics;

namespace Entities.Animation.Layers
{
	public class LocomotionLegacyRuntimeData : PostProcess.BaseRuntimeData
	{
		public Vector3 hipPosition;
		public Vector3 hipVelocity;
	}
}
