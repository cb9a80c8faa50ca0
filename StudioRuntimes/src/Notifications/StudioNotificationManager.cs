/*
 * Keeps an observable list of notifications that callers add through Log and take out through
 * RemoveNotification.
 */
using Entities.Abstractions.Generics;
using Entities.Persistence.Notifications;
using System.Collections.Generic;

namespace StudioRuntimes.Notifications
{
    public class StudioNotificationManager : INotificationSystem
    {
		public EventList<INotification> Notifications { get; } = new EventList<INotification>();

		/// <summary>
		/// Returns the created notification so the caller can later pass it to RemoveNotification.
		/// </summary>
		public INotification Log(string message, NotificationType type = NotificationType.Info, string actionText = null, System.Action action = null, bool isPersistent = false, bool canBeRemoved = true) {
			BaseNotification notification = new BaseNotification(message, type, actionText, action, isPersistent, canBeRemoved);
			Notifications.Add(notification);
			return notification;
		}

		/// <summary>
		/// There is no duplicate check, so logging the same instance twice adds it twice.
		/// </summary>
		public void Log(INotification notification) {
			Notifications.Add(notification);
		}

		public void RemoveNotification(INotification notification) {
			if (Notifications.Contains(notification)) {
				Notifications.Remove(notification);
			}
		}
	}
}
