using System;
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Targets;

/// <summary>
/// One named part to write; disposing it completes the part.
/// </summary>
public interface ISerializeTarget : IDisposable
{
    Stream Target { get; }
}
