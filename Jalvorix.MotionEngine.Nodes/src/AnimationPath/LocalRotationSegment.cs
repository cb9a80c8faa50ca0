namespace Jalvorix.MotionEngine.Nodes.AnimationPath;

/// <summary>
/// The node's local rotation. IsEuler tells how its curve holds the rotation (Euler angles or
/// quaternions); it is left out of equality, because both forms drive the same property, and
/// layers keyed one way and the other must still blend as one value.
/// </summary>
public readonly record struct LocalRotationSegment(bool IsEuler) : INodeAttributePropertySegment
{
    public bool Equals(LocalRotationSegment other)
    {
        return true;
    }

    public override int GetHashCode()
    {
        return typeof(LocalRotationSegment).GetHashCode();
    }
}
