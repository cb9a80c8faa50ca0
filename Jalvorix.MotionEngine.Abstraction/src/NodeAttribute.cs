namespace Jalvorix.MotionEngine.Abstraction.NodeAttribute
{
    /// <summary>
    /// Base of the data a node carries besides its transform (meshes, skins). Attributes that
    /// animation drives also implement the node's animated-property interface and name themselves
    /// there.
    /// </summary>
    public abstract class NodeAttribute
    {
    }
}
