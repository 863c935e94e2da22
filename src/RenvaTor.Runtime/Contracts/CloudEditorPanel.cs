/*
 * Immutable record describing one panel: grid size, cell size, display flags and its cells.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The trailing four parameters default to null or false and may be omitted.
/// </summary>
public sealed record CloudEditorPanel(
    Guid PanelId,
    string Name,
    int Index,
    int GridWidth,
    int GridHeight,
    int CellSize,
    bool MouseZoomEnabled,
    bool CompactSignalGlyphs,
    ImmutableArray<CloudEditorCell> Cells,
    string? PanelKind = null,
    bool FlagmenEditModeOnly = false,
    bool TextLabelPlates = false,
    CloudEditorCtcMachine? CtcMachine = null);
