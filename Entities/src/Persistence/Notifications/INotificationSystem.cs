using Entities.Abstractions.Generics;
using System;

namespace Entities.Persistence.Notifications
{
    public interface INotificationSystem
    {
        EventList<INotification> Notifications { get; }

        /// <summary>
        /// Log a notification message to the world.
        /// </summary>
        /// <param name="message">The message to display to the user.</param>
        /// <param name="type">The type of the notification. This determines use of icon and context of the message.</param>
        /// <param name="buttonText">An optional, human readable call-to-action. This should be short and descriptive of the actions that follows the button</param>
        /// <param name="buttonAction">An optional action to execute when a user clicks a notification action button.</param>
        /// <param name="isPersistent">A persistent notification does not disappear when the user clears the notification stack. Use it for immutable warnings/errors.</param>
        /// <param name="canBeRemoved">If a notification cannot be removed using interaction by the user.</param>
        INotification Log(string message, NotificationType type = NotificationType.Info, string buttonText = null, Action buttonAction = null, bool isPersistent = false, bool canBeRemoved = true);

        /// <summary>
        /// Adds a notification that has already been built, unlike the overload that builds one
        /// from its parameters.
        /// </summary>
        void Log(INotification notification);
        
        void RemoveNotification(INotification notification);
    }
}
