/*
 * Identifiers for StudioRuntime tasks.
 */
namespace StudioRuntimes
{
    public enum StudioRuntimeTaskId
    {
        /// <summary>
        /// Only Default has an explicit value, 0, so the rest number upward from 1 in order, and
        /// inserting a member renumbers every member after it.
        /// </summary>
        Default = 0,
        SelectingTeam,
        LoadingTeams,
        LoadingTeamMembers,
        LoadingProjects,
        LoadingProjectScenes,
        LoadingCollections,
        AddingCollection,
        CreatingProject,
        DeletingProject,
        CreatingScene,
        DeletingScene,
        LoadingScene,
        LocomotionPostProcess,
        ProcessingRecording,
        UpdatingFirmware,
        ResettingHardware,
        LoadingTeamAssets,
        DeletingCollection,
        LoadingTeamData,
        CopySampleScene,
        SyncingTeamData
    }
}
