/*
 * Builds an immutable set of trimmed, non-blank strings, ordered and compared ordinally, and
 * exposes it as a read-only collection and sorted list. From and Empty are the only ways to get an
 * instance. Equality compares contents, and the hash combines the count with each token's ordinal
 * hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Case-sensitive, duplicate-removing set of capability tokens.
/// </summary>
/// <remarks>
/// Capability membership is exact and ordinal. This intentionally avoids culture-specific
/// comparison rules.
/// </remarks>
public sealed class CapabilitySet :
    IEquatable<CapabilitySet>,
    IReadOnlyCollection<string>
{
    public static CapabilitySet Empty { get; } = new(
        ImmutableSortedSet<string>.Empty.WithComparer(StringComparer.Ordinal));

    private readonly ImmutableSortedSet<string> _tokens;

    private CapabilitySet(ImmutableSortedSet<string> tokens)
        => _tokens = tokens;

    /// <summary>
    /// A null sequence returns the shared Empty instance. Null, empty and whitespace entries are
    /// dropped, and the rest are trimmed before duplicates collapse, so [" a", "a ", "b", " "]
    /// becomes {a, b}.
    /// </summary>
    public static CapabilitySet From(IEnumerable<string> tokens)
    {
        if (tokens is null)
        {
            return Empty;
        }

        var normalized = tokens
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Select(token => token.Trim());

        return new CapabilitySet(
            ImmutableSortedSet.CreateRange(StringComparer.Ordinal, normalized));
    }

    public int Count => _tokens.Count;

    /// <summary>
    /// The argument is not trimmed, so Contains(" a") is false even when From received " a".
    /// </summary>
    public bool Contains(string token) => _tokens.Contains(token);

    public IReadOnlyList<string> Tokens => _tokens;

    public IEnumerator<string> GetEnumerator() => _tokens.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(CapabilitySet? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return _tokens.SetEquals(other._tokens);
    }

    public override bool Equals(object? obj) => Equals(obj as CapabilitySet);

    public override int GetHashCode()
    {
        // XOR is order-independent, so sets with the same tokens get the same hash.
        var hash = _tokens.Count;
        foreach (var token in _tokens)
        {
            hash ^= StringComparer.Ordinal.GetHashCode(token);
        }

        return hash;
    }

    /// <summary>
    /// Two nulls compare equal, and a null on only one side compares unequal.
    /// </summary>
    public static bool operator ==(CapabilitySet? left, CapabilitySet? right)
        => left is not null ? left.Equals(right) : right is null;

    public static bool operator !=(CapabilitySet? left, CapabilitySet? right) => !(left == right);

    public override string ToString() => string.Join(",", _tokens);
}
