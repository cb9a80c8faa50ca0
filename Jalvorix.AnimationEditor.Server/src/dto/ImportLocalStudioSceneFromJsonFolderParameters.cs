/*
 * Import settings: the user, scene name and source can only be set at initialization. Folder path
 * and frame rate are also required but can be changed later, and the old id is optional.
 */
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.dto;

public sealed class ImportLocalStudioSceneFromJsonFolderParameters
{
    public required Guid UserId { get; init; }

    public required string SceneName { get; init; }

    public required SceneImportSource Source { get; init; }

    public required string FolderPath { get; set; }

    public required double FPS { get; set; }

    public string OldId { get; set; }
}
