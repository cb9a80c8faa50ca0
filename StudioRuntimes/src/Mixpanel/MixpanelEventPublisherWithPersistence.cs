/*
 * Satisfies IMixpanelEventPublisher by writing each event into the shared database instead of
 * posting it, and leaves delivery to the processor that drains that database.
 */
using System.Threading.Tasks;
using JalvorixTeams.models.inputs;

namespace StudioRuntimes.Mixpanel
{
    public class MixpanelEventPublisherWithPersistence : IMixpanelEventPublisher {
        private readonly MixpanelDatabase mixpanelPersistence;

        public MixpanelEventPublisherWithPersistence(MixpanelDatabase mixpanelPersistence) {
            this.mixpanelPersistence = mixpanelPersistence;
        }
        public Task SendMixPanelEvent(RmpMixpanelInput input) {
            return mixpanelPersistence.StoreNewEvent(input);
        }
    }
}
