/*
 * Static front that forwards every Log and RemoveNotification call unchanged to a replaceable
 * notifier, which starts as a console notifier.
 */
using System;

namespace Entities.Persistence.Notifications
{
    public static class NotificationSystem
    {
        /// <summary>
        /// Settable so another notification system can be plugged in; each call goes to whatever is
        /// set at call time.
        /// </summary>
        public static INotificationSystem notifier { get; set; } = new ConsoleNotifier();

        public static INotification Log(string message, NotificationType type = NotificationType.Info, string buttonText = null, Action buttonAction = null, bool isPersistent = false, bool canBeRemoved = true)
        {
            return notifier.Log(message, type, buttonText, buttonAction, isPersistent, canBeRemoved);
        }
        public static void Log(INotification notification)
        {
            notifier.Log(notification);
        }
        public static void RemoveNotification(INotification notification)
        {
            notifier.RemoveNotification(notification);
        }
    }
}
