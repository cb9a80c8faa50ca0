using EntityMathematics.Extensions;

namespace Entities.Components.Locomotion.LocomotionEngine2Five
{
    using EntityTypes.Animation;

    /// <summary>
    /// Lock state for the two feet only; any other bone reads as unlocked and writes to it are
    /// ignored.
    /// </summary>
    public class LockInputFrame : ILockProvider
    {
        public LockInputFrame(ILockProvider source)
        {
            // Only the two foot locks are read from the source, so the new frame holds a copy that
            // later changes to the source do not affect.
            _leftfootLocked = source.GetLocked( HumanBodyBone.LeftFoot);
            _rightfootLocked = source.GetLocked(HumanBodyBone.RightFoot);
        }

        public LockInputFrame(bool left, bool right)
        {
            _leftfootLocked = left;
            _rightfootLocked = right;
        }

        public bool EqualTo(LockInputFrame lockInput)
        {
            // Compares lock values only, not identity; two frames with the same foot states are
            // equal.
            return lockInput._leftfootLocked== _leftfootLocked && lockInput._rightfootLocked == _rightfootLocked;
        }


        /// <summary>
        /// Entries for bones other than the feet are skipped. If a foot appears more than once, the
        /// last entry wins; a foot that is absent stays unlocked.
        /// </summary>
        public LockInputFrame(  (HumanBodyBone humanBodyBone, bool locked)[] inputs)
        {
            for (int i = 0; i<inputs.Length; i++)
            {
                switch (inputs[i].humanBodyBone)
                {
                    case HumanBodyBone.LeftFoot:
                        _leftfootLocked = inputs[i].locked;
                        break;
                    case HumanBodyBone.RightFoot:
                        _rightfootLocked = inputs[i].locked;
                        break;
                    default:
                        break;
                }
            }
        }

        public void SetLocked(HumanBodyBone humanBodyBone, bool locked)
        {
            switch (humanBodyBone)
            {
                case HumanBodyBone.LeftFoot:
                    _leftfootLocked = locked;
                    break;
                case HumanBodyBone.RightFoot:
                    _rightfootLocked = locked;
                    break;
                default:
                    break;
            }
        }

        public bool GetLocked(HumanBodyBone humanBodyBone)
        {
            switch (humanBodyBone)
            {
                case HumanBodyBone.LeftFoot:
                    return _leftfootLocked;
                case HumanBodyBone.RightFoot:
                    return _rightfootLocked;
                default:
                    // Bones other than the two feet always report unlocked.
                    return false;
            }
        }

        public ILockProvider Copy()
        {
            return new LockInputFrame(this);
        }

        public void CopyFrom(LockInputFrame input)
        {
            _leftfootLocked = input._leftfootLocked;
            _rightfootLocked = input._rightfootLocked;
        }

        #region lockProvider

        bool _leftfootLocked;
        bool _rightfootLocked;
        private const HumanBodyBone LEFT_FOOT_BONE = HumanBodyBone.LeftFoot;
        private const HumanBodyBone RIGHT_FOOT_BONE = HumanBodyBone.RightFoot;

        #endregion
    }
}
