/*
 * Owns the engine's models, clips, meshes, clip targets, clip segments and humanoid definitions,
 * each in its own set, and exposes them through one world view built over those sets. Adding and
 * removing go through typed methods that reject null, and deleting a clip also deletes the
 * segments and targets of that clip. A world can be filled from any other view, and a copy of its
 * view can be taken.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// Consolidates motion engine data into one solution. From here you are also able to query the view of Animations.
/// </summary>
public class MotionEngineWorld
{
    private readonly WorldView.WorldView _view;

    private readonly ItemSource<AnimationModel> _nodes = new();
    private readonly ItemSource<AnimationClip> _clips = new();
    private readonly ItemSource<MeshAsset> _meshes = new();
    private readonly ItemSource<ClipTarget> _clipTargets = new();
    private readonly ItemSource<ClipSegment> _clipSegments = new();
    private readonly ItemSource<HumanoidDefinition> _humanoidDefinitions = new();

    public MotionEngineWorld()
    {
        _view = new WorldView.WorldView(_nodes, _clips, _meshes, _clipTargets, _clipSegments, _humanoidDefinitions);
    }
    
    /// <summary>
    /// Copies each of the six item types out of the given view; Append rejects nulls, the sets drop
    /// duplicates, and items of any other type are left behind.
    /// </summary>
    public static MotionEngineWorld ConstructFromWorldView(IWorldView worldView)
    {
        MotionEngineWorld ret = new();
        
        foreach (var node in worldView.GetItems<AnimationModel>()) { ret._nodes.Append(node); }
        foreach (var clip in worldView.GetItems<AnimationClip>()) { ret._clips.Append(clip); }
        foreach (var mesh in worldView.GetItems<MeshAsset>()) { ret._meshes.Append(mesh); }
        foreach (var relation in worldView.GetItems<ClipTarget>()) { ret._clipTargets.Append(relation); }
        foreach (var clipSegment in worldView.GetItems<ClipSegment>()) { ret._clipSegments.Append(clipSegment); }
        foreach (var humanoidDefinition in worldView.GetItems<HumanoidDefinition>()) { ret._humanoidDefinitions.Append(humanoidDefinition); }
        
        return ret;
    }
    
    public WorldView.WorldView CopyWorldView()
    {
        return WorldViewBuilder.GetCopyOfView(_view);
    }
    
    public IWorldView WorldView => _view;

    public void Add(AnimationModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A model without a root node is refused, since ClipView and HumanoidDefinition walk
        // models from their root.
        ArgumentNullException.ThrowIfNull(node.Root);

        _nodes.Append(node);
    }
    
    public void Add(AnimationClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        
        _clips.Append(clip);
    }

    public bool RenameAnimationClip(Guid clipId, string newName)
    {
        // The empty Guid is treated as invalid input rather than as a lookup miss, so it throws
        // instead of returning false.
        if (clipId == Guid.Empty) {
            throw new ArgumentException("Must not be the empty Guid", nameof(clipId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(newName);

        // Finds the first clip with the id; renaming changes that clip object itself, so every
        // holder of it sees the new name.
        var clip = _clips.GetItems().FirstOrDefault(c => c.Id == clipId);
        
        if (clip == null) {
            return false;
        }
        
        clip.Name = newName;
        return true;
    }

    public bool DeleteAnimationClip(Guid clipId)
    {
        if (clipId == Guid.Empty) {
            throw new ArgumentException("Must not be the empty Guid", nameof(clipId));
        }
        
        // Fetch the clip by Id.
        var clip = _clips.GetItems().FirstOrDefault(c => c.Id == clipId);
        
        // If no clip was found, return false.
        if (clip == null) {
            return false;
        }

        // Delete all clip segments
        var clipSegments = _clipSegments.GetItems().Where(s => s.Clip.Id == clipId);
        // Matching is by clip id, not reference, so segments pointing at another clip object with
        // the same id are removed too; GetItems returns a copy, so removing while iterating is
        // allowed.
        foreach (var segment in clipSegments) {
            _clipSegments.Remove(segment);
        }
        
        // Delete all clip targets
        var clipTargets = _clipTargets.GetItems().Where(t => t.Clip.Id == clipId);
        // Same cascade for clip targets, so no target is left referring to the deleted clip.
        foreach (var target in clipTargets) {
            _clipTargets.Remove(target);
        }
        
        // Delete the clip itself
        return _clips.Remove(clip);
    }
    
    public void Add(ClipTarget clipTarget)
    {
        ArgumentNullException.ThrowIfNull(clipTarget);
        
        _clipTargets.Append(clipTarget);
    }
    
    public void Add(ClipSegment clipSegment)
    {
        ArgumentNullException.ThrowIfNull(clipSegment);
        
        _clipSegments.Append(clipSegment);
    }
    
    /// <summary>
    /// Returns false when the segment was not in the set; removal uses the set's equality.
    /// </summary>
    public bool RemoveClipSegment(ClipSegment clipSegment)
    {
        ArgumentNullException.ThrowIfNull(clipSegment);

        return _clipSegments.Remove(clipSegment);
    }
    
    public void Add(MeshAsset meshAsset)
    {
        ArgumentNullException.ThrowIfNull(meshAsset);
        
        _meshes.Append(meshAsset);
    }
    
    public void Add(HumanoidDefinition map)
    {
        ArgumentNullException.ThrowIfNull(map);

        _humanoidDefinitions.Append(map);
    }

    public bool RemoveClipTarget(ClipTarget clipTarget)
    {
        ArgumentNullException.ThrowIfNull(clipTarget);
        
        return _clipTargets.Remove(clipTarget);
    }
}
