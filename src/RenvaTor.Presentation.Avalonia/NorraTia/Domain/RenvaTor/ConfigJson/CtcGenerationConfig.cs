using System;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// The record of a CTC panel generation: its era style, a digest of the generated cells and
/// when it was generated.
/// </summary>
public sealed class CtcGenerationConfig
{
    /// <summary>The paper style of the generated panel.</summary>
    public string EraStyle { get; set; } = string.Empty;

    /// <summary>Fingerprint of the generated cell set.</summary>
    public string CellsDigest { get; set; } = string.Empty;

    /// <summary>
    /// The moment the panel was generated, in UTC.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
}

/// <summary>
/// CTC machine settings: whether code buttons show, and authored machine names keyed by
/// control point.
/// </summary>
public sealed class CtcMachineConfig
{
    /// <summary>The longest authored machine name.</summary>
    public const int MaximumNameLength = 80;

    /// <summary>
    /// Code-button (pushbutton) presentation: absence means on; an authored false turns it off.
    /// </summary>
    public bool? CodeButton { get; set; }

    /// <summary>
    /// Authored entity names keyed by machine. Absence or a blank value shows the machine's own name.
    /// </summary>
    public Dictionary<string, string>? Names { get; set; }

    /// <summary>
    /// True unless an authored false turns the code button off.
    /// </summary>
    [JsonIgnore]
    public bool CodeButtonOn => CodeButton ?? true;

    /// <summary>
    /// The control-point key of an interlocking: its id in "D" format.
    /// </summary>
    public static string ControlPointKey(Guid interlockingId) => interlockingId.ToString("D");

    /// <summary>
    /// The control-point key of a set of turnouts: their distinct node ids joined in
    /// ascending ordinal order ("id1+id2"), so the same turnouts always name the same
    /// control point regardless of the order they are given in.
    /// </summary>
    public static string ControlPointKey(IEnumerable<Guid> turnoutNodeIds)
    {
        // Equal ids are removed first, so {a, a, b} and {b, a} give the same key.
        ArgumentNullException.ThrowIfNull(turnoutNodeIds);
        var parts = turnoutNodeIds.Distinct().Select(id => id.ToString("D"))
            .Order(StringComparer.Ordinal).ToArray();
        // An empty set is rejected: a control point needs at least one turnout, and an empty key
        // would be ambiguous.
        if (parts.Length == 0)
        {
            throw new ArgumentException("A control point has at least one turnout.", nameof(turnoutNodeIds));
        }
        return string.Join('+', parts);
    }

    /// <summary>Trims, and clamps to 80 characters; a null or whitespace request clears the name.</summary>
    public static string? NormalizeName(string? name)
    {
        // Whitespace-only input trims to empty and clears the name.
        var value = name?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        // Cutting at 80 characters can leave a trailing space, which is trimmed, so the result may
        // be shorter than 80.
        return value.Length > MaximumNameLength
            ? value[..MaximumNameLength].TrimEnd()
            : value;
    }

    /// <summary>
    /// The authored name for a machine, or <paramref name="ownName"/> when none is authored.
    /// </summary>
    public string NameFor(string key, string ownName)
        => Names is not null && Names.TryGetValue(key, out var authored)
               && NormalizeName(authored) is { } name ? name : ownName;
}
