using System.Collections;
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Enumerators
{
    /// <summary>
    /// Yields a fixed subset of HumanBodyBone values in a fixed order that differs from numeric
    /// order. Each call starts a fresh iterator, so the sequence can be enumerated many times.
    /// </summary>
    public class NewtonBodyBoneEnumerator : IEnumerable<HumanBodyBone>
    {
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            // The first group is values 0 to 7 in ascending order. Callers that index by position
            // depend on this order, so reordering changes which bone each position maps to.
            yield return (HumanBodyBone)0;
            yield return (HumanBodyBone)1;
            yield return (HumanBodyBone)2;
            yield return (HumanBodyBone)3;
            yield return (HumanBodyBone)4;
            yield return (HumanBodyBone)5;
            yield return (HumanBodyBone)6;
            yield return (HumanBodyBone)7;

            // The odd values 9, 11 and 13 come before the even values 8, 10, 12 and 14. Value 15
            // follows them.
            yield return (HumanBodyBone)9;
            yield return (HumanBodyBone)11;
            yield return (HumanBodyBone)13;
            yield return (HumanBodyBone)8;
            yield return (HumanBodyBone)10;
            yield return (HumanBodyBone)12;
            yield return (HumanBodyBone)14;
            yield return (HumanBodyBone)15;

            // This block is every odd value from 17 through 59, ascending, which is 22 entries.
            yield return (HumanBodyBone)17;
            yield return (HumanBodyBone)19;
            yield return (HumanBodyBone)21;
            yield return (HumanBodyBone)23;
            yield return (HumanBodyBone)25;
            yield return (HumanBodyBone)27;
            yield return (HumanBodyBone)29;
            yield return (HumanBodyBone)31;
            yield return (HumanBodyBone)33;
            yield return (HumanBodyBone)35;
            yield return (HumanBodyBone)37;
            yield return (HumanBodyBone)39;
            yield return (HumanBodyBone)41;
            yield return (HumanBodyBone)43;
            yield return (HumanBodyBone)45;
            yield return (HumanBodyBone)47;
            yield return (HumanBodyBone)49;
            yield return (HumanBodyBone)51;
            yield return (HumanBodyBone)53;
            yield return (HumanBodyBone)55;
            yield return (HumanBodyBone)57;
            yield return (HumanBodyBone)59;

            // This block is every even value from 16 through 60, ascending, which is 23 entries.
            // The whole sequence is 61 entries, covering 0 to 60 with each value once.
            yield return (HumanBodyBone)16;
            yield return (HumanBodyBone)18;
            yield return (HumanBodyBone)20;
            yield return (HumanBodyBone)22;
            yield return (HumanBodyBone)24;
            yield return (HumanBodyBone)26;
            yield return (HumanBodyBone)28;
            yield return (HumanBodyBone)30;
            yield return (HumanBodyBone)32;
            yield return (HumanBodyBone)34;
            yield return (HumanBodyBone)36;
            yield return (HumanBodyBone)38;
            yield return (HumanBodyBone)40;
            yield return (HumanBodyBone)42;
            yield return (HumanBodyBone)44;
            yield return (HumanBodyBone)46;
            yield return (HumanBodyBone)48;
            yield return (HumanBodyBone)50;
            yield return (HumanBodyBone)52;
            yield return (HumanBodyBone)54;
            yield return (HumanBodyBone)56;
            yield return (HumanBodyBone)58;
            yield return (HumanBodyBone)60;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }
}
