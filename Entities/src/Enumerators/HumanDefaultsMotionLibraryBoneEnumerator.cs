/*
 * Yields the bones of the default motion-library humanoid map in the order the map's Bones
 * collection gives them.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Character.Humanoid;
using EntityTypes.Animation;

namespace Entities.Enumerators
{
    public class HumanDefaultsMotionLibraryBoneEnumerator : IEnumerable<HumanBodyBone>
    {
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            // The map is fetched anew on each enumeration.
            HumanoidCharacterBoneMap map = DefaultHumanoidMaps.GetMotionLibraryDefaultMap();
            foreach (HumanBodyBone bone in map.Bones)
            {
                yield return bone;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
