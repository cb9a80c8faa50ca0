/*
 * Stores one blendshape target: a name, a frame weight and per-vertex position, normal and
 * optional tangent arrays, all set once by the constructor.
 */
using System.Numerics;

namespace Jalvorix.MotionEngine.Mesh;

public class BlendshapeShape
{
    public BlendshapeShape(string shapeName, float frameWeight, Vector3[] shapeVertices, Vector3[] shapeNormals, Vector3[]? shapeTangents = null)
    {
        // A null, empty or whitespace name or a null vertex array throws before any property is
        // set.
        ArgumentException.ThrowIfNullOrWhiteSpace(shapeName);
        ArgumentNullException.ThrowIfNull(shapeVertices);
        
        Name = shapeName;
        FrameWeight = frameWeight;
        // Shapes built here are marked non-absolute.
        IsAbsolute = false;
        Vertices = shapeVertices;
        Normals = shapeNormals;
        Tangents = shapeTangents;
    }

    public string? Name { get; private set; }
    public float FrameWeight { get; }
    public bool IsAbsolute { get; private set; }
    public Vector3[]? Vertices { get; private set; }
    public Vector3[]? Normals { get; private set; }
    public Vector3[]? Tangents { get; private set; }
}
