namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Headline per-panel change counts for one panel's side of a
/// <see cref="BriefcaseSyncPanelConflict"/> — counts only, never the
/// panel's cells, so they can serve as per-panel badge counts (for example
/// "Panel 3 - 2 changes"). Computed by comparing one side's snapshot to the
/// shared base's snapshot.
/// </summary>
public sealed record BriefcaseSyncPanelVersionSummary(
    bool Exists,
    bool ExistsChanged,
    string? PanelName,
    /// <summary>
    /// New occupants with no old occupant at the same target
    /// (the conventional diff "added" count).
    /// </summary>
    int CellsAdded,
    /// <summary>
    /// Old occupants with no new occupant at the same target
    /// (the conventional diff "removed" count).
    /// </summary>
    int CellsRemoved,
    /// <summary>
    /// Occupants present on both sides that were relocated.
    /// </summary>
    int CellsMoved,
    /// <summary>
    /// Occupants present on both sides at the same position but with a
    /// different payload.
    /// </summary>
    int CellsChanged,
    bool PanelMetadataChanged,
    bool PanelSizeChanged);
