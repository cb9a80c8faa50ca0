using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace StudioRuntimes.Utilities
{
    public static class HttpWebResponseExtensions
    {
        /// <summary>
        /// Throws a WebException, carrying the body the server sent, when the status code is not
        /// 2xx.
        /// </summary>
        public static async Task EnsureSuccessStatusCode(this HttpWebResponse response)
        {
            var statusCode = (int)response.StatusCode;
            if (statusCode >= 200 && statusCode <= 299)
                return;

            string content;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                content = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            throw new WebException($"Response status code does not indicate success: {statusCode} ({response.StatusDescription}). {content}",
                null, WebExceptionStatus.ProtocolError, response);
        }
    }
}
