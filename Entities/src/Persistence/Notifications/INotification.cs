using System;

namespace Entities.Persistence.Notifications
{
    /// <summary>
    /// System for sending notifications back from the backend to the frontend.
    /// </summary>
    public interface INotification : IEquatable<INotification>, IComparable<INotification>
    {
        /// <summary>
        /// Internal GUID for tracking a notification.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Human-readable message string
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Type of the notification.
        /// </summary>
        NotificationType Type { get; }

        /// <summary>
        /// Optional text for notification action button.
        /// </summary>
        string ActionText { get; }

        /// <summary>
        /// Optional action to execute.
        /// </summary>
        Action Action { get; }

        /// <summary>
        /// Fixed notifications are not removed from a list of notifications, and cause a permanent change to the world state.
        /// Example: Machine limits have been fixed according to an automatic analysis of the performance.
        /// </summary>
        bool IsPersistent { get; }

        /// <summary>
        /// If true, the user can manually remove the notification.
        /// </summary>
        bool UserRemoveable { get; }
    }
}
