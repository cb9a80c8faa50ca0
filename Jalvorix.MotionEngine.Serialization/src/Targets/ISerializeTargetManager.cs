using System;

namespace Jalvorix.MotionEngine.Serialization.Targets;

/// <summary>
/// Creates the named parts of one stored scene for writing. Prepare runs once before the first
/// CreateTarget.
/// </summary>
public interface ISerializeTargetManager : IDisposable
{
    void Prepare();

    ISerializeTarget CreateTarget(string targetName);
}
