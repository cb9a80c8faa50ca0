/*
 * Account sign-in service that wraps UserAuthentication, persists the resulting session and keeps
 * it fresh in the background. Every public sign-in path ends in HandleSignInResult. On success it
 * saves the session and reads the token's issued-at time, and on the first success only it creates
 * the user, starts the refresh loop and raises onUserLoginSuccess. Failures raise the matching
 * event and clear isSignedIn. Offline use is bounded by a window of issued-at plus the selected
 * team's offline duration.
 */
using System;
using Entities.Helper;
using Newtonsoft.Json.Linq;
using BeldaRel.Auth;
using BeldaRel.models;
using JalvorixTeams.models;
using System.Text;
using System.Threading;
using Serilog;
using StudioRuntimes.Managers;
using StudioRuntimes.Login.Persistence;
using System.Threading.Tasks;
using JalvorixTeams.models.auth;
using StudioRuntimes.FileAPI.Team;

namespace StudioRuntimes.Login
{
    public class LoginAPI : ILoginAPI, IDisposable
    {
        private readonly ILogger _logger;
        protected readonly ILoginPersistence loginPersistence;

        protected readonly ITeamPersistence localTeamPersistence;

        private readonly IInternetConnectivityManager _connectivityManager;

        public event EventHandler<StudioUser> onUserLoginSuccess;
        public event EventHandler<string> onUserLoginFail;
        public event EventHandler<StudioUser> onUserLogout;
        public event EventHandler onSessionTokenExpired;
        public event EventHandler onUserTokensUpdated;
        public event EventHandler onOfflineLicenseExpired;

        public StudioUser user { get; private set; }
        public UserSession userSession => loginPersistence.userSession;
        public byte[] userAvatar => loginPersistence.userAvatar;
        public bool isSignedIn { get; private set; }

        public DateTime AuthIssuedAt => _authIssuedAt;

        protected UserAuthentication auth { get; }
        private readonly CancellationTokenSource _refreshTokenSource = new CancellationTokenSource();


        /// <summary>
        /// Starts at construction time and is replaced by the token's iat claim whenever a session
        /// is saved or a stored token is resumed.
        /// </summary>
        private DateTime _authIssuedAt = DateTime.UtcNow;
        /// <summary>
        /// Defaults to the 3000-second refresh interval; LoadOfflineTimeSpan replaces it with the
        /// selected team's OfflineDuration when one is found.
        /// </summary>
        private TimeSpan _offlineTimeSpan = TimeSpan.FromSeconds(REFRESH_TOKEN_INTERVAL_SECONDS);

        /// <summary>
        /// 3000 seconds is 50 minutes; the refresh loop multiplies it by 1000 to get a 3,000,000 ms
        /// delay.
        /// </summary>
        const int REFRESH_TOKEN_INTERVAL_SECONDS = 3000;

        public LoginAPI(ILogger logger, AuthEnvironment environment, ILoginPersistence loginPersistence, ITeamPersistence localTeamPersistence, IInternetConnectivityManager connectivityManager)
        {
            this._logger = logger.ForContext<LoginAPI>();
            this.loginPersistence = loginPersistence;
            this.localTeamPersistence = localTeamPersistence;
            this._connectivityManager = connectivityManager;

            auth = new UserAuthentication(_logger, environment);
        }

        public async Task<bool> SignIn(string username, string password)
        {
            var result = await auth.SignIn(username, password);
            await HandleSignInResult(result);

            return result == SignInResult.Success;
        }

        public async Task<bool> SignInWithRefreshToken()
        {
            var result = await SignInWithRefreshTokenInternal();
            await HandleSignInResult(result);
            return result == SignInResult.Success;
        }

        /// <summary>
        /// Resumes a stored session by loading it from persistence, and stops with
        /// InvalidSessionToken when the access token is blank. It records issued-at and the offline
        /// window before checking connectivity, so an overriding subclass can still judge an
        /// offline result. Without internet it returns ServerTimeoutError without contacting the
        /// server.
        /// </summary>
        protected virtual async Task<SignInResult> SignInWithRefreshTokenInternal()
        {
            await loginPersistence.LoadUserSession();

            if (string.IsNullOrWhiteSpace(userSession.accessToken))
            {
                return SignInResult.InvalidSessionToken;
            }

            _authIssuedAt = GetIssuedAtDate(userSession.accessToken);

            await LoadOfflineTimeSpan();

            auth.SetUserSession(userSession);

            if (!_connectivityManager.hasInternetConnectivity)
            {
                return SignInResult.ServerTimeoutError;
            }

            _logger.Information("Signing in with refresh token");
            return await auth.SignInRefreshToken();
        }

