/*
 * Holds one frame of vision tracking: flags for which body parts were found, position arrays for
 * pose, hands and face, a hip position, foot contacts and head rotation, packed by MessagePack
 * with property names as keys. CopyFrom overwrites this frame's values with those of another
 * frame.
 */
using System;
using System.Numerics;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;

namespace Entities.Connection
{
	[MessagePackObject(true)]
	public class VisionInputFrame : BaseLiveInputFrame
	{
		public bool HasPose { get; set; }
		public bool HasLeftHand { get; set; }
		public bool HasRightHand { get; set; }
		public bool HasFace { get; set; }
		public bool HasHipPosition { get; set; }
		public Vector3[] PosePositions { get; set; }
		public Vector3[] LeftHandPositions { get; set; }
		public Vector3[] RightHandPositions { get; set; }
		public Vector3[] FacePositions { get; set; }
		public Vector3 HipPosition { get; set; }
		public bool LeftFootContact { get; set; }
		public bool RightFootContact { get; set; }
		public Quaternion HeadRotation { get; set; }

		/// <summary>
		/// copyable must be a VisionInputFrame, otherwise cast is null and the first read throws. A
		/// new array is allocated whenever this frame's array is a different object from the
		/// source's, so after the copy the two frames do not share that array. A null source array
		/// leaves this frame's array as it was, so its matching Has flag is the reliable indicator.
		/// </summary>
		public override void CopyFrom(ICopyable copyable)
		{
			VisionInputFrame cast = copyable as VisionInputFrame;
			this.HasPose = cast.HasPose;
			this.HasLeftHand = cast.HasLeftHand;
			this.HasRightHand = cast.HasRightHand;
			this.HasFace = cast.HasFace;
			this.HasHipPosition = cast.HasHipPosition;

			if (cast.PosePositions != null)
			{
				if (this.PosePositions == null || this.PosePositions != cast.PosePositions)
					this.PosePositions = new Vector3[cast.PosePositions.Length];
				Array.Copy(cast.PosePositions, this.PosePositions, cast.PosePositions.Length);
			}
			if (cast.LeftHandPositions != null)
			{
				if (this.LeftHandPositions == null || this.LeftHandPositions != cast.LeftHandPositions)
					this.LeftHandPositions = new Vector3[cast.LeftHandPositions.Length];
				Array.Copy(cast.LeftHandPositions, this.LeftHandPositions, cast.LeftHandPositions.Length);
			}
			if (cast.RightHandPositions != null)
			{
				if (this.RightHandPositions == null || this.RightHandPositions != cast.RightHandPositions)
					this.RightHandPositions = new Vector3[cast.RightHandPositions.Length];
				Array.Copy(cast.RightHandPositions, this.RightHandPositions, cast.RightHandPositions.Length);
			}
			if (cast.FacePositions != null)
			{
				if (this.FacePositions == null || this.FacePositions != cast.FacePositions)
					this.FacePositions = new Vector3[cast.FacePositions.Length];
				Array.Copy(cast.FacePositions, this.FacePositions, cast.FacePositions.Length);
			}
			this.HipPosition = cast.HipPosition;
			this.LeftFootContact = cast.LeftFootContact;
			this.RightFootContact = cast.RightFootContact;
			this.HeadRotation = cast.HeadRotation;
		}
	}
}
