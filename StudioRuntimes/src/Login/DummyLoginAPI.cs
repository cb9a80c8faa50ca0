using System;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using BeldaRel.models;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.Login;
using Entities.Abstractions;

namespace StudioRuntimes.Login
{
    public class DummyLoginAPI : ILoginAPI, IDisposable
    {
        public event EventHandler<StudioUser> onUserLoginSuccess;
        public event EventHandler<string> onUserLoginFail;
        public event EventHandler<StudioUser> onUserLogout;
        public event EventHandler onSessionTokenExpired;
        public event EventHandler onUserTokensUpdated;
        public event EventHandler onOfflineLicenseExpired;
        public StudioUser user { get; private set; }
        public UserSession userSession { get; private set; }
        public byte[] userAvatar { get; }
        public bool isSignedIn { get; private set; }
        /// <summary>
        /// Reports the current time on every read, so any expiry computed from it moves forward
        /// with the clock.
        /// </summary>
        public DateTime AuthIssuedAt => DateTime.UtcNow;

        /// <summary>
        /// Built once per instance, so every sign-in on the same object reuses this user id.
        /// </summary>
        private readonly RmpUser _rmpUser = new RmpUser
        {
            email = "offline-test@vendor.example",
            user_id = UserId.New(),
            role = "OWNER"
        };

        /// <summary>
        /// Disposing signs out, so onUserLogout handlers run during Dispose.
        /// </summary>
        public void Dispose()
        {
            this.SignOut();
        }

        public Task<bool> SignIn(string username, string password)
        {
            CreateDummyUser();
            return Task.FromResult(true);
        }

        public Task<bool> SignInWithBrowser()
        {
            CreateDummyUser();
            return Task.FromResult(true);
        }

        public Task<bool> SignInWithRefreshToken()
        {
            CreateDummyUser();
            return Task.FromResult(true);
        }

        private void CreateDummyUser()
        {
            user = new StudioUser(_rmpUser);
            // The access token is a random GUID string rather than a JWT, so it has no payload
            // from which an issued-at claim could be read.
            userSession = new UserSession
            {
                accessToken = Guid.NewGuid().ToString(),
                analyticsConsent = ConsentState.ACCEPTED,
                givenName = user.firstName,
                userId = user.userId,
                email = user.email
            };
            isSignedIn = true;
            onUserLoginSuccess?.Invoke(this, user);
        }

        public void SignOut()
        {
            // Captures the user before clearing it so that logout handlers receive the user who
            // signed out.
            var user = this.user;
            this.user = null;
            onUserLogout?.Invoke(this, user);
        }

        public Task SetUserRole(RmpUserRole userRole)
        {
            return Task.CompletedTask;
        }

        public Task SetUserAvatar(byte[] buffer)
        {
            return Task.CompletedTask;
        }

        public void RaiseOnUserLogout()
        {
            onUserLogout?.Invoke(this, this.user);
        }
    }
}
