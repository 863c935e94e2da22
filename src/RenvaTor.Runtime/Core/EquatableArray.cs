/*
 * Element-wise equality for an immutable array. A null source and a default struct both read as
 * empty, so they equal each other and an explicit empty array. Equality and hashing walk the
 * elements in the same order, so equal arrays hash alike.
 */
using System.Collections;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// An immutable array compared by its elements rather than by reference, so records holding one
/// stay equal when their contents are.
/// </summary>
internal readonly struct EquatableArray<T> : IEquatable<EquatableArray<T>>, IReadOnlyList<T>
{
    private readonly ImmutableArray<T> items;

    internal EquatableArray(IEnumerable<T> items) =>
        this.items = items?.ToImmutableArray() ?? ImmutableArray<T>.Empty;

    /// <summary>
    /// A default struct leaves items default, so members read through this to avoid throwing on
    /// Length or enumeration.
    /// </summary>
    private ImmutableArray<T> Items => items.IsDefault ? ImmutableArray<T>.Empty : items;

    public int Count => Items.Length;

    public T this[int index] => Items[index];

    /// <summary>
    /// Order counts: [1,2] does not equal [2,1].
    /// </summary>
    public bool Equals(EquatableArray<T> other) => Items.SequenceEqual(other.Items);

    public override bool Equals(object? obj) => obj is EquatableArray<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in Items)
            hash.Add(item);
        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static bool operator ==(EquatableArray<T> left, EquatableArray<T> right) => left.Equals(right);

    public static bool operator !=(EquatableArray<T> left, EquatableArray<T> right) => !left.Equals(right);
}
