/*
 * Login surface for the user session. It signs in with a username and password, a refresh token or
 * the browser, each returning a success flag, and also signs out and sets the user's role and
 * avatar. Logins, failures, logouts, token expiry, token updates and offline license expiry are
 * raised as events.
 */
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Login
{
    public interface ILoginAPI : IDisposable
    {
        event EventHandler<StudioUser> onUserLoginSuccess;
        event EventHandler<string> onUserLoginFail;
        event EventHandler<StudioUser> onUserLogout;
        event EventHandler onSessionTokenExpired;
        event EventHandler onUserTokensUpdated;
        event EventHandler onOfflineLicenseExpired;
        StudioUser user { get; }
        UserSession userSession { get; }
        byte[] userAvatar { get; }
        bool isSignedIn { get; }
        DateTime AuthIssuedAt { get; }

        Task<bool> SignIn(string username, string password);
        Task<bool> SignInWithRefreshToken();
        Task<bool> SignInWithBrowser();
        void SignOut();
        Task SetUserRole(RmpUserRole userRole);
        Task SetUserAvatar(byte[] buffer);

        void RaiseOnUserLogout();
    }
}
