/*
 * Narrows a wider world view to what one clip touches: the clip itself, the clip targets that
 * reference it, the models those targets animate, and the meshes attached anywhere in those
 * models' node trees. The filtered sources are chained, so the node filter reads the clip targets
 * source and the mesh filter reads the node source. Nothing is cached: each GetItems call re-runs
 * the filters against the parent view's current contents.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// A World View based on the selected clip.
/// </summary>
public class ClipView : IWorldView
{
    public AnimationClip Clip { get; }

    private readonly ItemSource<AnimationClip> _clipSource;
    private readonly FilteredItemSource<ClipTarget> _clipTargetsSource;
    private readonly FilteredItemSource<AnimationModel> _nodeSource;
    private readonly FilteredItemSource<MeshAsset> _meshSource;

    public ClipView(AnimationClip clip, IWorldView worldView)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(worldView);

        Clip = clip;
        _clipSource = new ItemSource<AnimationClip>(clip);
        _clipTargetsSource = new FilteredItemSource<ClipTarget>(worldView, x =>
        {
            return ReferenceEquals(x.Clip, clip);
        });
        _nodeSource = new FilteredItemSource<AnimationModel>(worldView, x =>
        {
            // Re-queries the clip targets for every candidate model, so the work grows with
            // targets times models; matching is by reference, not equality.
            return _clipTargetsSource.GetItems().Any(clipTarget => ReferenceEquals(clipTarget.Target, x));
        });
        _meshSource = new FilteredItemSource<MeshAsset>(worldView, m =>
        {
            foreach (var node in _nodeSource.GetItems())
            {
                // Walks the tree from the model's root, so a mesh attached to any node of the
                // model counts, whether through a skinned or a static mesh attribute; the first
                // match returns true.
                foreach (var _ in new NodeTreeIterator(node.Root)
                             .Where(n => n.Attributes
                                 .Any(t =>
                                     t is SkinnedMeshAttribute s && ReferenceEquals(s.Mesh, m) ||
                                     t is StaticMeshAttribute x && ReferenceEquals(x.Mesh, m))))
                {
                    return true; // found at least one match
                }
            }

            return false; // no matches found after checking all nodes
        });

    }
    
    #region IWorldView
    public IEnumerable<IItemSource> GetSources()
    {
        return
        [
            _clipSource,
            _clipTargetsSource,
            _nodeSource,
            _meshSource
        ];
    }
    
    public IEnumerable<TItems> GetItems<TItems>()
    {
        // Checks run in order and test whether TItems can hold the stored type, so asking for a
        // base type such as object matches the first branch and yields only the clip.
        if (typeof(TItems).IsAssignableFrom(typeof(AnimationClip))) {
            return (IEnumerable<TItems>)_clipSource.GetItems();
        }
        if (typeof(TItems).IsAssignableFrom(typeof(ClipTarget))) {
            return (IEnumerable<TItems>)_clipTargetsSource.GetItems();
        }
        if (typeof(TItems).IsAssignableFrom(typeof(AnimationModel))) {
            return (IEnumerable<TItems>)_nodeSource.GetItems();
        }
        if (typeof(TItems).IsAssignableFrom(typeof(MeshAsset))) {
            return (IEnumerable<TItems>)_meshSource.GetItems();
        }

        return [];
    }
    
    /// <summary>
    /// The view can't be written to; every call throws.
    /// </summary>
    public void AddItemToSource<T>(T item)
    {
        throw new NotSupportedException();
    }

    #endregion
}
