using System;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.TriggerMessages
{
    /// <summary>
    /// Recording start/stop trigger messages sent to and received from other capture software
    /// (see <see cref="TriggerMessagesServer"/>).
    /// </summary>
    public interface ITriggerMessages
    {
        bool sendTriggerMessages { get; }
        bool receiveTriggerMessages { get; }
        int triggerPort { get; }

        void UpdateTriggerMessagesData(bool sendTriggerMessages, bool receiveTriggerMessages, int triggerPort);
        void StopTriggerMessages();
        void SetWorld(World mainWorld, Action<CommandAPIRecordingInput> triggerStartRecordingAction, Action<CommandAPIRecordingInput> triggerStopRecordingAction);
    }
}
