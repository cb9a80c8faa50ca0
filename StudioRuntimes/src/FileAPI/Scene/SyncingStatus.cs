/*
 * Syncing status values, spaced apart, and scene-folder operation kinds.
 */
namespace StudioRuntimes.FileAPI.Scene {
    public enum SyncingStatus { Failed = -100, Pending = 0, InProgress = 100, Done = 1000 }
    public enum StudioSceneFolderOperation { NONE, DELETE, MOVE }
}
