using System.Collections.Generic;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Configuration for a track-mounted signal. It records the visual style, the aspect count,
/// whether stop is restricted, an optional position control and an optional condition tree.
/// </summary>
public class SignalConfig
{
    /// <summary>
    /// Style of the signal; empty when none is set.
    /// </summary>
    public string SignalStyle { get; set; } = string.Empty;
    /// <summary>
    /// Number of aspects the signal shows.
    /// </summary>
    public int AspectCount { get; set; }
    /// <summary>
    /// Whether the signal's stop aspect is restricted.
    /// </summary>
    public bool StopRestricted { get; set; }
    public PositionControlConfig? PositionControl { get; set; }
    public ConditionTree? ConditionTree { get; set; }

    // The facing port of the head this signal drives.
    public string? FacingPortId { get; set; }

    // The head index that this signal command drives; null when none is bound.
    public int? HeadIndex { get; set; }

    // Stated "without connection" choice: null = not chosen.
    public bool? WithoutConnection { get; set; }

    // Per-aspect output masks.
    public int[]? AspectOutputMasks { get; set; }

    // Ordered per-aspect output writes with descriptive names and an optional attached lamp.
    public List<SignalAspectOutput>? AspectOutputs { get; set; }
}
