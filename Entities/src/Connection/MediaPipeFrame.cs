/*
 * A serializable live input frame that carries tracked landmark positions for pose, hands and
 * face, along with hip position, foot contact flags and head rotation. Each optional part has its
 * own Has flag. MessagePackObject(true) makes MessagePack key each public property by its name.
 * CopyFrom overwrites this frame from another frame, copying the four position arrays element by
 * element and assigning the remaining values directly.
 */
using System;
using System.Numerics;
using EntityTypes.LiveInputFrames;
using MessagePack;

namespace Entities.Connection
{
    [MessagePackObject(true)]
    public class MediaPipeFrame : BaseLiveInputFrame
    {
        public bool HasPose { get; set; }
        public bool HasLeftHand { get; set; }
        public bool HasRightHand { get; set; }
        public bool HasFace { get; set; }
        public bool HasHipPosition { get; set; }
        /// <summary>
        /// Any of the position arrays may be null; CopyFrom then leaves this frame's matching array
        /// as it was.
        /// </summary>
        public Vector3[] PosePositions { get; set; }
        public Vector3[] LeftHandPositions { get; set; }
        public Vector3[] RightHandPositions { get; set; }
        public Vector3[] FacePositions { get; set; }
        public Vector3 HipPosition { get; set; }
        public bool LeftFootContact { get; set; }
        public bool RightFootContact { get; set; }
        public Quaternion HeadRotation { get; set; }

        /// <summary>
        /// The argument must be a MediaPipeFrame: the as cast gives null for any other type, and
        /// the first property read then throws a NullReferenceException.
        /// </summary>
        public override void CopyFrom(EntityTypes.ICopyable copyable)
        {
            MediaPipeFrame source = copyable as MediaPipeFrame;
            this.HasPose = source.HasPose;
            this.HasLeftHand = source.HasLeftHand;
            this.HasRightHand = source.HasRightHand;
            this.HasFace = source.HasFace;
            this.HasHipPosition = source.HasHipPosition;
            // A null source array is skipped, so this frame keeps its earlier array even though
            // the Has flags above were already overwritten.
            if (source.PosePositions != null)
            {
                // A new array of the source's length is allocated unless both frames already hold
                // the very same array, and then every element is copied into it.
                if (this.PosePositions == null || this.PosePositions != source.PosePositions)
                    this.PosePositions = new Vector3[source.PosePositions.Length];
                Array.Copy(source.PosePositions, this.PosePositions, source.PosePositions.Length);
            }
            if (source.LeftHandPositions != null)
            {
                if (this.LeftHandPositions == null || this.LeftHandPositions != source.LeftHandPositions)
                    this.LeftHandPositions = new Vector3[source.LeftHandPositions.Length];
                Array.Copy(source.LeftHandPositions, this.LeftHandPositions, source.LeftHandPositions.Length);
            }
            if (source.RightHandPositions != null)
            {
                if (this.RightHandPositions == null || this.RightHandPositions != source.RightHandPositions)
                    this.RightHandPositions = new Vector3[source.RightHandPositions.Length];
                Array.Copy(source.RightHandPositions, this.RightHandPositions, source.RightHandPositions.Length);
            }
            if (source.FacePositions != null)
            {
                if (this.FacePositions == null || this.FacePositions != source.FacePositions)
                    this.FacePositions = new Vector3[source.FacePositions.Length];
                Array.Copy(source.FacePositions, this.FacePositions, source.FacePositions.Length);
            }
            // Vector3 and Quaternion are structs, so a plain assignment copies their values.
            this.HipPosition = source.HipPosition;
            this.LeftFootContact = source.LeftFootContact;
            this.RightFootContact = source.RightFootContact;
            this.HeadRotation = source.HeadRotation;
        }
    }
}
