/*
 * Lets the editor view and edit simple values such as numbers, vectors, strings, enums and colors,
 * plus three time types that are shown as plain floats. CalculatePropertyType picks the editor
 * kind from the value's type, and it gives all three time types FLOAT. GetValue and SetValue then
 * convert those time values to float on the way out and rebuild them from a float on the way in. A
 * setter method named in the attribute can replace the normal field write.
 */
using Entities.Animation.Constraints;
using Entities.Animation;
using Entities.Components;
using Entities.Persistence;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using System;
using System.Reflection;
using System.Numerics;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// A exposed detail representing basic data types. (~primitives)
    /// </summary>
    public class ExposedBasicType : ExposedLeaf
    {

        /// <summary>
        /// Instead of relying on SetValue of the <see cref="ExposedLeaf.field"/> it will use the specified method to update the corresponding detail manually.
        /// </summary>
        public Action<object> customSetter { get; protected set; }

        /// <summary>
        /// The custom setter is looked up by name on the declaring type once, here. The owner comes
        /// from GetOwner() on each call, so the current owner receives the new value.
        /// </summary>
        public ExposedBasicType(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute)
        {
            propertyType = CalculatePropertyType(memberInfo.GetObjectType());

            if (attribute.customSetter != null)
            {
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                this.customSetter = (obj) => customSetterInfo.Invoke(GetOwner(), new object[] { obj });
            }
        }

        /// <summary>
        /// List items have no member info, so the editor kind comes from the element type alone.
        /// </summary>
        public ExposedBasicType(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod)
        {
            propertyType = CalculatePropertyType(valueType);
        }

        public override object GetValue()
        {
            object value = base.GetValue();

            // TimeLong becomes its seconds and Time is cast to float. TimeFrameRate gives its
            // rate, so a rate of 30 appears as 30f. Every other type passes through unchanged.
            if (GetValueType() == typeof(TimeLong))
                value = ((TimeLong)value).GetSeconds();
            else if (GetValueType() == typeof(Time))
                value = (float)(Time)value;
            else if (GetValueType() == typeof(TimeFrameRate))
                value = (float)((TimeFrameRate)value).rate;

            return value;
        }

        /// <summary>
        /// For the time types the incoming value must be a boxed float, because unboxing with
        /// (float) fails on a boxed double or int.
        /// </summary>
        public override void SetValue(object value)
        {
            // The time types are converted back from the float they were shown as.
            if (GetValueType() == typeof(TimeLong))
                value = new TimeLong((float)value);
            else if (GetValueType() == typeof(Time))
                value = new Time((float)value);
            else if (GetValueType() == typeof(TimeFrameRate))
                value = new TimeFrameRate((float)value);

            // The custom setter gets the value after conversion, for example a rebuilt TimeLong
            // rather than the float.
            if (customSetter != null) // custom Setter overrides what's done with value.
                customSetter(value);
            else
                base.SetValue(value);
        }

        /// <summary>
        /// Returns the <see cref="ExposedPropertyType"/> of the given type.
        /// </summary>
        /// <param name="type">The type to check for a <see cref="ExposedPropertyType"/> corresponeding to it.</param>
        public static ExposedPropertyType CalculatePropertyType(Type type)
        {
            // Types are matched by exact equality, so a nullable such as float? matches nothing
            // here and ends at NONE.
            if (type == null) return ExposedPropertyType.NONE;
            if (type.IsEnum)
                return ExposedPropertyType.ENUM;
            if (type == typeof(float))
                return ExposedPropertyType.FLOAT;
            if (type == typeof(double))
                return ExposedPropertyType.DOUBLE;
            if (type == typeof(int))
                return ExposedPropertyType.INT;
            if (type == typeof(string))
                return ExposedPropertyType.STRING;
            if (type == typeof(Vector2))
                return ExposedPropertyType.VECTOR2;
            if (type == typeof(Vector3))
                return ExposedPropertyType.VECTOR3;
            if (type == typeof(Vector4))
                return ExposedPropertyType.VECTOR4;
            if (type == typeof(Quaternion))
                return ExposedPropertyType.QUATERNION;
            if (type == typeof(bool))
                return ExposedPropertyType.BOOL;
            if (type == typeof(EntityTypes.Color.Color))
                return ExposedPropertyType.COLOR;

            // These FLOAT entries match the float conversion in GetValue and SetValue. Changing
            // one side without the other would give the editor a value of the wrong type.
            if (type == typeof(TimeLong))
                return ExposedPropertyType.FLOAT;
            if (type == typeof(Time))
                return ExposedPropertyType.FLOAT;
            if (type == typeof(TimeFrameRate))
                return ExposedPropertyType.FLOAT;

            if (type == typeof(byte))
                return ExposedPropertyType.BYTE;
            if (type == typeof(Matrix4x4))
                return ExposedPropertyType.MATRIX4X4;
            if (type == typeof(FaceCorrectionConfiguration))
                return ExposedPropertyType.FACE_CORRECTION_CONFIGURATION;

            // Every type not listed, including null, gets NONE.
            return ExposedPropertyType.NONE;
        }

    }
}
