/*
 * Combines several CenterOfMassComponent positions into one weighted centre. References live in a
 * serialized list, are resolved against the entity's world after loading, and follow a referenced
 * component when its id changes. Both GetCenterOfMass overloads average world positions by Weight:
 * one over every valid entry, the other only over entries whose entity name is in a mask.
 */
using MessagePack;
using System;
using System.Numerics;
using Entities.Components.Reference;
using Entities.Physics;

namespace Entities.Components.Physics
{
    public class BodyCenterOfMassComponent : EntityComponent, ICenterOfMassSource, IDeserializerHandler, IChangeComponentID
    {
        [Key("centersofmass")]
        internal ComponentList<ComponentReference<CenterOfMassComponent>> centersofmass { get; set; } = new ComponentList<ComponentReference<CenterOfMassComponent>>();

        [IgnoreMember]
        public override string FriendlyName => "Body Center of Mass";

        /// <summary>
        /// Weighted mean of world positions; e.g. weight 1 at (0,0,0) and weight 3 at (4,0,0) give
        /// (12,0,0)/4 = (3,0,0). With no valid entries the total weight is 0, so each component is
        /// 0/0 and the result is NaN.
        /// </summary>
        public Vector3 GetCenterOfMass()
        {
            Vector3 combinedCenterOfMass = Vector3.Zero;
            float totalWeight = 0;
            foreach (var compRef in centersofmass)
            {
                if (compRef.IsValid)
                {
                    var comp = compRef.component;
                    totalWeight += comp.Weight;
                    combinedCenterOfMass += comp.GetWorldPosition() * comp.Weight;
                }
            }
            return combinedCenterOfMass / totalWeight;
        }

        /// <summary>
        /// Only entries whose entity name is in mask count; a name listed twice in mask adds that
        /// entry twice. Entries that fail IsValid are skipped.
        /// </summary>
        public Vector3 GetCenterOfMass(params string[] mask)
        {
            Vector3 combinedCenterOfMass = Vector3.Zero;
            float totalWeight = 0;
            foreach (var compRef in centersofmass)
            {
                if (!compRef.IsValid)
                    continue;
                string tname = compRef.component.entity.name;
                {
                    for (int i = 0; i < mask.Length; i++)
                    {
                        if (mask[i] == tname)
                        {
                            var comp = compRef.component;
                            totalWeight += comp.Weight;
                            combinedCenterOfMass += comp.GetWorldPosition() * comp.Weight;
                        }
                    }
                }
            }
            return combinedCenterOfMass / totalWeight;
        }

        public void OnDeserialize()
        {
            if (centersofmass != null)
            {
                foreach (var compRef in centersofmass)
                {
                    // Null entries are skipped, and each reference is bound to this entity's
                    // world, or to null when there is no entity.
                    compRef?.Deserialize(entity?.world);
                }
            }
        }

        public void ChangeComponentID(Guid oldId, Guid newId)
        {
            // Passes the id change to the list so references still holding oldId can move to
            // newId.
            centersofmass?.Internal_UpdateId(oldId, newId);
        }
    }
}
