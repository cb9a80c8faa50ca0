/*
 * Returns the TAttribute on the enum field named by value.ToString(), or null when that field or
 * attribute is missing.
 */
using System.Reflection;

namespace Jalvorix.AnimationEditor.Server.Extensions;

public static class EnumExtensions
{
    public static TAttribute GetAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
    {
        var enumType = value.GetType();
        var name = value.ToString();
        var enumMemberInfo = enumType.GetField(name);
        return enumMemberInfo?.GetCustomAttribute<TAttribute>();
    }
}
