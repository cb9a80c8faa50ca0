/*
 * Describes the exported scene read from scene.json and maps its three identifiers to the nested
 * folder that scene persistence expects.
 */
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.StudioFileReader.Model;

/// <summary>
/// Record used for JS interop.
/// </summary>
public sealed class ImportScene
{
    [JsonPropertyName("teamId")]
    public Guid TeamId { get; init; }
    
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; init; }
    
    [JsonPropertyName("sceneId")]
    public Guid SceneId { get; init; }
    
    [JsonPropertyName("exported")]
    public DateTimeOffset Exported { get; init; }

    /// <summary>
    /// Builds root/teamId/projectId/sceneId from Guid.ToString's hyphenated form. With
    /// createIfNeeded the folder and any missing parents are created, and an existing folder is
    /// left as it is. Without it, the returned DirectoryInfo may name a folder that does not exist.
    /// </summary>
    public DirectoryInfo GetPersistenceFolderPath(DirectoryInfo root, bool createIfNeeded = false)
    {
        string sceneDirPath =
            Path.Combine(root.FullName, TeamId.ToString(), ProjectId.ToString(), SceneId.ToString());
        if (createIfNeeded)
            Directory.CreateDirectory(sceneDirPath);
        DirectoryInfo sceneDir = new(sceneDirPath);
        return sceneDir;
    }
}
