/*
 * LoginAPI variant for resuming a stored session while offline. When the refresh-token sign-in
 * times out but the stored session is unexpired and the selected team's offline window still
 * holds, the timeout is reported as success.
 */
using System;
using System.Threading.Tasks;
using BeldaRel.Auth;
using Serilog;
using StudioRuntimes.Login.Persistence;
using JalvorixTeams.models.auth;
using StudioRuntimes.Managers;
using StudioRuntimes.FileAPI.Team;


namespace StudioRuntimes.Login
{

    public class StudioLoginAPI : LoginAPI
    {
        public StudioLoginAPI(ILogger logger, AuthEnvironment environment, ILoginPersistence loginPersistence, ITeamPersistence localTeamPersistence, IInternetConnectivityManager connectivityManager)
        : base(logger, environment, loginPersistence, localTeamPersistence, connectivityManager)
        {
        }

        protected override async Task<SignInResult> SignInWithRefreshTokenInternal()
        {
            var result = await base.SignInWithRefreshTokenInternal();
            if (result == SignInResult.ServerTimeoutError && auth.SessionIsNotExpired())
            {
                // Turning the timeout into Success makes HandleSignInResult save the session and
                // start the refresh loop; an expired window keeps the timeout, which is then
                // reported as a failure.
                return IsValidForLastSelectedTeam() ? SignInResult.Success : result;
            }
            return result;
        }
    }
}
