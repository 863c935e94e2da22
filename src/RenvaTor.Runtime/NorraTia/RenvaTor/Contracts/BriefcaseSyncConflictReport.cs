using System;
using System.Collections.Generic;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// A per-panel description of which panels an incoming RenvaTor layout
/// conflicts with (what the engineer edited vs. what the incoming layout
/// contains), comparing the base (last-accepted) revision against the
/// current one. Conflicts are reported per panel, so the engineer may keep
/// their work on one panel while accepting another side's change elsewhere.
/// </summary>
public sealed record BriefcaseSyncEditorialConflictReport(
    Guid ConflictId,
    Guid LayoutId,
    long BaseLayoutRevision,
    long CurrentLayoutRevision,
    IReadOnlyList<BriefcaseSyncPanelConflict> Panels,
    // True when the base (last-accepted) snapshot could not be loaded,
    // so the panel summaries are computed against an empty baseline.
    bool BaseSnapshotUnavailable = false);

/// <summary>
/// One panel that both sides changed relative to their common base
/// revision's snapshot.
/// </summary>
public sealed record BriefcaseSyncPanelConflict(
    Guid PanelId,
    /// <summary>
    /// How many RenvaTor mutations the engineer has committed for this
    /// panel that have not yet been pushed.
    /// </summary>
    int PendingMutationCount,
    BriefcaseSyncPanelVersionSummary Mine,
    BriefcaseSyncPanelVersionSummary Theirs);

/// <summary>
/// The engineer's choice for one panel listed in
/// <see cref="BriefcaseSyncEditorialConflictReport.Panels"/>, keyed by
/// <see cref="PanelId"/>: <c>"mine"</c> = keep the engineer's version of
/// that panel; otherwise a specific peer's desktop-instance id string,
/// meaning the engineer accepts that peer's version of that panel instead.
/// </summary>
public sealed record BriefcaseSyncPanelResolution(
    Guid PanelId,
    string Choice);
