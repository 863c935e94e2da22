using System;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// <para>Panel-identity display settings.</para>
///
/// <para>Absence of a panel's section means its defaults: compact traffic-light signals on,
/// plain turnout/signal labels.</para>
/// </summary>
public class PanelDisplayConfig
{
    /// <summary>Panel defaults: compact traffic-light signal glyphs on, plain labels.</summary>
    public const bool DefaultCompactSignalGlyphs = true;
    /// <summary>
    /// Label styles are compared case-insensitively when checked for plates.
    /// </summary>
    public const string LabelStylePlain = "plain";
    public const string LabelStylePlate = "plate";

    public bool CompactSignalGlyphs { get; set; } = DefaultCompactSignalGlyphs;
    public string LabelStyle { get; set; } = LabelStylePlain;

    /// <summary>
    /// Flagman sessions only: show field-numbering affordances in edit mode only.
    /// </summary>
    public bool FlagmenEditModeOnly { get; set; }

    /// <summary>
    /// Derived from LabelStyle, so it is never written to the stored JSON.
    /// </summary>
    [JsonIgnore]
    public bool UsesLabelPlates => string.Equals(LabelStyle, LabelStylePlate, StringComparison.OrdinalIgnoreCase);

    /// <summary>Stored value or the panel defaults when absent — defaults are resolved on read, not persisted.</summary>
    public static PanelDisplayConfig Resolve(PanelDisplayConfig? stored) => stored ?? new PanelDisplayConfig();
}
