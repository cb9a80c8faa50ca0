/*
 * Collects output in memory. Each target buffers bytes in its own MemoryStream, and when disposed
 * it decodes them as UTF-8 and stores the text in Parts under the target name. Text appears in
 * Parts only after that target is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalvorix.MotionEngine.Serialization.Targets;

public class MemorySerializeTargetManager : ISerializeTargetManager
{
    private readonly Dictionary<string, string> _parts = new();
    public IReadOnlyDictionary<string,string> Parts => _parts;
    public void Dispose()
    {
    }

    public void Prepare()
    {
    }

    public ISerializeTarget CreateTarget(string targetName)
    {
        if (targetName == null) throw new ArgumentNullException(nameof(targetName));

        // The name is added only on Dispose, so reusing a target name throws ArgumentException at
        // the second disposal, not at creation.
        var target = new MemorySerializeTarget(text => _parts.Add(targetName, text));
        return target;
    }
}

internal class MemorySerializeTarget : ISerializeTarget
{
    private readonly Action<string> _add;
    private readonly MemoryStream _memoryStream;

    public MemorySerializeTarget(Action<string> add)
    {
        _add = add;
        // 16384 is only the starting capacity; the stream grows as more is written.
        _memoryStream = new MemoryStream(16384);
    }

    public Stream Target => _memoryStream;

    public void Dispose()
    {
        _add(System.Text.Encoding.UTF8.GetString(_memoryStream.ToArray()));
        _memoryStream.Dispose();
    }
}
