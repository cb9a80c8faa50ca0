using System;
using System.Collections.Generic;
using System.Reflection;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace Entities.Persistence
{
    /// <summary>
    /// Marks the parameter that receives the bundled commands of an operation: a flat list of
    /// pairs, a property target path followed by the values to apply at it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class BundleCommandsEditorAttribute : Attribute
    {
    }

    /// <summary>
    /// Sets values on constraints and records each change as a bundled command (path, values), so
    /// that the change can be sent on and replayed like the editor's own commands.
    /// </summary>
    public static class BundleCommandsHelper
    {
        /// <summary>
        /// Sets constraint.memberName (or its subMemberName, when given) to value and appends the
        /// property path of that member and the value to bundledCommands (when not null). The path
        /// addresses the constraint through the clip's layer for an instance layer, else through
        /// the action. Returns false, changing and bundling nothing, when the constraint is not
        /// one of the action's or the member can't take the value.
        /// </summary>
        public static bool TrySetAndBundleConstraintValue(BaseClip clip, BaseLayer layer, BaseAction action,
            BaseConstraint constraint, string memberName, string subMemberName, object value, List<object> bundledCommands)
        {
            if (action == null || constraint == null || string.IsNullOrEmpty(memberName))
            {
                return false;
            }

            int constraintIndex = action.baseConstraints.IndexOfConstraint(constraint.guid);
            if (constraintIndex < 0)
            {
                return false;
            }

            if (!TrySetMemberValue(constraint, memberName, subMemberName, value))
            {
                return false;
            }

            if (bundledCommands != null)
            {
                var names = new List<object> { "constraints", "containers", constraintIndex, "constraint", memberName };
                if (!string.IsNullOrEmpty(subMemberName))
                {
                    names.Add(subMemberName);
                }

                string path;
                if (layer is TimeActionInstanceLayer instanceLayer && clip != null)
                {
                    names.InsertRange(0, new object[] { "layers", clip.GetLayers().IndexOf(instanceLayer), "timeAction" });
                    path = ExposedPropertyFactory.BuildUniquePropertyTargetPath((IClip)clip, names.ToArray());
                }
                else
                {
                    path = ExposedPropertyFactory.BuildUniquePropertyTargetPath(action, names.ToArray());
                }

                bundledCommands.Add(path);
                bundledCommands.Add(new object[] { value });
            }

            return true;
        }

        private static bool TrySetMemberValue(object owner, string memberName, string subMemberName, object value)
        {
            MemberInfo member = FindMember(owner.GetType(), memberName);
            if (member == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(subMemberName))
            {
                return TrySet(owner, member, value);
            }

            object subOwner = Get(owner, member);
            if (subOwner == null)
            {
                return false;
            }

            MemberInfo subMember = FindMember(subOwner.GetType(), subMemberName);
            if (subMember == null || !TrySet(subOwner, subMember, value))
            {
                return false;
            }

            // A struct member was changed on a boxed copy, which has to be stored back.
            return !subOwner.GetType().IsValueType || TrySet(owner, member, subOwner);
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (property != null) return property;
                var field = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }

        private static object Get(object owner, MemberInfo member)
        {
            return member switch
            {
                PropertyInfo property => property.GetValue(owner),
                FieldInfo field => field.GetValue(owner),
                _ => null
            };
        }

        private static bool TrySet(object owner, MemberInfo member, object value)
        {
            Type memberType = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
            if (!TryConvert(value, memberType, out object converted))
            {
                return false;
            }

            switch (member)
            {
                case PropertyInfo property:
                    var setter = property.GetSetMethod(true);
                    if (setter == null) return false;
                    setter.Invoke(owner, new[] { converted });
                    return true;
                case FieldInfo field:
                    if (field.IsInitOnly) return false;
                    field.SetValue(owner, converted);
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryConvert(object value, Type type, out object converted)
        {
            converted = value;
            if (value == null)
            {
                return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            }
            if (type.IsInstanceOfType(value))
            {
                return true;
            }
            try
            {
                converted = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}
