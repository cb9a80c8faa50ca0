/*
 * Builds HttpClient instances with cookie handling turned off and a timeout that defaults to 100
 * seconds when none is given.
 */
using System;
using System.Net.Http;

namespace StudioRuntimes.Managers
{
    public static class HttpClientHelper
    {
        private static readonly TimeSpan s_defaultTimeout = TimeSpan.FromSeconds(100);

        public static HttpClient CreateMonoSafeHttpClient(TimeSpan? timeout = null)
        {
            return new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = timeout ?? s_defaultTimeout };
        }
    }
}
