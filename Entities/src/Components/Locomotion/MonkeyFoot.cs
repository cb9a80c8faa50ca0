/*
 * Tracks one foot's ground contact for a locomotion solver and derives a root position that keeps
 * a locked foot's contact point fixed in world space. Update reads the collider's lowest point
 * through the transform and snaps the contact height to a grid. LockUpdate records the last four
 * lock start or end frames, and the UpdateFootDown methods use those frames to add slope-based
 * offsets to leg position curves. For rewinding, PreUpdate saves a snapshot of the runtime data
 * every 100 frames, and RetrieveRuntimeData restores the snapshot for an earlier frame. Init must
 * run first, because it sets the transform, the collider and the snapshot array.
 */
using Entities.Animation.AnimXCurves;
using Entities.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using System.Numerics;

namespace Entities.Components.Locomotion
{
    public struct MonkeyFoot
    {
        private MonkeyFootRuntimeData data;
        public bool locked { get => data.locked; }
        public int lockframe0 { get => data.lockframe0; }
        public int lockframe1 { get => data.lockframe1; }
        public int lockframe2 { get => data.lockframe2; }
        public int lockframe3 { get => data.lockframe3; }
        public bool snap { get => data.snap; }
        public float snapSpacing { get => data.snapSpacing; }


        private TransformComponent transform;
        private ICollider collider;
        /// <summary>
        /// Update(false) runs before snapSpacing is stored, so the first contact height is set to
        /// 0. The array gets one slot per started block of 100 frames, for example 250 frames give
        /// 3 slots. Slot 0 is filled immediately.
        /// </summary>
        public void Init(TransformComponent transform, int numberOfFrames, float SnapSpacing = 100f)
        {
            this.transform = transform;
            collider = transform.entity.GetComponentWithInterface<ICollider>();

            Update(false);
            data.locked = false;
            data.snap = false;
            this.data.snapSpacing = SnapSpacing;

            int numberOfControlPoints = CalculateNumberOfCtrlPoints(numberOfFrames);
            _controlPoints = new MonkeyFootRuntimeData[numberOfControlPoints];
            GetRuntimeData(ref _controlPoints[0]);
            _currentControlPoint = -1; //?<-- when he starts, he will find the current control point as it is bigger than zero
        }

        private MonkeyFootRuntimeData[] _controlPoints;
        private const int CONTROL_POINT_DURATION = 100;
        private int CalculateNumberOfCtrlPoints(int numberOfFrames)
        {
            // For example, 99 frames give 1 control point and 100 frames give 2.
            return numberOfFrames / CONTROL_POINT_DURATION + 1;
        }
        public bool IsAllocatedForNumberOfFrames(int numberOfFrames)
        {
            var numberOfControllPoints = CalculateNumberOfCtrlPoints(numberOfFrames);

            return _controlPoints != null && _controlPoints.Length == numberOfControllPoints;
        }

        private int _currentControlPoint;
        /// <summary>
        /// Restores the snapshot of the frame's 100-frame block only when that block has already
        /// been saved. It then moves the current index back to that block, so PreUpdate overwrites
        /// the later snapshots as playback moves forward again.
        /// </summary>
        public void RetrieveRuntimeData(int currentFrame)
        {
            var controlPointIndex = currentFrame / CONTROL_POINT_DURATION;
            if (controlPointIndex <= _currentControlPoint)
            {
                SetRuntimeData(_controlPoints[controlPointIndex]);
                _currentControlPoint = controlPointIndex;
            }
        }
        public void Reset()
        {
            data.locked = false;
        }
        public void GetRuntimeData(ref MonkeyFootRuntimeData runtimeData)
        {
            runtimeData.locked = this.data.locked;
            runtimeData.lockframe0 = this.data.lockframe0;
            runtimeData.lockframe1 = this.data.lockframe1;
            runtimeData.lockframe2 = this.data.lockframe2;
            runtimeData.lockframe3 = this.data.lockframe3;
            runtimeData.snap = this.data.snap;
            runtimeData.snapSpacing = this.data.snapSpacing;

            runtimeData.localCollisionPoint = this.data.localCollisionPoint;
            runtimeData.worldCollisionPoint = this.data.worldCollisionPoint;
        }

        public void SetRuntimeData(MonkeyFootRuntimeData runtimeData)
        {
            this.data.locked = runtimeData.locked;
            this.data.lockframe0 = runtimeData.lockframe0;
            this.data.lockframe1 = runtimeData.lockframe1;
            this.data.lockframe2 = runtimeData.lockframe2;
            this.data.lockframe3 = runtimeData.lockframe3;
            this.data.snap = runtimeData.snap;
            this.data.snapSpacing = runtimeData.snapSpacing;

            this.data.localCollisionPoint = runtimeData.localCollisionPoint;
            this.data.worldCollisionPoint = runtimeData.worldCollisionPoint;
        }

