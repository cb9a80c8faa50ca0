// Stand-in for the cloud client library's API clients (the library is not in this repository): the
// clients reach no network and hold no data, so every request fails as it would with no connection:
// with an ApiException, or with null where the caller asked for no exception (throwOnError false).
// Subscriptions are not made (their task gives false).
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalvorixTeams.models.auth;
using Serilog;

namespace JalvorixTeams
{
    public abstract class ApiClientBase : IDisposable
    {
        protected readonly ILogger Logger;
        protected readonly AuthEnvironment Environment;
        private string _accessToken;

        protected ApiClientBase(ILogger logger, AuthEnvironment environment)
        {
            Logger = logger;
            Environment = environment;
        }

        /// <summary>Sets the sign-in token that requests would carry.</summary>
        public void SetCognitoHeader(string accessToken)
        {
            _accessToken = accessToken;
        }

        public void StopAllSubscriptions()
        {
        }

        public virtual void Dispose()
        {
        }

        protected Task<T> Offline<T>(bool throwOnError = true, [CallerMemberName] string request = null)
        {
            if (throwOnError)
            {
                return Task.FromException<T>(ApiException.Offline(request));
            }

            Logger?.Warning("{Request}: the cloud service is not available in this build", request);
            return Task.FromResult<T>(default);
        }

        protected Task Offline([CallerMemberName] string request = null) => Task.FromException(ApiException.Offline(request));

        protected string OfflineUrl([CallerMemberName] string request = null) => throw ApiException.Offline(request);

        protected static Task<bool> NotSubscribed() => Task.FromResult(false);
    }
}
