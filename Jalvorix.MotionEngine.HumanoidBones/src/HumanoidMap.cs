/*
 * Wraps a dictionary from HumanBone keys to strings, defaulting to an empty one.
 */
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.HumanoidBones
{
    public class HumanoidMap
    {
        public HumanoidMap(Dictionary<HumanBone, string> map = null)
        {
            // Stores the given dictionary itself, not a copy.
            Map = map ?? new Dictionary<HumanBone, string>();
        }

        public Dictionary<HumanBone, string> Map { get; }
    }
}
