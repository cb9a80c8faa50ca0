using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.ObjectPool;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.Constraints;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.Constraints;

namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// Pool policy for creating and recycling <see cref="ConstraintBuffer"/> instances.
/// </summary>
public class ConstraintBufferPoolPolicy : IPooledObjectPolicy<ConstraintBuffer>
{
    /// <summary>
    /// Creates a new constraint buffer instance.
    /// </summary>
    public ConstraintBuffer Create()
    {
        return new ConstraintBuffer();
    }

    /// <summary>
    /// Returns a constraint buffer to the pool, clearing all cached constraint data.
    /// </summary>
    public bool Return(ConstraintBuffer obj)
    {
        // Clears cached constraint data so a reused buffer starts empty.
        obj.Clear();
        return true;
    }
}
