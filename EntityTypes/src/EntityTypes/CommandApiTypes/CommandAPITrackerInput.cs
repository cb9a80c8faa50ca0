using EntityTypes.Animation;
using System;
using System.Collections.Generic;
using System.Numerics;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    [Serializable]
    public class CommandAPITrackerInput
    {
        [JsonProperty(PropertyName = "device_id")]
        public string deviceID { get; set; }

        /// <summary>
        /// The bone name for attaching the tracker to
        /// </summary>
        [JsonProperty(PropertyName = "bone_attached")]
        public string boneAttached { get; set; }

        [JsonProperty(PropertyName = "position")]
        public Vector3 position { get; set; }

        [JsonProperty(PropertyName = "rotation")]
        public Quaternion rotation { get; set; }

        [JsonProperty(PropertyName = "timeout")]
        public float timeout { get; set; }

        [JsonProperty(PropertyName = "is_query_only")]
        public bool isQueryOnly { get; set; }

        /// <summary>
        /// The Actor guid for pairing
        /// </summary>
        public Guid actorGuid { get; set; }


        /// <summary>
        /// The index of the bone for attaching the tracker
        /// </summary>
        [NonSerialized]
        private HumanBodyBone _boneAttachedIndex;

        /// <summary>
        /// Derived from boneAttached by UpdateBoneAttached. The backing field is excluded from
        /// [Serializable] formatters.
        /// </summary>
        public HumanBodyBone boneAttachedIndex
        {
            get => _boneAttachedIndex;
            set => _boneAttachedIndex = value;
        }

        public bool UpdateBoneAttached()
        {
            // Reset first, so a null or empty bone name yields Hips and returns true.
            boneAttachedIndex = HumanBodyBone.Hips;

            if (!string.IsNullOrEmpty(boneAttached))
            {
                // The name table is built once, on first use, and shared by all instances.
                if (s_boneAttachedMap == null)
                {
                    s_boneAttachedMap = new Dictionary<string, HumanBodyBone>();
                    // Every name of the bones 0 to 68 is accepted, other names of the same bone
                    // included; NONE, LastBone and the bones after it are not.
                    foreach (string fieldName in Enum.GetNames(typeof(HumanBodyBone)))
                    {
                        HumanBodyBone bone = Enum.Parse<HumanBodyBone>(fieldName);
                        if (bone >= HumanBodyBone.Hips && bone < HumanBodyBone.LastBone)
                        {
                            s_boneAttachedMap.Add(fieldName, bone);
                        }
                    }
                }

                // The lookup is case-sensitive. An unknown name overwrites the index with the
                // enum's default value and returns false.
                if (!s_boneAttachedMap.TryGetValue(boneAttached, out _boneAttachedIndex))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A map stores bone name - bone index pairs for parsing bone_attached JSON value
        /// </summary>
        [NonSerialized]
        private static Dictionary<string, HumanBodyBone> s_boneAttachedMap;


        public override string ToString()
        {
            return $"{deviceID}, {boneAttached}, {position}, {rotation}, {timeout}";
        }
    }
}
