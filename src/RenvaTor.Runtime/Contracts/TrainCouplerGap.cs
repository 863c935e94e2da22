namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One materialized placement-geometry coupler gap (FO9
/// <c>geometry_ingest.coupler_gaps</c>): the derived fact the record-034
/// break-constraint predicate reads — GEOMETRY only, no presence authority, no
/// force derivation (the <c>mass_override?</c> building-block pattern consultation
/// reads). The record-034 predicate
/// (<c>rails/electromech-train-coupling/is_buff_zone_break_constraint.py</c>) reads
/// <c>c.offset_mm</c> and <c>c.edge_id</c> per <c>c in coupler_gaps</c>,
/// existential. The record evidence packet
/// (<c>rails/electromech-train-coupling/observer_evidence.py</c>'s
/// <c>coupler_gap_records</c>) serializes each to exactly
/// <c>{separate_at, edge_id, offset_mm}</c> — so the train-composition request
/// payload MUST carry the same per-gap shape, not the edge ids alone.
/// <see cref="OffsetMm" /> is the gap offset in millimeters.
/// </summary>
public sealed record TrainCouplerGap(int SeparateAt, Guid EdgeId, double OffsetMm);