        /// <summary>
        /// unlockStart is true on the frame isLocked turns on, and unlockEnd on the frame it turns
        /// off. Each transition pushes the frame into lockframe3 and shifts older ones down, so
        /// lockframe0 is the oldest of the last four transitions. snap stays true only on the frame
        /// a lock begins.
        /// </summary>
        public void LockUpdate(int currentFrame, bool isLocked)
        {
            bool unlockStart = isLocked && !this.locked;
            bool unlockEnd = !isLocked && this.locked;

            //This is just to preserve the last as most of the logic is using them for smooting
            if (unlockStart || unlockEnd)
            {
                data.lockframe0 = data.lockframe1;
                data.lockframe1 = data.lockframe2;
                data.lockframe2 = data.lockframe3;
                data.lockframe3 = currentFrame;
            }
            data.snap = unlockStart;
            data.locked = isLocked;

        }

        /// <summary>
        /// Shifts the stored world contact point, so a locked foot moves with the teleported body.
        /// </summary>
        public void Teleport(Vector3 amount)
        {
            data.worldCollisionPoint += amount;
        }

        /// <summary>
        /// Saves the current state the first time a frame enters a new 100-frame block, for example
        /// at frame 100 into slot 1. Frames past the array's last slot are not saved.
        /// </summary>
        public void PreUpdate(int currentFrame)
        {
            var controlPointIndex = currentFrame / CONTROL_POINT_DURATION;
            if (controlPointIndex > _currentControlPoint &&
                controlPointIndex < _controlPoints.Length)
            {
                GetRuntimeData(ref _controlPoints[controlPointIndex]);
                _currentControlPoint = controlPointIndex;
            }

        }
        /// <summary>
        /// Returns the corrected root position without writing it to the transform. The offset is
        /// the collider's lowest point minus the transform position. The previous offset, stored in
        /// local space, is rotated by the current rotation so that a locked foot can follow
        /// rotation changes. Heights are rounded to multiples of snapSpacing, for example spacing
        /// 100 and height 149 round to 100, or set to 0 when the spacing is not positive.
        /// </summary>
        public Vector3 Update(bool init = false)
        {
            var position = transform.position;
            var rotation = transform.rotation;

            var collisionPointBeforeLocomotion = collider.LowestPoint() - position;  //Retrieve data from Collider Component (collider.LowestPoint())


            var collisionPointBeforeLocomotionInRotationSpace = rotation.MultiplyWithVector(data.localCollisionPoint);
            data.localCollisionPoint = Quaternion.Inverse(rotation).MultiplyWithVector(collisionPointBeforeLocomotion);


            // A free foot, or the init pass, puts the contact point at the current lowest point
            // and clears the lock.
            if (init || !locked)
            {
                data.worldCollisionPoint = position + collisionPointBeforeLocomotion;
                data.worldCollisionPoint.Y = (snapSpacing > 0f && !init) ? snapSpacing * Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) : 0;
                data.locked = false;
            }
            else
            {
                // A locked foot keeps its world contact point. Only the horizontal change in
                // offset caused by rotation is added, so the foot pivots in place instead of
                // sliding.
                var collisionPointDeltaInWorldSpace = collisionPointBeforeLocomotion - collisionPointBeforeLocomotionInRotationSpace;

                data.worldCollisionPoint.X += collisionPointDeltaInWorldSpace.X;
                data.worldCollisionPoint.Z += collisionPointDeltaInWorldSpace.Z;
                data.worldCollisionPoint.Y = (snapSpacing > 0f) ? snapSpacing * Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) : 0;
            }

            var collisionPointComputed = data.worldCollisionPoint - collisionPointBeforeLocomotion;
            var feetCorrectedPosition = (locked == true) ? collisionPointComputed : position;

            // The position is raised so the lowest point never falls below height 0.
            if (feetCorrectedPosition.Y + collisionPointBeforeLocomotion.Y < 0f)
                feetCorrectedPosition.Y = -collisionPointBeforeLocomotion.Y;

