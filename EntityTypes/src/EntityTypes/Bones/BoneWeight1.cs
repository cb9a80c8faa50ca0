using MessagePack;

namespace EntityTypes.Bones
{
    /// <summary>
    /// BoneWeight that only contains NORMALIZED weights (they add up to 1)
    /// </summary>
    [MessagePackObject]
    public struct BoneWeight1
    {
        // Weights of the influencing bones, each ranging from 0 to 1.
        [Key("weights")]
        public float[] weights;

        // Indices of the influencing bones.
        [Key("indices")]
        public int[] indices;
    }
}
