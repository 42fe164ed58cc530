using System.Collections;

namespace Rennedex.PowerTools.Entities;

/// <summary>
/// Newest-first collection of items for a bounded display such as the debug window.
/// Enumeration yields the newest item first; <see cref="Pop"/> drops the oldest, so trimming
/// to a maximum keeps the most recent items.
/// </summary>
public class RennedexStack<T> : IEnumerable<T>
{
    private readonly LinkedList<T> _items = new();

    public int Count => _items.Count;

    public void Push(T item) => _items.AddFirst(item);

    /// <summary>Removes and returns the oldest item.</summary>
    public T Pop()
    {
        var oldest = _items.Last ?? throw new InvalidOperationException("The stack is empty.");
        _items.RemoveLast();
        return oldest.Value;
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
