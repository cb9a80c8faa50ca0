/*
 * Smooths foot contact input and the resulting lock estimates around a
 * BipedalLocomotionLockMaster. Each Update writes the newest left and right samples into
 * seven-slot ring buffers and averages positions and rotations over the window. It passes these on
 * with the acceleration from three updates back, then averages the inner master's last eleven
 * estimates, locking a foot when that mean is at least 0.1. GetRealTimeLock runs a separate
 * acceleration-only test on the same buffers. Element 0 of each input array is the left foot and
 * element 1 the right.
 */
using Entities.Components.Locomotion;
using System.Numerics;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using EntityMathematics.Extensions;
using EntityMathematics;
using EntityTypes.Animation;
using EntityTypes;

namespace Entities.Components.Locomotion
{
    public class BufferedBipedalLocomotionLockMaster : ILockProvider
    {
        private BipedalLocomotionLockMaster _bipedalLocomotionLockMaster;
        TimeLong _time;
        public bool LeftLocked() => _locks[0];
        public bool RightLocked() => _locks[1];
        public bool GetLocked(HumanBodyBone bone)
        {
            switch (bone)
            {
                case HumanBodyBone.LeftLowerLeg: return _locks[0];
                case HumanBodyBone.RightLowerLeg: return _locks[1];
                default: return false;
            }
        }

        /// <summary>
        /// Holds the result of the latest Update, left at index 0 and right at 1; both are false
        /// until the first Update.
        /// </summary>
        private readonly bool[] _locks = new bool[2];

        /// <summary>
        /// This is the constructor's array itself, and Update overwrites its first two elements, so
        /// the caller's array changes as well.
        /// </summary>
        private readonly ContactInput[] _bufferedInput;
        /// <summary>
        /// Reported latency equals the output window size, 11 updates.
        /// </summary>
        public static int FixedFrameLatency => OUTPUT_BUFFER_SIZE;
        private const int INPUT_BUFFER_SIZE = 7;
        private const int OUTPUT_BUFFER_SIZE = 11;
        /// <summary>
        /// With 7 slots, the slot 3 behind the newest sits in the middle of the window.
        /// </summary>
        private const int INPUT_BUFFER_MIDDLE = 3;

        Vector3[] _leftPositions = new Vector3[INPUT_BUFFER_SIZE];
        Vector3[] _rightPositions = new Vector3[INPUT_BUFFER_SIZE];
        Quaternion[] _leftRotations = new Quaternion[INPUT_BUFFER_SIZE];
        Quaternion[] _rightRotations = new Quaternion[INPUT_BUFFER_SIZE];
        Vector3[] _leftAccelerations = new Vector3[INPUT_BUFFER_SIZE];
        Vector3[] _rightAccelerations = new Vector3[INPUT_BUFFER_SIZE];
        float[] _leftLocksEstimates = new float[OUTPUT_BUFFER_SIZE];
        float[] _rightLocksEstimates = new float[OUTPUT_BUFFER_SIZE];
        int _inputBufferIndex = 0;
        int _outputBufferIndex = 0;

        public BufferedBipedalLocomotionLockMaster(ContactInput[] initialpositions)
        {
            _bipedalLocomotionLockMaster = new BipedalLocomotionLockMaster(initialpositions);
            _bufferedInput = initialpositions;

            // Seeding every slot with the start pose keeps the first averages from being pulled
            // toward zero; acceleration slots are not seeded and start at zero.
            for (int i = 0; i < INPUT_BUFFER_SIZE; i++)
            {
                _leftPositions[i] = initialpositions[0].position;
                _rightPositions[i] = initialpositions[1].position;
                _leftRotations[i] = initialpositions[0].orientation;
                _rightRotations[i] = initialpositions[1].orientation;
            }

            // Starting at 0.5 keeps both feet locked at first: with a stream of zero estimates the
            // mean stays at 0.136 after 8 updates and drops to 2*0.5/11 ≈ 0.09, below 0.1, after
            // 9.
            for (int i = 0; i < OUTPUT_BUFFER_SIZE; i++)
            {
                _leftLocksEstimates[i] = 0.5f;
                _rightLocksEstimates[i] = 0.5f;
            }
        }

