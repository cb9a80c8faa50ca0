using MessagePack;

namespace EntityTypes.Bones
{
    /// <summary>
    /// Skinning of one vertex by up to four bones: boneIndexN into the mesh's bones, weightN its
    /// share.
    /// </summary>
    [MessagePackObject]
    public struct BoneWeight
    {
        [Key("weight0")]
        public float weight0;

        [Key("weight1")]
        public float weight1;

        [Key("weight2")]
        public float weight2;

        [Key("weight3")]
        public float weight3;

        [Key("boneIndex0")]
        public int boneIndex0;

        [Key("boneIndex1")]
        public int boneIndex1;

        [Key("boneIndex2")]
        public int boneIndex2;

        [Key("boneIndex3")]
        public int boneIndex3;
    }
}
