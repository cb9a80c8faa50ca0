using System.Collections.Generic;

using MessagePack;
using EntityTypes.Animation;

namespace Entities.Character.Humanoid
{
    [MessagePackObject()]
    public class HumanoidCharacterBoneMap : ICharacterMap
    {
        /// <summary>
        /// Tells how bone names were matched when this map was found.
        /// </summary>
        public enum NameMatchingPattern
        {
            /// <summary>
            /// Exact
            /// </summary>
            Exact,
            /// <summary>
            /// Contains
            /// </summary>
            Contains,
            /// <summary>
            /// If ToString of bone starts with a string, select
            /// </summary>
            Pre,
            /// <summary>
            /// If ToString of bone ends with a string, select
            /// </summary>
            Post
        };

        #region Public Memebers
        /// <summary>
        /// Serialized under the key "map"; the read-only views below share this dictionary and are
        /// not serialized themselves.
        /// </summary>
        [Key("map")]
		private Dictionary<HumanBodyBone, string> map = new Dictionary<HumanBodyBone, string>();

		[IgnoreMember]
		public IEnumerable<HumanBodyBone> Bones => map.Keys;

		[IgnoreMember]
		public int Count => map.Count;

		[Key("NameMatchingPattern")]
		public NameMatchingPattern matchingPattern { get; set; }

		[IgnoreMember]
		public IReadOnlyDictionary<HumanBodyBone, string> boneMap => map;
        #endregion
        #region Constructor

        /// <summary>
        /// Creates a new instance of this human map
        /// </summary>
        /// <param name="matchingPattern">The matching pattern used to discover this map</param>
        /// <param name="map">The dictionary containing the actual mapping</param>
        public HumanoidCharacterBoneMap(NameMatchingPattern matchingPattern, Dictionary<HumanBodyBone, string> map)
        {
            this.matchingPattern = matchingPattern;
            this.map = map;
        }

        /// <summary>
        /// Creates a new empty instance
        /// </summary>
        public HumanoidCharacterBoneMap()
        {
            this.map = new Dictionary<HumanBodyBone, string>();
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Gets the mapped bone name
        /// </summary>
        [IgnoreMember]
        public string this[HumanBodyBone humanBodyBone]
        {
            // An unmapped bone reads as null, never throwing.
            get
            {
				return map.TryGetValue(humanBodyBone, out var name) ? name : null;
            }
            // Adds the bone or replaces its name; a null value stays stored and still counts in
            // Count and Bones.
            set
            {
                map[humanBodyBone] = value;
            }
        }
        #endregion
    }
}
