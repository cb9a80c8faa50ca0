using System;
using System.Text;

namespace Entities.Helper
{
    public static class WebUtilities
    {
        /// <summary>
        /// Only absolute http and https URIs count as valid.
        /// </summary>
        public static bool IsUrlValid(string urlToCheck)
        {
            return Uri.TryCreate(urlToCheck, UriKind.Absolute, out var uriResult)
                 && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The input holds Base64 text as bytes. It is decoded as text first, then from Base64.
        /// Invalid text throws FormatException.
        /// </summary>
        public static byte[] DecodeBase64ByteArrayToByteArray(byte[] base64ByteArray)
        {
            return Convert.FromBase64String(Encoding.Default.GetString(base64ByteArray));
        }
    }
}
