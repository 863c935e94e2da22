/*
 * Immutable records that describe a runtime panel: its grid size, its placed cells with their
 * graph and address bindings, raw JSON data, and optional machine settings attached through
 * init-only properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record RuntimePanel(
    Guid PanelId,
    Guid LayoutId,
    string Name,
    int Index,
    int GridWidth,
    int GridHeight,
    int CellSize,
    IReadOnlyList<RuntimePanelCell> Cells,
    JsonElement Data,
    string? PanelKind = null)
{
    internal const string CtcKind = "Ctc";

    /// <summary>
    /// Any kind other than exactly "Ctc", including null, counts as a topology source, and the
    /// comparison is case-sensitive.
    /// </summary>
    internal bool IsTopologySource => !string.Equals(PanelKind, CtcKind, StringComparison.Ordinal);

    /// <summary>
    /// Defaults to true unless an initializer sets it.
    /// </summary>
    internal bool CompactSignalGlyphs { get; init; } = true;

    internal bool FlagmenEditModeOnly { get; init; }

    internal bool TextLabelPlates { get; init; }

    internal RuntimePanelCtcMachine? CtcMachine { get; init; }
}

internal sealed record RuntimePanelCell(
    Guid CellId,
    int Col,
    int Row,
    int Band,
    int Elevation,
    int ZIndex,
    int ElementTypeId,
    string ElementTypeCode,
    int Orientation,
    int SpanWidth,
    int SpanHeight,
    string Name,
    int DccAddress,
    bool IsBlockSegment,
    Guid? GraphNodeId,
    Guid? GraphEdgeId,
    string? TrackClass,
    string ConfigJson,
    bool IsLocked,
    JsonElement Data);

/// <summary>
/// Attached to a panel through its init-only CtcMachine property, which is null by default.
/// </summary>
internal sealed record RuntimePanelCtcMachine(
    bool CodeButton,
    IReadOnlyDictionary<string, string> Names)
{
    internal const int MaximumNameLength = 80;
}
