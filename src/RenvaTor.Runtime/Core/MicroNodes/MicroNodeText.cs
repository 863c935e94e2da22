namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Culture-free text rules for micro-node identifiers, addresses, topics and fingerprints: case
/// is ignored ordinally, and lowering never depends on the machine's culture.
/// </summary>
internal static class MicroNodeText
{
    internal static StringComparer IgnoreCaseComparer => StringComparer.OrdinalIgnoreCase;

    internal static bool EqualsIgnoreCase(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    internal static string ToLower(string value) => value.ToLowerInvariant();

    internal static string TrimStartAndEnd(string value) => value.Trim();
}
