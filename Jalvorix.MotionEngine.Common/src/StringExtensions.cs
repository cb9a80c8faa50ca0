using System;

namespace Jalvorix.MotionEngine.Common;

/// <summary>
/// Provides extension methods for the string type.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Creates a new <see cref="Guid"/> structure using the string.
    /// </summary>
    /// <param name="value">
    /// A string that contains a GUID in one of the following formats ("d" represents a hexadecimal digit whose case is ignored):
    /// 32 contiguous digits: dddddddddddddddddddddddddddddddd
    /// -or-
    /// Groups of 8, 4, 4, 4, and 12 digits with hyphens between the groups. The entire GUID can optionally be enclosed in matching braces or parentheses:
    /// dddddddd-dddd-dddd-dddd-dddddddddddd -or- {dddddddd-dddd-dddd-dddd-dddddddddddd} -or- (dddddddd-dddd-dddd-dddd-dddddddddddd)
    /// -or-
    /// Groups of 8, 4, and 4 digits, and a subset of eight groups of 2 digits, with each group prefixed by "0x" or "0X", and separated by commas. The entire GUID, as well as the subset, is enclosed in matching braces:
    /// {0xdddddddd, 0xdddd, 0xdddd,{0xdd,0xdd,0xdd,0xdd,0xdd,0xdd,0xdd,0xdd}} Any embedded white space is ignored. All braces, parentheses, commas, and "0x" prefixes are required. All embedded spaces are optional.
    /// <br/>
    /// All leading zeros in a group are required, except when the group contains the hexadecimal number 0. In that case, you can omit the leading zeros. For example, you can represent the zero GUID as 00000000-0000-0000-0000-000000000000 or as {0x0,0x0,0x0,{0x0,0x0,0x0,0x0,0x0,0x0,0x0,0x0}}.
    /// </param>
    /// <returns>The <see cref="Guid"/> that represents the value parameter.</returns>
    public static Guid ToGuid(this string value)
    {
        // Throws FormatException for text that is not a GUID in one of the listed formats, and
        // ArgumentNullException for null.
        return new Guid(value);
    }
}
