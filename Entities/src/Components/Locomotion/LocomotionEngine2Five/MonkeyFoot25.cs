using Entities.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using System.Numerics;

namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    /// <summary>
    /// Per-foot lock state. It snaps the ground contact point to the floor and takes a snapshot of
    /// its state every 100 frames so replays can rewind.
    /// </summary>
    public struct MonkeyFoot25
    {
        public bool locked => _data.locked;
        public int lockframe0 => _data.lockframe0;
        public int lockframe1 => _data.lockframe1;
        public int lockframe2 => _data.lockframe2;
        public int lockframe3 => _data.lockframe3;
        public bool snap => _data.snap;
        public float snapSpacing => _data.snapSpacing;
        MonkeyFoot25RuntimeData _data;
        ITransform _transform;
        ICollider _collider;
        MonkeyFoot25RuntimeData[] _controlPoints;
        const int CONTROL_POINT_DURATION = 100;
        int _currentControlPoint;

        public void Init(ITransform transform, int numberOfFrames, ICollider collider, float SnapSpacing = 100)
        {
            _transform = transform;
            _collider = collider;
            // Runs before the lock flags are set, so the contact point follows the sensor and Y is
            // forced to 0.
            Update(false);
            _data.locked = false;
            _data.snap = false;
            _data.snapSpacing = SnapSpacing;

            // For 250 frames this gives 250/100 + 1 = 3 snapshots, at frames 0, 100 and 200.
            var count = CalculateNumberOfCtrlPoints(numberOfFrames);
            _controlPoints = new MonkeyFoot25RuntimeData[count];
            GetRuntimeData(ref _controlPoints[0]);
            // -1 lets PreUpdate record snapshot 0 again on the first frame.
            _currentControlPoint = -1;
        }

        private int CalculateNumberOfCtrlPoints(int numberOfFrames)
        {
            return numberOfFrames / CONTROL_POINT_DURATION + 1;
        }

        public bool IsAllocatedForNumberOfFrames(int numberOfFrames)
        {
            var count = CalculateNumberOfCtrlPoints(numberOfFrames);
            return _controlPoints != null && _controlPoints.Length == count;
        }

        public void RetrieveRuntimeData(int currentFrame)
        {
            int currCtrlPoint = currentFrame / CONTROL_POINT_DURATION;
            // Only rewinds to a snapshot already recorded; a snapshot past the latest one recorded
            // is left untouched.
            if (currCtrlPoint <= _currentControlPoint) // Runtime data is set before Update() function. Preupdate() makes sure that this only happens if _currentControlPoint is in the past
            {
                SetRuntimeData(_controlPoints[currCtrlPoint]);
                _currentControlPoint = currCtrlPoint;
            }
        }

        public void Reset()
        {
            _data.locked = false;
        }

        public void GetRuntimeData(ref MonkeyFoot25RuntimeData runtimeData)
        {
            runtimeData.locked = _data.locked;
            runtimeData.lockframe0 = _data.lockframe0;
            runtimeData.lockframe1 = _data.lockframe1;
            runtimeData.lockframe2 = _data.lockframe2;
            runtimeData.lockframe3 = _data.lockframe3;
            runtimeData.snap = _data.snap;
            runtimeData.snapSpacing = _data.snapSpacing;
            runtimeData.localCollisionPoint = _data.localCollisionPoint;
            runtimeData.worldCollisionPoint = _data.worldCollisionPoint;
        }

        public void SetRuntimeData(MonkeyFoot25RuntimeData runtimeData)
        {
            _data.locked = runtimeData.locked;
            _data.lockframe0 = runtimeData.lockframe0;
            _data.lockframe1 = runtimeData.lockframe1;
            _data.lockframe2 = runtimeData.lockframe2;
            _data.lockframe3 = runtimeData.lockframe3;
            _data.snap = runtimeData.snap;
            _data.snapSpacing = runtimeData.snapSpacing;
            _data.localCollisionPoint = runtimeData.localCollisionPoint;
            _data.worldCollisionPoint = runtimeData.worldCollisionPoint;
        }

        /// <summary>
        /// Keeps the frames of the last four lock transitions, with lockframe3 the newest.
        /// </summary>
        public void LockUpdate(int currentFrame, bool isLocked)
        {
            bool justLocked = isLocked && !locked;
            bool justUnlocked = !isLocked && locked;
            if (justLocked || justUnlocked)
            {
                _data.lockframe0 = _data.lockframe1;
                _data.lockframe1 = _data.lockframe2;
                _data.lockframe2 = _data.lockframe3;
                _data.lockframe3 = currentFrame;
            }
            // Snap is true only on the frame the lock starts.
            _data.snap = justLocked;
            _data.locked = isLocked;
        }

        public void Teleport(Vector3 amount)
        {
            _data.worldCollisionPoint += amount;
        }



        public void PreUpdate(int currentFrame)
        {
            int currCtrlPoint = currentFrame / CONTROL_POINT_DURATION;
            // Frames beyond the allocated range record nothing, so the last snapshot stays in
            // place.
            if (currCtrlPoint > _currentControlPoint && currCtrlPoint < _controlPoints.Length)
            {
                GetRuntimeData(ref _controlPoints[currCtrlPoint]);
                _currentControlPoint = currCtrlPoint;
            }
        }

        // Algorithm:
        // Outputs: worldCollisionPoint, locked
        // Take into consideration:   lastCollisionPoint (== last worldCollisionPoint), localCollisionPoint, locked
        // LOCK:
        //    if (locked)
        //        lastCollisionPoint moves by the horizontal change of the collider contact offset
        //        newPos = lastCollisionPoint - current contact offset
        //    else
        //        worldCollisionPoint = sensor position + current contact offset
        // Then the foot sole is kept at or above Y = 0 and the worldCollisionPoint Y value is rounded to the snap spacing.
        public Vector3 Update(bool init = false)
        {
            var worldPos = _transform.GetWorldPosition();
            var worldRot = _transform.GetWorldRotation();
            // Contact offset from the sensor to the lowest collider point, in world space.
            var newWorldCollider = _collider.LowestPoint() - worldPos; // lowest collider point in world space - sensor position in world space

            var localsensorOffset = worldRot.MultiplyWithVector(_data.localCollisionPoint); // previous contact offset translated into world space
            // Stored in sensor space so next frame it can be rotated by the new orientation.
            _data.localCollisionPoint = Quaternion.Inverse(worldRot).MultiplyWithVector(newWorldCollider); //translate into localposition

            Vector3 newWorldPos;
            if (init || !locked)
            { // if not locked, the collision point follows the sensor
                _data.worldCollisionPoint = worldPos + newWorldCollider;
                // While unlocked, Y is rounded to the snap spacing. With spacing 100 and Y 149 it
                // becomes 100; on init, or when spacing is 0 or less, Y is 0.
                _data.worldCollisionPoint.Y = snapSpacing > 0 && !init ? Mathf.RoundToInt((_data.worldCollisionPoint.Y) / snapSpacing) * snapSpacing : 0;
                _data.locked = false;
            }
            else
            {
                // While locked, only the horizontal change in contact offset moves the point, so
                // rotating the foot rolls the contact without sliding it vertically.
                var contactOffsetChange = newWorldCollider - localsensorOffset; // change of the contact offset in world space
                _data.worldCollisionPoint.X += contactOffsetChange.X;
                _data.worldCollisionPoint.Z += contactOffsetChange.Z;
                _data.worldCollisionPoint.Y = snapSpacing > 0 ? Mathf.RoundToInt((_data.worldCollisionPoint.Y) / snapSpacing) * snapSpacing : 0;
            }
            // if locked:
            //   Let the worldCollisionpoint be at the ground level.
            newWorldPos = _data.worldCollisionPoint - newWorldCollider;
            // Locked feet take the position implied by the pinned contact; unlocked feet keep the
            // sensor position.
            var val = locked ? newWorldPos : worldPos;
            // Keeps the lowest collider point at or above Y = 0.
            if (val.Y + newWorldCollider.Y < 0)
                val.Y = -newWorldCollider.Y;
            _data.worldCollisionPoint = val + newWorldCollider;
            _data.worldCollisionPoint.Y = snapSpacing > 0 ? Mathf.RoundToInt((_data.worldCollisionPoint.Y) / snapSpacing) * snapSpacing : 0;

            // Returns the corrected sensor position. The contact point's Y is re-snapped
            // afterwards, so it can differ from the collider height.
            return val;
        }
    }
}
