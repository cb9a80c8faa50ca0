/*
 * A named node with a list of children, nesting to describe a tree.
 */
namespace Jalvorix.AnimationEditor.Server.dto;

public class NodeDataDto
{
    public string Name { get; set; }

    public List<NodeDataDto> Children { get; } = new();
}
