/*
 * Holds who created an RmpAsset and its creation and last-modified times, read from the asset's
 * fields once when the struct is built.
 */
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using JalvorixTeams.models.assets;

namespace StudioRuntimes {
    public readonly struct SceneElementMetadata {
        public UserId CreatedBy { get; }
        public long CreatedAt { get; }
        public long LastModified { get; }

        public SceneElementMetadata(RmpAsset rmpAsset) {
            CreatedBy = rmpAsset.created_by;
            CreatedAt = rmpAsset.created_at;
            LastModified = rmpAsset.last_modified;
        }
    }
}
