
namespace Entities.Persistence.Notifications
{
    public enum NotificationType
    {
        /// <summary>
        /// Starts at 1, so the default zero value is not a valid type.
        /// </summary>
        Info = 1,

        Success = 2,

        Warning = 3,

        Error = 4,

        // Other names callers use: a plain event and a progress note (saving, downloading) are
        // informational, a failure is an error.
        Event = Info,
        Saving = Info,
        Failed = Error
    }
}