        public async Task<bool> SignInWithBrowser()
        {
            _logger.Information("Signing in with browser");
            var result = await this.auth.SignInWithBrowser();
            _logger.Information("Sign in result:" + result.ToString());
            await HandleSignInResult(result);
            return result == SignInResult.Success;
        }

        /// <summary>
        /// Order matters: the user is captured first so logout handlers get it, and isSignedIn is
        /// cleared so the refresh loop ends when it next checks the flag at the top of an
        /// iteration.
        /// </summary>
        public void SignOut()
        {
            var user = this.user;
            auth.SignOut();

            loginPersistence.DeleteUserSession();

            this.user = null;
            isSignedIn = false;
            onUserLogout?.Invoke(this, user);
        }

        /// <summary>
        /// Requires a signed-in user; with user null the first line throws NullReferenceException
        /// before anything is persisted.
        /// </summary>
        public async Task SetUserRole(RmpUserRole userRole)
        {
            user.role = userRole;
            await loginPersistence.SetUserRole(userRole);
        }

        public async Task SetUserAvatar(byte[] buffer)
        {
            user.UpdateAvatar(buffer);
            await loginPersistence.SaveUserAvatar(buffer);
        }

        public void RaiseOnUserLogout()
        {
            onUserLogout?.Invoke(this, this.user);
        }

        /// <summary>
        /// Cancelling makes the pending delay in the refresh loop throw, which ends the loop; it
        /// neither signs out nor deletes the saved session.
        /// </summary>
        public void Dispose()
        {
            _refreshTokenSource.Cancel();
        }

        /// <summary>
        /// Checks the offline window against auth's current token and raises
        /// onOfflineLicenseExpired once it has passed. Example: a token issued at 10:00 UTC with
        /// the default 3000-second window stays valid until 10:50 UTC, and later calls return
        /// false.
        /// </summary>
        protected bool IsValidForLastSelectedTeam()
        {
            bool isInValid = IsOfflineExpired(auth.userSession.accessToken, this._offlineTimeSpan);
            if (isInValid)
            {
                onOfflineLicenseExpired?.Invoke(this, EventArgs.Empty);
            }
            return !isInValid;
        }

        /// <summary>
        /// Keeps the existing span when there is no team persistence, no selected team or no extra
        /// info for that team; teams are loaded for the session's user first.
        /// </summary>
        private async Task LoadOfflineTimeSpan()
        {
            if (localTeamPersistence == null)
            {
                return;
            }

            localTeamPersistence.SetLoggedInUser(userSession.userId);
            await localTeamPersistence.LoadTeams();
            if (localTeamPersistence.selectedTeamId == null)
            {
                return;
            }
            TeamExtraInfo selectedTeam = localTeamPersistence.FindTeamExtraInfos(localTeamPersistence.selectedTeamId);
            if (selectedTeam != null)
            {
                _offlineTimeSpan = selectedTeam.OfflineDuration;
            }
        }

        /// <summary>
        /// Success saves the session and updates issued-at every time. OnLoginSuccess runs only on
        /// the change from signed out to signed in, so a repeated success, such as a refresh,
        /// neither starts a second loop nor raises another login event.
        /// </summary>
        protected async Task HandleSignInResult(SignInResult result)
        {
            var errMessage = "";
            switch (result)
            {
                case SignInResult.Success:
                    await UpdateUserSession(auth.userSession);
                    if (!isSignedIn)
                    {
                        isSignedIn = true;
                        await OnLoginSuccess();
                    }
                    break;
                case SignInResult.InvalidSessionToken:
                    onSessionTokenExpired?.Invoke(this, EventArgs.Empty);
                    break;
                case SignInResult.AccountNotFound:
                    errMessage = "Invalid username and/or password";
                    onUserLoginFail?.Invoke(this, errMessage);
                    break;
                case SignInResult.ServerTimeoutError:
                    errMessage = "The server timed out waiting for response";
                    onUserLoginFail?.Invoke(this, errMessage);
                    break;
                case SignInResult.ServerCancelled:
                    errMessage = "Sign-in cancelled";
                    onUserLoginFail?.Invoke(this, errMessage);
                    break;
                case SignInResult.Unknown:
                default:
                    errMessage = "An unknown error occurred";
                    onUserLoginFail?.Invoke(this, errMessage);
                    break;
            }

            // Any non-success result, including InvalidSessionToken, leaves the service signed
            // out; this is also how a failed background refresh stops the loop.
            isSignedIn = result == SignInResult.Success;
        }

