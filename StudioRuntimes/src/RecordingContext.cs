/*
 * Carries a custom clip name and folder id for a recording.
 */
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes
{
    public class RecordingContext
    {
        public string CustomClipName { get; set; }
        public FolderId FolderId { get; set; }
    }
}
