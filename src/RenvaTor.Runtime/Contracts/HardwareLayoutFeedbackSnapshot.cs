namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;

/// <summary>
/// One read-only projection of the operator's live
/// hardware against their saved layout. This is the panel's single data
/// contract for ADR-096: the Runtime composes it from UNCHANGED external
/// truth — the layout snapshot (<see cref="HardwareLayoutSnapshot"/>: bindings,
/// stable per-block OccupiedState, TickSequence, ObservedAtUtc, staleness)
/// and the runtime read model (<see cref="HardwareRuntimeSnapshot"/>: per-block
/// OccupancyState strictly matching the persisted accessory address).
///
/// The projection introduces NO new knowledge and NO new vocabulary: the
/// operational per-block verdict (MatchingPublishedState) is exactly what the
/// public occupancy engine computed (HardwareOccupancyReconciler match order),
/// and the hardware-truth verdict for layout points is exactly the address +
/// kind match the layout editor performs (HardwareLayoutEditor.TruthOf), mirrored
/// server-side by HardwareLayoutPresenter. The bound display colours are the
/// persisted spec decisions (ADR-096 section 6) rendered unchanged, with a
/// neutral grey fallback when no connection is active (spec section 6 /
/// ADR-093 section 6 letterpress rules). Unbound runtime blocks are counted
/// in the header and discoverable through the filter; their public OccupancyState
/// is never surfaced here.
///
/// MountId/OrganizationId/LayoutId/CatalogRevision, DefinitionRevision,
/// TickSequence, ObservedAtUtc and block states are copied from the layout
/// snapshot UNCHANGED; RuntimeId/Total/Bound/Known/Occupied/Matching come from
/// the runtime snapshot. Every count is computed over the WHOLE definition (never
/// the page); Offset/Blocks/Filter describe the returned page.
/// </summary>
public sealed record HardwareLayoutFeedbackSnapshot(
    Guid RuntimeId,
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    long TickSequence,
    DateTimeOffset ObservedAtUtc,
    int TotalBlocks,
    int BoundBlocks,
    int KnownBlocks,
    int OccupiedBlocks,
    int MatchingBlocks,
    int Offset,
    string Filter,
    ImmutableArray<HardwareBlockFeedback> Blocks);