        /// <summary>
        /// A foot reads locked only when both the window-average acceleration and one buffered
        /// sample have a magnitude within thresh of 1; with the default 0.01, 1.005 passes and 1.02
        /// fails. Only the buffers are read, and _locks stays unchanged.
        /// </summary>
        public void GetRealTimeLock(out bool LeftLocked, out bool RightLocked, float thresh = 0.01f)
        {
            var accL = AvgVector3(_leftAccelerations);
            var accR = AvgVector3(_rightAccelerations);
            int previous = (INPUT_BUFFER_MIDDLE + _inputBufferIndex - 1) % INPUT_BUFFER_SIZE;

            bool accelerationMotionFilterLeft = AccelerationMotion(accL, thresh);
            bool accelerationMotionFilterRight = AccelerationMotion(accR, thresh);

            bool velocityMotionFilterLeft = AccelerationMotion(_leftAccelerations[previous], thresh);
            bool velocityMotionFilterRight = AccelerationMotion(_rightAccelerations[previous], thresh);

            LeftLocked = accelerationMotionFilterLeft && velocityMotionFilterLeft;
            RightLocked = accelerationMotionFilterRight && velocityMotionFilterRight;
        }

        bool AccelerationMotion(Vector3 accl, float thresh)
        {
            var magnitude = accl.Magnitude();
            return Mathf.Abs(magnitude - 1) < thresh;
        }

        public void Update(ContactInput[] input, TimeLong deltaTime, out bool LeftLocked, out bool RightLocked)
        {
            _time += deltaTime;

            _leftPositions[_inputBufferIndex] = input[0].position;
            _rightPositions[_inputBufferIndex] = input[1].position;
            _leftRotations[_inputBufferIndex] = input[0].orientation;
            _rightRotations[_inputBufferIndex] = input[1].orientation;
            _leftAccelerations[_inputBufferIndex] = input[0].acceleration;
            _rightAccelerations[_inputBufferIndex] = input[1].acceleration;

            // This is the slot three writes back from the one just written; adding
            // INPUT_BUFFER_SIZE keeps the modulo operand non-negative, so index 1 gives (1-3+7)%7
            // = 5.
            int mid = (_inputBufferIndex - INPUT_BUFFER_MIDDLE + INPUT_BUFFER_SIZE) % INPUT_BUFFER_SIZE;
            _bufferedInput[0] = new ContactInput(AvgVector3(_leftPositions), AvgQuaternion(_leftRotations), _leftAccelerations[mid]);
            _bufferedInput[1] = new ContactInput(AvgVector3(_rightPositions), AvgQuaternion(_rightRotations), _rightAccelerations[mid]);

            // The index advances before the inner update, so later GetRealTimeLock calls see it
            // pointing at the next slot to be written.
            _inputBufferIndex = (_inputBufferIndex + 1) % INPUT_BUFFER_SIZE;
            _bipedalLocomotionLockMaster.Update(_bufferedInput, _time);
            var estimates = _bipedalLocomotionLockMaster.Locks;
            _leftLocksEstimates[_outputBufferIndex] = estimates[0];
            _rightLocksEstimates[_outputBufferIndex] = estimates[1];
            _outputBufferIndex = (_outputBufferIndex + 1) % OUTPUT_BUFFER_SIZE;

            // The mean over all eleven estimates must reach 0.1 to lock.
            _locks[0] = AvgFloat(_leftLocksEstimates) >= 0.1f;
            _locks[1] = AvgFloat(_rightLocksEstimates) >= 0.1f;

            LeftLocked = _locks[0];
            RightLocked = _locks[1];
        }

        Vector3 AvgVector3(Vector3[] vectors)
        {
            var acc = Vector3.Zero;
            for (int i = 0; i < vectors.Length; i++)
                acc += vectors[i];
            return acc / vectors.Length;
        }

        float AvgFloat(float[] floats)
        {
            float acc = 0;
            for (int i = 0; i < floats.Length; i++)
                acc += floats[i];
            return acc / floats.Length;
        }

        /// <summary>
        /// Computes a running mean by incremental lerp. The i-th quaternion gets weight 1/i, so the
        /// Identity start drops out at the first step.
        /// </summary>
        Quaternion AvgQuaternion(Quaternion[] quats)
        {
            Quaternion avg = Quaternion.Identity;
            int count = 0;
            for (int i = 0; i < quats.Length; i++)
            {
                count++;
                avg = Quaternion.Lerp(avg, quats[i], 1f / count);
            }

            return avg;
        }

    }
}
