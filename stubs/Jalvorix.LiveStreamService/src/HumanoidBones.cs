// Part of the Jalvorix.LiveStreamService stand-in (outside library, not served): reads the mapped
// bones of a humanoid, whatever the casing of the HumanBodyBone names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entities;
using Entities.Components;
using EntityTypes.Animation;

namespace Jalvorix.LiveStreamService
{
    internal static class HumanoidBones
    {
        /// <summary>Every real bone: from 0 up to, not including, the count sentinel (the highest value).</summary>
        private static readonly HumanBodyBone[] s_bones = BuildBoneList();

        private static HumanBodyBone[] BuildBoneList()
        {
            var values = Enum.GetValues<HumanBodyBone>().Distinct().ToArray();
            var sentinel = values.Max(b => (int)b);
            return values.Where(b => (int)b >= 0 && (int)b < sentinel).OrderBy(b => (int)b).ToArray();
        }

        /// <summary>The mapped bones with their entities, in bone order.</summary>
        public static IEnumerable<(HumanBodyBone Bone, Entity Entity)> Mapped(HumanoidComponent humanoid)
        {
            if (humanoid == null)
                yield break;

            foreach (var bone in s_bones)
            {
                var entity = humanoid.GetBoneEntity(bone);
                if (entity != null)
                    yield return (bone, entity);
            }
        }

        public static Entity Find(HumanoidComponent humanoid, string pascalName)
        {
            return Mapped(humanoid).FirstOrDefault(m => PascalName(m.Bone) == pascalName).Entity;
        }

        /// <summary>LEFT_UPPER_LEG and LeftUpperLeg both give "LeftUpperLeg".</summary>
        public static string PascalName(HumanBodyBone bone)
        {
            var name = bone.ToString();
            if (!name.Contains('_') && name.Any(char.IsLower))
                return name;

            var result = new StringBuilder();
            foreach (var part in name.Split('_', StringSplitOptions.RemoveEmptyEntries))
                result.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1).ToLowerInvariant());
            return result.ToString();
        }

        public static string CamelName(HumanBodyBone bone)
        {
            var pascal = PascalName(bone);
            return char.ToLowerInvariant(pascal[0]) + pascal.Substring(1);
        }
    }
}
