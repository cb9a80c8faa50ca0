using System.Numerics;

namespace Jalvorix.MotionEngine.Mesh;

/// <summary>
/// Every array is optional; the per-vertex arrays are read against Vertices by index.
/// </summary>
public class MeshAsset
{
    public string? Name { get; init; }

    /// <summary>
    /// Array of vertex normals for the mesh. Can be null if normals are not available.
    /// This array corresponds to the <see cref="Vertices"/> array in the mesh.
    /// </summary>
    public Vector3[]? Normals { get; init; }
    
    /// <summary>
    /// Returns the available texture coordinate sets.
    /// </summary>
    public Vector2[]? Uv { get; init; }

    /// <summary>
    /// Returns the available texture coordinate sets.
    /// </summary>
    public Vector2[]? Uv2 { get; init; }

    /// <summary>
    /// Returns the available texture coordinate sets.
    /// </summary>
    public Vector2[]? Uv3 { get; init; }

    /// <summary>
    /// Returns the available texture coordinate sets.
    /// </summary>
    public Vector2[]? Uv4 { get; init; }
    
    /// <summary>
    /// Array of indices referring to points in the <see cref="Vertices"/> array.
    /// </summary>
    public int[]? Triangles { get; init; }
    
    /// <summary>
    /// Array of vertices for the mesh.
    /// </summary>
    public Vector3[]? Vertices { get; init; }
    
    /// <summary>
    /// Array of blendshapes for the mesh. Each blendshape represents a different deformation that can be applied to the mesh.
    /// </summary>
    public Blendshape[]? BlendShapes { get; init; }
}

/// <summary>
/// Channels start as a null-filled array of the given length; callers must fill every slot.
/// </summary>
public class Blendshape
{
    /// <summary>
    /// A negative numberOfChannels throws from the array allocation; zero gives an empty shape.
    /// </summary>
    public Blendshape(string name, int numberOfChannels)
    {
        Name = name;
        BlendshapeChannels = new BlendshapeChannel[numberOfChannels];
    }

    public string Name { get; }
    /// <summary>
    /// Fixed at construction, because the array itself is never replaced.
    /// </summary>
    public int NumberOfChannels => BlendshapeChannels.Length;
    public BlendshapeChannel[] BlendshapeChannels { get; }
}
