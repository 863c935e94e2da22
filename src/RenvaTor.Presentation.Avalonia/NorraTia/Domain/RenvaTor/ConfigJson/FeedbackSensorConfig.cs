/*
 * Holds feedback sensor settings as mutable properties: an address and optional input, timing
 * values, placement within a block, operations run on activation and deactivation, highlighted
 * track elements and an optional condition tree.
 */
using System.Collections.Generic;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

public class FeedbackSensorConfig
{
    public int FeedbackAddress { get; set; }
    public int? Input { get; set; }
    public System.Guid? ReferenceIndicatorId { get; set; }
    public bool ToggleFlag { get; set; }
    public int NormalState { get; set; }
    public bool ForcedResetFlag { get; set; }
    public int? DebounceMs { get; set; }
    public int? MemoryMs { get; set; }
    /// <summary>
    /// Starts as "Automatic" unless a stored value replaces it.
    /// </summary>
    public string MemoryMode { get; set; } = "Automatic";
    /// <summary>The authored semantic feedback mode.</summary>
    public string? FeedbackMode { get; set; }
    /// <summary>The operator-entered raw numeric feedback value.</summary>
    public int? RawFeedbackValue { get; set; }
    public int DigitalSystemId { get; set; }
    public int MemoryPeriodMs { get; set; }
    public string? SensorKind { get; set; }
    public double? PositionInBlock { get; set; }
    public string? End { get; set; }
    public int? OrderInBlock { get; set; }
    /// <summary>
    /// The operation and highlight lists start empty rather than null, so callers can add to them
    /// without a null check.
    /// </summary>
    public List<ElementOperation> OperationsOnActivate { get; set; } = [];
    public List<ElementOperation> OperationsOnDeactivate { get; set; } = [];
    public List<System.Guid> HighlightedTrackElements { get; set; } = [];
    public ConditionTree? ConditionTree { get; set; }
}
