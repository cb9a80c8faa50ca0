/*
 * Holds an actor's name, color and a per-Dimension measurement table, built either from explicit
 * values (the JSON constructor) or by sampling every Dimension from an ActorProfileComponent.
 * Reads go through GetDimensionValue, so a Dimension with no stored entry yields the helper's
 * auto-set default instead of failing. Equality walks every Dimension with the same fallback and
 * treats two auto-set values as matching. The hash uses only the name and color.
 */
using EntityTypes.Color;
using Entities.Extensions;
using Entities.Helper;
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Entities.Components
{
    [Serializable]
    [MessagePackObject]
    public class ActorProfileData : IHaveActorDimensions, IEquatable<ActorProfileData>
    {
        [Key("Name")]
        public string Name { get; }

        [Key("Color")]
        public Color Color { get; }

        [Key("Measurements")]
        public Dictionary<ActorProfileHelper.Dimension, float> Measurements { get; } = new Dictionary<ActorProfileHelper.Dimension, float>();

        [JsonConstructor]
        public ActorProfileData(string name, Color color, Dictionary<ActorProfileHelper.Dimension, float> measurements)
        {
            this.Name = name;
            this.Color = color;
            // Copies the caller's dictionary, so later SetDimension calls on this profile never
            // change it; a null argument gives an empty table where every read falls back to
            // defaults.
            this.Measurements = measurements != null ? new Dictionary<ActorProfileHelper.Dimension, float>(measurements) : new Dictionary<ActorProfileHelper.Dimension, float>();
        }

        public ActorProfileData(ActorProfileComponent actorProfileComponent)
        {
            if (actorProfileComponent == null)
                throw new ArgumentNullException(nameof(actorProfileComponent));

            this.Name = actorProfileComponent.entity.name;
            this.Color = actorProfileComponent.color;
            this.Measurements = new Dictionary<ActorProfileHelper.Dimension, float>();
            // Fills an entry for every Dimension value, so a profile built from a component has no
            // missing keys.
            foreach (ActorProfileHelper.Dimension dimension in Enum.GetValues(typeof(ActorProfileHelper.Dimension)))
            {
                this.Measurements[dimension] = actorProfileComponent.GetDimensionValue(dimension);
            }
        }

        public float GetDimensionValue(ActorProfileHelper.Dimension dimension)
        {
            // A missing key falls back to the helper's default, reported as an auto-set (negated)
            // value.
            if (!Measurements.TryGetValue(dimension, out float value))
                return ActorProfileHelper.GetDefaultValue(dimension, asAutosetValue: true);
            return value;
        }

        public float GetDimensionValue(ActorProfileHelper.Dimension dimension, out bool isAutosetValue)
        {
            float value = GetDimensionValue(dimension);
            // The flag is worked out from the returned number itself, not from whether the key was
            // stored, so an explicitly stored auto-set value also reports true.
            isAutosetValue = ActorProfileHelper.IsDimensionValueAutoset(value);
            return value;
        }

        /// <summary>
        /// A profile with no TotalHeight entry returns the auto-set default here, not zero.
        /// </summary>
        public float GetTotalHeight() => GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight);

        public void SetDimension(ActorProfileHelper.Dimension dimension, float value)
        {
            // Adds or overwrites with no range check; use GetMinimumMaximum to find the bounds.
            Measurements[dimension] = value;
        }

        public void GetMinimumMaximum(ActorProfileHelper.Dimension dimension, out float min, out float max)
        {
            // Passes the whole profile rather than a single value.
            ActorProfileHelper.GetDimensionsMinimumMaximum(this, dimension, out min, out max);
        }

        /// <summary>
        /// Compares every Dimension value, with a missing key read as the helper's default.
        /// </summary>
        public bool Equals(ActorProfileData other)
        {
            if (other == null)
                return false;

            if (Name != other.Name) return false;
            if (Color != other.Color) return false;
            foreach (ActorProfileHelper.Dimension dimension in Enum.GetValues(typeof(ActorProfileHelper.Dimension)))
            {
                float value = GetDimensionValue(dimension);
                float otherValue = other.GetDimensionValue(dimension);
                // When both sides are auto-set, the numbers are not compared, so two different
                // auto-set values still count as equal. If only one side is auto-set, the values
                // are compared directly.
                if (ActorProfileHelper.IsDimensionValueAutoset(value) && ActorProfileHelper.IsDimensionValueAutoset(otherValue))
                    continue;
                if (value != otherValue)
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not an ActorProfileData becomes null here and compares unequal.
            return Equals(obj as ActorProfileData);
        }

        public override string ToString()
        {
            string returnedString = $"{Name}, {Color}";
            // Lists only the stored keys, in dictionary order, so defaulted Dimensions do not
            // appear, unlike in Equals.
            foreach (ActorProfileHelper.Dimension dimension in Measurements.Keys)
            {
                returnedString += $", {dimension.GetDescription()}: {Measurements[dimension]}";
            }
            return returnedString;
        }

        /// <summary>
        /// Hashes only the name and color, so two profiles that are Equal always hash alike.
        /// </summary>
        public override int GetHashCode() => (Name, Color).GetHashCode();
    }
}
