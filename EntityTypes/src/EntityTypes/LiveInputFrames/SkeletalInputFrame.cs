using MessagePack;

namespace EntityTypes.LiveInputFrames
{
    /// <summary>
    /// A skeleton frame from a body tracking source. A definition frame carries the joint
    /// hierarchy (jointIds with parentJointIds) and rest pose; a data frame carries the current
    /// positions and rotations, one entry per joint in jointIds order.
    /// </summary>
    [MessagePackObject(true)]
    public class SkeletalInputFrame : BaseLiveInputFrame
    {
        public int frameNumber { get; set; }

        public int[] jointIds { get; set; }
        public int[] parentJointIds { get; set; }

        public float[] positionsX { get; set; }
        public float[] positionsY { get; set; }
        public float[] positionsZ { get; set; }

        public float[] rotationsX { get; set; }
        public float[] rotationsY { get; set; }
        public float[] rotationsZ { get; set; }
        public float[] rotationsW { get; set; }

        public void SetDefinitionFlag(bool isDefinition)
        {
            this.isDefinition = isDefinition;
        }

        /// <summary>
        /// Copies the base fields and clones the joint arrays, so the copy keeps its values when
        /// the source frame is refilled.
        /// </summary>
        public override void CopyFrom(ICopyable copyable)
        {
            base.CopyFrom(copyable);
            SkeletalInputFrame frame = (SkeletalInputFrame)copyable;

            frameNumber = frame.frameNumber;
            jointIds = (int[])frame.jointIds?.Clone();
            parentJointIds = (int[])frame.parentJointIds?.Clone();
            positionsX = (float[])frame.positionsX?.Clone();
            positionsY = (float[])frame.positionsY?.Clone();
            positionsZ = (float[])frame.positionsZ?.Clone();
            rotationsX = (float[])frame.rotationsX?.Clone();
            rotationsY = (float[])frame.rotationsY?.Clone();
            rotationsZ = (float[])frame.rotationsZ?.Clone();
            rotationsW = (float[])frame.rotationsW?.Clone();
        }
    }
}
