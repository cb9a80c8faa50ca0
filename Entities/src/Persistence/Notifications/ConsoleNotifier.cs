/*
 * Keeps notifications in an event list and echoes each one to the console as it is added, by
 * hooking the list's item-added event in the constructor and unhooking it in Dispose. Log either
 * builds a BaseNotification from its arguments or adds a given one, and removal does nothing when
 * the item is absent.
 */
using System;
using Entities.Abstractions.Generics;

namespace Entities.Persistence.Notifications
{
    public class ConsoleNotifier : INotificationSystem, IDisposable
    {
        public EventList<INotification> Notifications { get; } = new EventList<INotification>();

        public ConsoleNotifier()

        {
            Notifications.onItemAdded += Notifications_onItemAdded;
        }

        public void Dispose()
        {
            // After this, additions still go into the list but are no longer printed.
            Notifications.onItemAdded -= Notifications_onItemAdded;
        }

        private void Notifications_onItemAdded(object sender, INotification e)
        {
            Console.WriteLine(e.ToString());
        }

        public INotification Log(string message, NotificationType type = NotificationType.Info, string actionText = null, Action action = null, bool isPersistent = false, bool canBeRemoved = true)
        {
            var notification = new BaseNotification(message, type, actionText, action, isPersistent, canBeRemoved);
            Notifications.Add(notification);
            return notification;
        }

        public void Log(INotification notification)
        {
            Notifications.Add(notification);
        }


        public void RemoveNotification(INotification notification)
        {
            if (Notifications.Contains(notification))
            {
                Notifications.Remove(notification);
            }
        }
    }
}
