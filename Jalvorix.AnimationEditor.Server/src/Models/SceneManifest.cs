/*
 * Scene manifest sent to the client: a required overview plus lists of meshes, actors and clips,
 * each starting empty.
 */
using System.Collections.Generic;
using Jalvorix.MotionEngine.MotionEngine;

namespace Jalvorix.AnimationEditor.Server.Models;

public class SceneManifest
{
    public required SceneOverview SceneOverview { get; set; }
    public List<MeshInfo> Meshes { get; init; } = new();
    public List<ActorInfo> Actors { get; init; } = new();
    public List<ClipInfo> Clips { get; init; } = new();
}
