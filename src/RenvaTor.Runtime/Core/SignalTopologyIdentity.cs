namespace RenvaTor.Runtime.Core;

/// <summary>
/// The spelling of identities inside the signal topology: a Guid is written as upper-case hex
/// without separators (the form NativePhysicalSchedulePlanner.TopologyId gives), any other token
/// (a port name, say) is kept as trimmed text.
/// </summary>
internal static class SignalTopologyIdentity
{
    internal const int MaximumLength = 512;

    /// <summary>
    /// Blank text normalizes to "", so an absent optional identity stays absent.
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var text = value.Trim();
        return Guid.TryParse(text, out var id) ? id.ToString("N").ToUpperInvariant() : text;
    }

    /// <summary>
    /// A required identity: non-blank, bounded and free of control characters. Returns its
    /// normalized spelling.
    /// </summary>
    internal static string Require(string? value)
    {
        var normalized = Normalize(value);
        if (normalized.Length == 0 || normalized.Length > MaximumLength || normalized.Any(char.IsControl))
            throw new InvalidDataException("Signal topology identity is invalid.");
        return normalized;
    }

    /// <summary>
    /// The Guid a topology identity spells, in either spelling; null for a token that is no Guid.
    /// </summary>
    internal static Guid? Node(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out var id) && id != Guid.Empty ? id : null;
}
