// Stand-in for the cloud client library's ApiException (the library is not in this repository). The
// stand-in clients reach no server, so every request of theirs fails with ServiceUnavailable.
using System;

namespace JalvorixTeams
{
    public class ApiException : Exception
    {
        public enum ApiResult
        {
            ServiceUnavailable,
            NotFound,
            ResourceNotFound,
            Unauthorized,
            SignInLimitReached,
        }

        public ApiResult Result { get; }

        public ApiException(ApiResult result, string message) : base(message)
        {
            Result = result;
        }

        /// <summary>The failure of a request made while no cloud service can be reached.</summary>
        internal static ApiException Offline(string request) =>
            new ApiException(ApiResult.ServiceUnavailable, $"{request}: the cloud service is not available in this build.");
    }
}
