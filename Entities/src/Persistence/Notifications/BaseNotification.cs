/*
 * Immutable in-game message record whose identity is a fresh Guid made per instance rather than
 * its content. Equality, ordering and hashing all go through that Guid, so two notifications with
 * the same message and settings are still distinct. ToString renders the type in brackets before
 * the message.
 */
using System;

namespace Entities.Persistence.Notifications
{
    /// <summary>
    /// Base implementation of the INotification interface, used for simple in-game messages
    /// </summary>

    public class BaseNotification : INotification
    {
        public Guid Guid { get; }

        public string Message { get; }

        public NotificationType Type { get; }

        public string ActionText { get; }
        public Action Action { get; }
        public bool IsPersistent { get; }
        public bool UserRemoveable { get; }

        public BaseNotification(string message, NotificationType type = NotificationType.Info, string actionText = null, Action action = null, bool isPersistent = false, bool canBeRemoved = true) 
        {
            // Each construction draws a new Guid, so equal arguments still give unequal
            // notifications.
            Guid = Guid.NewGuid();
            Message = message;
            Type = type;
            ActionText = actionText;
            Action = action;
            IsPersistent = isPersistent;
            UserRemoveable = canBeRemoved;
        }

        public bool Equals(INotification other)
        {
            // Only the Guids are compared, so other must not be null; message and type play no
            // part.
            return Guid.Equals(other.Guid);
        }

        public override bool Equals(object obj)
        {
            var notification = obj as INotification;
            if (notification == null)
                return false;

            return Equals(notification);
        }

        public int CompareTo(INotification other)
        {
            return Guid.CompareTo(other.Guid);
        }

        public override string ToString()
        {
            // For example type Info and message "Saved" give "[Info] Saved".
            return string.Format("[{0}] {1}", Type, Message);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }
}
