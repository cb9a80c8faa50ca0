using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Serialization;

/// <summary>
/// Enumerates the given items and, when disposed, disposes those of them that are IDisposable.
/// </summary>
public sealed class DisposeWrapper<T> : IEnumerable<T>, IDisposable
{
    private readonly IEnumerable<T> _items;

    public DisposeWrapper(IEnumerable<T> items)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var item in _items)
        {
            (item as IDisposable)?.Dispose();
        }
    }
}
