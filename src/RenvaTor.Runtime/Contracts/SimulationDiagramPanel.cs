using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One panel's worth of simulation-mode diagram state, ready for the
/// read-only WebGPU canvas.
/// </summary>
public sealed record SimulationDiagramPanel(
    Guid PanelId,
    string Name,
    int Index,
    int GridWidth,
    int GridHeight,
    int CellSize,
    ImmutableArray<SimulationDiagramCell> Cells)
{
    /// <summary>
    /// Row-labeled signals render as compact rotated glyphs instead of
    /// drawing their multi-cell footprint.
    /// </summary>
    public bool CompactSignalGlyphs { get; init; } = true;

    /// <summary>
    /// Flagmen are handoff placement markers, not functional visual track
    /// objects, so simulation diagrams render them only in Diagram Edit mode.
    /// </summary>
    public bool FlagmenEditModeOnly { get; init; }

    /// <summary>
    /// Text-label display stops render as credits on a quiet neutral plate.
    /// The editor keeps their high-visibility contrast and selection ring.
    /// </summary>
    public bool TextLabelPlates { get; init; }
}
