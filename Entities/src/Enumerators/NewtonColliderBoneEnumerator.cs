using System.Collections;
using System.Collections.Generic;
using EntityTypes.Animation;

namespace Entities.Enumerators
{
    /// <summary>
    /// Yields a fixed, smaller subset of HumanBodyBone values in a set order. Values 13, 14 and
    /// everything above 22 are left out.
    /// </summary>
    public class NewtonColliderBoneEnumerator : IEnumerable<HumanBodyBone>
    {
        public IEnumerator<HumanBodyBone> GetEnumerator()
        {
            yield return (HumanBodyBone)0;
            yield return (HumanBodyBone)1;
            yield return (HumanBodyBone)2;
            yield return (HumanBodyBone)3;
            yield return (HumanBodyBone)4;
            yield return (HumanBodyBone)5;
            yield return (HumanBodyBone)6;
            yield return (HumanBodyBone)7;

            // Values 9 and 11 come before 8, 10 and 12, and then comes 15. This block skips 13 and
            // 14.
            yield return (HumanBodyBone)9;
            yield return (HumanBodyBone)11;
            yield return (HumanBodyBone)8;
            yield return (HumanBodyBone)10;
            yield return (HumanBodyBone)12;
            yield return (HumanBodyBone)15;

            // Values 17, 19 and 21 come before 16, 18, 20 and 22. The sequence totals 21 entries.
            yield return (HumanBodyBone)17;
            yield return (HumanBodyBone)19;
            yield return (HumanBodyBone)21;
            yield return (HumanBodyBone)16;
            yield return (HumanBodyBone)18;
            yield return (HumanBodyBone)20;
            yield return (HumanBodyBone)22;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
