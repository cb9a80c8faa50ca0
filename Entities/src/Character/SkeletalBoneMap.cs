/*
 * Stores a bone map as two dictionaries keyed by the same integer index, one giving the human body
 * bone and one giving a name, and serializes both with MessagePack under fixed keys. Add fills
 * both maps together, and the lookups report a missing index through their bool result. Clone
 * copies every entry into new dictionaries, so the copy's maps can be edited without touching the
 * source.
 */
using System;
using System.Collections.Generic;
using EntityTypes.Animation;
using MessagePack;

namespace Entities.Character
{
    /// <summary>
    ///  A bonemap maps joints/bones to humnanoid bone.
    /// </summary>
    [MessagePackObject()]
    public class SkeletalBoneMap : ICharacterMap, ICloneable
    {
        [Key("humanBodyBoneMap")]
        private Dictionary<int, HumanBodyBone> humanBodyBoneMap;
        
        [Key("namingMap")]
        private Dictionary<int, string> namingMap;

        /// <summary>
        /// Counts only the bone dictionary; the naming dictionary is not consulted.
        /// </summary>
        [IgnoreMember] public int count => humanBodyBoneMap.Count;

        /// <summary>
        /// Keeps the given dictionaries themselves, so any later change the caller makes to them
        /// shows through this map.
        /// </summary>
        public SkeletalBoneMap(Dictionary<int, HumanBodyBone> humanBodyBoneMap, Dictionary<int, string> namingMap)
        {
            this.humanBodyBoneMap = humanBodyBoneMap;
            this.namingMap = namingMap;
        }

        public SkeletalBoneMap()
        {
            humanBodyBoneMap = new Dictionary<int, HumanBodyBone>();
            namingMap = new Dictionary<int, string>();
        }

        /// <summary>
        /// Dictionary.Add throws on an index that is already present, so each index can be added
        /// only once.
        /// </summary>
        public void Add(int index, HumanBodyBone humanBodyBone, string name)
        {
            humanBodyBoneMap.Add(index, humanBodyBone);
            namingMap.Add(index, name);
        }

        public bool GetHumanBodyBone(int index, out HumanBodyBone humanBodyBone)
        {
            return humanBodyBoneMap.TryGetValue(index, out humanBodyBone);
        }

        public bool GetName(int index, out string name)
        {
            return namingMap.TryGetValue(index, out name);
        }

        public object Clone()
        {
            var humanBodyBoneMap = new Dictionary<int, HumanBodyBone>();
            var namingMap = new Dictionary<int, string>();
            
            foreach (KeyValuePair<int,HumanBodyBone> pair in this.humanBodyBoneMap)
            {
                humanBodyBoneMap.Add(pair.Key, pair.Value);
            }
            
            foreach (KeyValuePair<int,string> pair in this.namingMap)
            {
                namingMap.Add(pair.Key, pair.Value);
            }
            
            return new SkeletalBoneMap(humanBodyBoneMap, namingMap);
        }
    }
}
