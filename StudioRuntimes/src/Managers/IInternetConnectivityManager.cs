/*
 * Reports whether internet connectivity is available and raises an event when it changes.
 */
using System;

namespace StudioRuntimes.Managers
{
    public interface IInternetConnectivityManager : IDisposable
    {
        event EventHandler<bool> onInternetConnectivityChanged;

        bool hasInternetConnectivity { get; }
    }
}
