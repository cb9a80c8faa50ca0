namespace Jalvorix.MotionEngine.SharpFbx;

/// <summary>
/// The polygon kind of an <see cref="FbxMesh"/>.
/// </summary>
public enum MeshType
{
    Triangle
}
