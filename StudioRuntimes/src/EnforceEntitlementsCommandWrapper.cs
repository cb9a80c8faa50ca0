/*
 * Wraps another command so that it runs only when a supplied check allows it; otherwise it logs a
 * failure notification naming the command and returns a subscription-plan-denied response instead
 * of running it.
 */
using System;
using System.Threading.Tasks;
using EntityTypes.CommandApiTypes;
using Entities.Persistence.Notifications;
using StudioRuntimes.CommandAPI.Commands;

namespace StudioRuntimes
{
    public class EnforceEntitlementsCommandWrapper : CommandAPIGenericCommand
    {
        private readonly string _commandName;
        private readonly CommandAPIGenericCommand _wrappedCommand;
        private readonly Func<bool> _isAllowedFunc;
        private readonly INotificationSystem _notificationSystem;

        public EnforceEntitlementsCommandWrapper(string commandName, CommandAPIGenericCommand wrappedCommand, Func<bool> isAllowedFunc, INotificationSystem notificationSystem)
        {
            _commandName = commandName;
            _wrappedCommand = wrappedCommand ?? throw new ArgumentNullException(nameof(wrappedCommand));
            _isAllowedFunc = isAllowedFunc ?? throw new ArgumentNullException(nameof(isAllowedFunc));
            _notificationSystem = notificationSystem;
        }

        public override async Task<ResponseMessage> ExecuteCommand(string message)
        {
            // The check is called on every execution, not once at construction, so any change in
            // what it returns applies from the next command on.
            if (_isAllowedFunc())
            {
                return await _wrappedCommand.ExecuteCommand(message);
            }

            _notificationSystem.Log(
                $"Current active team's subscription plan does not have access to the <b>{_commandName}</b> command", NotificationType.Failed);
            // The wrapped command is never called on this path, so callers get only this error
            // code.
            return ResponseMessage.Create(CommandApiResponseCodes.SubscriptionPlanDoesNotAllow);
        }
    }
}
