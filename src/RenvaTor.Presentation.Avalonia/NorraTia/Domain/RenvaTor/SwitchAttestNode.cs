using System;

namespace NorraTia.Domain.RenvaTor;

/// <summary>
/// Parsing rule for raw NDEF tag GUIDs read from switch points.
/// A trailing <c>/2</c> marks the second coil pair (the second physical points
/// motor) at the same footprint. The suffix is stripped so the base GUID can be
/// matched, and its presence is reported alongside the base GUID.
/// </summary>
public static class SwitchAttestNode
{
    /// <summary>
    /// The producer suffix naming the SECOND coil pair at a footprint.
    /// </summary>
    private const string SecondPairSuffix = "/2";

    /// <summary>
    /// Splits a raw NDEF tag GUID into the producer's canonical base node GUID
    /// and whether the <c>/2</c> suffix was present.
    /// </summary>
    public static (string Guid, bool SecondPair) Split(string rawNodeGuid)
    {
        // Null input becomes empty and yields ("", false). Trimming comes first so trailing
        // whitespace cannot hide the suffix: " abc/2 " gives ("abc", true).
        string text = rawNodeGuid?.Trim() ?? string.Empty;
        // The comparison is ordinal, and only one suffix is removed, so "abc/2/2" gives ("abc/2",
        // true).
        if (text.EndsWith(SecondPairSuffix, StringComparison.Ordinal))
            return (text[..^SecondPairSuffix.Length], SecondPair: true);
        return (text, SecondPair: false);
    }
}
