namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// What a scene is, as kept in the scene manifest and in the header of a saved scene.
/// </summary>
public class SceneOverview
{
    public Guid SceneId { get; set; }

    public string SceneName { get; set; }

    public int NoOfClips { get; set; }

    /// <summary>
    /// Where the scene was imported from.
    /// </summary>
    public SceneImportSource ImportSource { get; set; }
}

/// <summary>
/// The team, project and scene a scene was imported from, and when.
/// </summary>
public class SceneImportSource
{
    public Guid TeamId { get; set; }

    public Guid ProjectId { get; set; }

    public Guid SceneId { get; set; }

    public DateTimeOffset ImportTime { get; set; }
}