        /// <summary>
        /// Runs until isSignedIn turns false or the delay is cancelled. A timeout while auth still
        /// holds an unexpired session is ignored as long as the offline window holds. Other
        /// failures go through HandleSignInResult, which clears isSignedIn so the following
        /// continue exits the loop. A success saves the new session and raises onUserTokensUpdated.
        /// </summary>
        private async Task AutoRefreshSignInTokenEveryInterval()
        {
            while (isSignedIn)
            {
                try
                {
                    await Task.Delay(REFRESH_TOKEN_INTERVAL_SECONDS * 1000, _refreshTokenSource.Token);
                }
                catch
                {
                    break;
                }

                var result = await auth.SignInRefreshToken();
                if (result != SignInResult.Success)
                {
                    if (result == SignInResult.ServerTimeoutError && auth.SessionIsNotExpired())
                    {
                        // If the offline window has passed, IsValidForLastSelectedTeam has already
                        // raised onOfflineLicenseExpired, and the timeout is then handled as a
                        // failure.
                        if (IsValidForLastSelectedTeam())
                        {
                            continue;
                        }
                    }

                    await HandleSignInResult(result);
                    continue;
                }

                await UpdateUserSession(auth.userSession);
                onUserTokensUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// isSignedIn is already true here, which the refresh loop needs to enter its first
        /// iteration; the loop is started without awaiting and before the success event is raised.
        /// </summary>
        private Task OnLoginSuccess()
        {
            user = new StudioUser(auth.userSession);
            user.UpdateAvatar(this.loginPersistence.userAvatar);

            TaskHelper.FireAndForgetExecute(AutoRefreshSignInTokenEveryInterval());

            onUserLoginSuccess?.Invoke(this, user);

            return Task.CompletedTask;
        }

        private async Task UpdateUserSession(UserSession userSession)
        {
            await loginPersistence.SaveUserSession(userSession);
            _authIssuedAt = GetIssuedAtDate(userSession.accessToken);
        }


        private bool IsOfflineExpired(string authToken, TimeSpan timeSpan)
        {
            if (string.IsNullOrWhiteSpace(authToken))
            {
                return true;
            }

            // A blank token counts as expired; otherwise the token expires once the current UTC
            // time passes issued-at plus the span.
            return DateTime.UtcNow > GetIssuedAtDate(authToken).Add(timeSpan);
        }

        /// <summary>
        /// Reads the iat claim from the decoded JSON payload as Unix seconds and returns it as a
        /// UTC DateTime.
        /// </summary>
        private DateTime GetIssuedAtDate(string authToken)
        {
            var tokenPayload = ParsePayloadFromJWT(authToken);
            var tokenObj = JObject.Parse(tokenPayload);
            var iatExp = tokenObj.Value<long>("iat");
            return DateTimeOffset.FromUnixTimeSeconds(iatExp).UtcDateTime;
        }

        private string ParsePayloadFromJWT(string token)
        {
            // A JWT is header.payload.signature, so the payload is the second segment; a token
            // with no dot throws.
            var tokenArr = token.Split('.');
            if (tokenArr.Length <= 1)
            {
                throw new InvalidOperationException("Not a valid token.");
            }
            return Base64DecodeToString(tokenArr[1]);
        }

        private static string Base64DecodeToString(string value)
        {
            // Converts base64url to standard base64 and restores the padding. Example: a
            // 10-character segment has remainder 2 and gets '==' to reach 12 characters, while a
            // 15-character one gets '='. Remainder 1 can't occur in valid base64url and throws.
            var valueOfBase64 = value.Replace("-", "+").Replace("_", "/");
            switch (valueOfBase64.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    valueOfBase64 += "==";
                    break;
                case 3:
                    valueOfBase64 += "=";
                    break;
                default:
                    throw new Exception("Not a legal base64 string!");
            }
            byte[] numArray = Convert.FromBase64String(valueOfBase64);
            return Encoding.UTF8.GetString(numArray);
        }
    }
}