            data.worldCollisionPoint = feetCorrectedPosition + collisionPointBeforeLocomotion;
            data.worldCollisionPoint.Y = snapSpacing > 0f ? snapSpacing * Mathf.RoundToInt(data.worldCollisionPoint.Y / snapSpacing) : 0;
            return feetCorrectedPosition;
        }
        /// <summary>
        /// Runs only on the frame a lock starts. It uses half the step of the main curve at
        /// lockframe2 with Y zeroed, and adds it to the additive curve as a ramp up from fallOff0
        /// to lockframe1, a constant from lockframe1 to lockframe2, and a fading negative ramp up
        /// to fallOff3. Each fall-off is limited to one control-point duration (100 frames) and to
        /// the neighbouring lock frame.
        /// </summary>
        public void UpdateFootDown(Vector3Curve legPositionsMain, Vector3Curve legPositionsAdditive)
        {
            if (snap == false)
                return;

            var lockframes = new[] { lockframe0, lockframe1, lockframe2, lockframe3 };
            var initialSample = legPositionsMain.GetKeyValue(lockframes[2]);
            var previousSample = legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[2] - 1)));
            var slopeAverage = (initialSample - previousSample) / 2f;
            slopeAverage.Y = 0f;

            var fallOff0 = Mathf.Max(lockframes[0], lockframes[1] - CONTROL_POINT_DURATION);
            var fallOff3 = Mathf.Min(lockframes[2] + CONTROL_POINT_DURATION, lockframes[3]);

            var slowDown = slopeAverage;
            for (int index = fallOff0; index < lockframes[1]; index++)
            {
                var alpha = Mathf.InverseLerp(fallOff0, lockframes[1], index);
                legPositionsAdditive.AddKeyValue(index, alpha * slowDown);
            }

            var speedUp = -slopeAverage;
            for (int index = lockframes[1]; index < lockframes[2]; index++)
            {
                legPositionsAdditive.AddKeyValue(index, slopeAverage);
            }

            for (int index = lockframes[2]; index < fallOff3; index++)
            {
                var alpha = Mathf.InverseLerp(lockframes[2], fallOff3, index);
                legPositionsAdditive.AddKeyValue(index, (1f - alpha) * speedUp);
            }
        }

        /// <summary>
        /// Writes directly into the main curve. slopeinit is half the change from just before
        /// lockframe1 to lockframe2, with Y zeroed, and slopepost is the single-frame step back
        /// from lockframe2. Between lockframe2 and lockframe3 the added value blends slopeinit plus
        /// slopepost, which fades out over the last FallOff frames, with slopefin, the final step
        /// at lockframe3, which fades in over the first FallOff frames.
        /// </summary>
        public void UpdateFootDown_forVision(Vector3Curve legPositionsMain, int FallOff = 250)
        {
            if (snap == false)
                return;

            var lockframes = new[] { lockframe0, lockframe1, lockframe2, lockframe3 };
            var previousSample = legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[1] - 1)));
            var initialSample = legPositionsMain.GetKeyValue(lockframes[2]);
            var postSample = legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[2] - 1)));

            var slopeinit = (initialSample - previousSample) / 2f;   // initial stance phase    y[i]-y[i-1]
            var slopepost = (postSample - initialSample);
            var slopefin = (legPositionsMain.GetKeyValue(lockframes[3]) - legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[3] - 1)))); //final swing phase y[f]-y[f-1]
            slopeinit.Y = 0f;

            var fallOff0 = Mathf.Max(lockframes[0], lockframes[1] - FallOff);

            for (int index = fallOff0; index < lockframes[1]; index++)
            {
                var alpha = Mathf.InverseLerp(fallOff0, lockframes[1], index);
                legPositionsMain.AddKeyValue(index, alpha * slopeinit);
            }

            for (int index = lockframes[1]; index < lockframes[2]; index++)
            {
                legPositionsMain.AddKeyValue(index, slopeinit);
            }

            for (int index = lockframes[2]; index < lockframes[3]; index++)
            {
                var alpha1 = Mathf.InverseLerp(lockframes[2], Mathf.Min(lockframes[2] + FallOff, lockframes[3]), index);
                var alpha = Mathf.InverseLerp(Mathf.Max(lockframes[2], lockframes[3] - FallOff), lockframes[3], index);
                legPositionsMain.AddKeyValue(index, (slopeinit + slopepost) * (1 - alpha) + slopefin * alpha1);
            }
        }

        /// <summary>
        /// Closes the last swing once the foot is unlocked. The fall-off is fixed at 15 frames
        /// whatever FallOff is passed, and the lock frames are shifted so that lockframe3 takes the
        /// earlier role of lockframe2 and the curve's last key index marks the end.
        /// </summary>
        public void UpdateFootDown_forVision_Finish(Vector3Curve legPositionsMain, int FallOff = 250)
        {
            FallOff = 15;
            var currentFrame = legPositionsMain.keyCount - 1;
            if (locked == true)
                return;

            var lockframes = new[] { lockframe1, lockframe2, lockframe3, currentFrame };
            var previousSample = legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[1] - 1)));
            var initialSample = legPositionsMain.GetKeyValue(lockframes[2]);
            var postSample = legPositionsMain.GetKeyValue((Mathf.Max(0, lockframes[2] - 1)));

            var slopeinit = (initialSample - previousSample) / 2f;   // initial stance phase    y[i]-y[i-1]
            var slopepost = (postSample - initialSample);
            slopeinit.Y = 0f;

            var fallOff0 = Mathf.Max(lockframes[0], lockframes[1] - FallOff);

            for (int index = fallOff0; index < lockframes[1]; index++)
            {
                var alpha = Mathf.InverseLerp(fallOff0, lockframes[1], index);
                legPositionsMain.AddKeyValue(index, alpha * slopeinit);
            }

            for (int index = lockframes[1]; index < lockframes[2]; index++)
            {
                legPositionsMain.AddKeyValue(index, slopeinit);
            }

            for (int index = lockframes[2]; index < lockframes[3]; index++)
            {
                var alpha = Mathf.InverseLerp(Mathf.Max(lockframes[2], lockframes[3] - FallOff), lockframes[3], index);
                legPositionsMain.AddKeyValue(index, (slopeinit + slopepost) * (1 - alpha));
            }
        }
    }


}
