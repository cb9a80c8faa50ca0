/*
 * Converts fixed-size byte buffers to strings the way C strings are read: the first zero byte ends
 * the text, and anything after it is ignored. A null or empty array gives an empty string. ASCII
 * decoding turns bytes above 127 into '?'.
 */
using System.Collections.Generic;
using System.Text;

namespace Entities.Helper
{
    public static class StructHelper
    {
        public static string ToUTF8(this byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
            {
                return string.Empty;
            }

            return Encoding.UTF8.GetString(byteArray.RemoveBreakingCharacter());
        }

        public static string ToASCII(this byte[] byteArray)
         {
            if (byteArray == null || byteArray.Length == 0)
            {
                return string.Empty;
            }

            return Encoding.ASCII.GetString(byteArray.RemoveBreakingCharacter());
        }

        private static byte[] RemoveBreakingCharacter(this byte[] byteArray)
        {
            if (byteArray == null)
            {
                return null;
            }

            List<byte> bytes = new List<byte>();
            foreach (byte character in byteArray)
            {
                // For {65, 66, 0, 67} only 65 and 66 are kept, so the result is "AB".
                if (character == 0)
                {
                    break;
                }

                bytes.Add(character);
            }

            return bytes.ToArray();
        }
    }
}
