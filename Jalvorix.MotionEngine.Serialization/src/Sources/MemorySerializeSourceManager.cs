/*
 * Serves sources from an in-memory map of names to JSON text. Each request wraps the stored string
 * in a fresh UTF-8 stream.
 */
using System;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Serialization.Sources;

public class MemorySerializeSourceManager: ISerializeSourceManager
{
    private readonly IReadOnlyDictionary<string, string> _memory;

    public MemorySerializeSourceManager(IReadOnlyDictionary<string, string> parts)
    {
        // A null dictionary is rejected at construction, so CreateSource never meets a missing
        // map.
        _memory = parts ?? throw new ArgumentNullException(nameof(parts));
    }
    public ISerializeSource CreateSource(string sourceName)
    {
        ArgumentNullException.ThrowIfNull(sourceName);
        // Lookup uses the dictionary's own key comparer. An unknown name throws ArgumentException
        // rather than returning null.
        if (_memory.TryGetValue(sourceName, out var json))
            return new MemorySerializeSource(json);

        throw new ArgumentException("Memory file with given name cannot be found", nameof(sourceName));
    }

    public void Dispose()
    {

    }

    public void Prepare()
    {

    }
}
