/*
 * Options holder with a single public boolean field, which is false unless a caller sets it.
 */
namespace StudioRuntimes.LiveStreaming
{
    public class LiveForwarderOptions
    {
        public bool doStreamOnlyPairedLiveInput;
    }
}
