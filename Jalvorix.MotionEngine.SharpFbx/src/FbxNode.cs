/*
 * Wraps one native scene node by its id. It keeps a managed copy of the last local transform
 * applied with caching on, so code such as bind pose setup can reapply it later.
 */
using System.Numerics;
using static EntitiesExporters.FbxSdkWrapper.NativeMethods;
using Quaternion = System.Numerics.Quaternion;

namespace Jalvorix.MotionEngine.SharpFbx;

public class FbxNode
{
    private readonly FbxScene _parent;

    /// <summary>
    /// Cached arrays hold the caller's references, not copies. Defaults are identity: zero
    /// position, unit quaternion (W = 1) and unit scale.
    /// </summary>
    internal double[] _localPosition;
    internal double[] _localRotation;
    internal double[] _localScale;
    
    public FbxNode(string name, ulong id, FbxScene parent)
    {
        _parent = parent;
        Name = name;
        Id = id;

        _localPosition = [0d, 0d, 0d];
        _localRotation = [0d, 0d, 0d, 1d];
        _localScale = [1d, 1d, 1d];
    }

    public string Name { get; }

    internal ulong Id { get; }

    public void SetLocalTransform(double[] position, double[] quaternion, double[] scale, bool cacheValues = true)
    {
        CloneAnimator_SetNodeTransform(_parent._modelInstance, Id, position, quaternion, scale);
        // With cacheValues false the native node changes, but the cache keeps the previous
        // transform.
        if (cacheValues)
        {
            _localPosition = position;
            _localRotation = quaternion;
            _localScale = scale;
        }
    }
}
