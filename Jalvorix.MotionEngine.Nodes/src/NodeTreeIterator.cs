using System.Collections;

namespace Jalvorix.MotionEngine.Nodes;

/// <summary>
/// Walks a node and all its descendants depth first, each node before its children and the
/// children in list order. The start node is the first node returned.
/// </summary>
public class NodeTreeIterator : IEnumerable<Node>
{
    private readonly Node _root;

    public NodeTreeIterator(Node root)
    {
        ArgumentNullException.ThrowIfNull(root);
        _root = root;
    }

    public IEnumerator<Node> GetEnumerator()
    {
        var stack = new Stack<Node>();
        stack.Push(_root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;

            // Pushed in reverse so the first child is visited first.
            for (var i = node.Children.Count - 1; i >= 0; i--)
            {
                stack.Push(node.Children[i]);
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
