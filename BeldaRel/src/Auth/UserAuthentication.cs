// Stand-in for the maker's sign-in service client (not in this repository): no sign-in service can be
// reached in this build, so it signs nobody in. Every sign-in answers ServerTimeoutError, as with no
// connection, and no stored session counts as unexpired, so no offline sign-in is granted either.
using System.Threading.Tasks;
using JalvorixTeams.models.auth;
using Serilog;

namespace BeldaRel.Auth
{
    public enum SignInResult
    {
        Success,
        AccountNotFound,
        InvalidSessionToken,
        ServerTimeoutError,
        ServerCancelled,
        Unknown,
    }

    public class UserAuthentication
    {
        private readonly ILogger _logger;
        private readonly AuthEnvironment _environment;

        /// <summary>The session handed in by SetUserSession; this stand-in never issues one.</summary>
        public UserSession userSession { get; private set; }

        public UserAuthentication(ILogger logger, AuthEnvironment environment)
        {
            _logger = logger;
            _environment = environment;
        }

        public void SetUserSession(UserSession userSession)
        {
            this.userSession = userSession;
        }

        public Task<SignInResult> SignIn(string username, string password) => Unreachable(nameof(SignIn));

        public Task<SignInResult> SignInRefreshToken() => Unreachable(nameof(SignInRefreshToken));

        public Task<SignInResult> SignInWithBrowser() => Unreachable(nameof(SignInWithBrowser));

        public void SignOut()
        {
            userSession = null;
        }

        /// <summary>No session is vouched for without the sign-in service.</summary>
        public bool SessionIsNotExpired() => false;

        private Task<SignInResult> Unreachable(string request)
        {
            _logger?.Warning("{Request}: the sign-in service ({Environment}) is not available in this build", request, _environment);
            return Task.FromResult(SignInResult.ServerTimeoutError);
        }
    }
}
