using System.Collections;

namespace IconRendering;

/// <summary>A read-only list that holds exactly one item.</summary>
public sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    /// <summary>
    /// Only index 0 is valid; every other index, negative ones included, throws.
    /// </summary>
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
