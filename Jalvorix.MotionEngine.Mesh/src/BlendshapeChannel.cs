/*
 * Holds a named channel's shapes; NumberOfShapes reports zero when Shapes is null.
 */
namespace Jalvorix.MotionEngine.Mesh;

public class BlendshapeChannel()
{
    public string? Name { get; private set; }
    public int NumberOfShapes => Shapes?.Length ?? 0;
    public BlendshapeShape[]? Shapes { get; }
}
