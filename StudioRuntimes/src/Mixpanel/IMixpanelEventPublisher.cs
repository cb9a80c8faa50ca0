/*
 * Sends one Mixpanel event built from an RmpMixpanelInput.
 */
using JalvorixTeams.models.inputs;
using System.Threading.Tasks;

namespace StudioRuntimes.Mixpanel
{
    public interface IMixpanelEventPublisher
    {
        Task SendMixPanelEvent(RmpMixpanelInput input);
    }
}
