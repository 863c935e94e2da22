using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A plain-data observatory-borrow of train composition facts — present
/// convoy operational state plus the ARMED / HOLDER coupling annotation, the
/// AKC <c>electromech-train-coupling</c> 2b-C1 edge slice, and the CPL <c>R10</c>
/// (FO9 <c>coupler-runtime-model</c>) train-control-coupling slice — centralized
/// so no subruntime — least of all the telemetry observation layer — names the
/// sibling <c>RenvaTor.Subruntimes.TrainComposition</c> project to read it.
/// Train-composition sibling of <see cref="BlockStateChannelRecord" /> etc. The
/// roster snapshot assembles a <see cref="TrainCoupleVerdict" /> verdict id
/// exactly the way it assembles <c>FaultEvidence</c> and <c>RegulatorDecision</c>.
/// R10 (the coupler-runtime-model FORMAL_BOUNDARY) additionally carries the
/// rail-pure coupler observation surface end to end: <see cref="Outcome" /> the
/// <c>CouplerOutcome</c> atom vocabulary (the ARMED intent's expiry reclassifies
/// to the <c>Timeout</c> atom; a resolved arm maps to <c>Pass</c>);
/// <see cref="ControlRevision" /> the CPL R2 <c>C_ctl</c> eligibility-bits
/// linkage — a COUPLED snapshot carries the coupled convoy's combined bit
/// revision + the verdict's <see cref="TrainCoupleVerdict.Compatible" />; an
/// UNCPL answer carries <see cref="CouplingEnded" /> and <see cref="CouplerGaps" />.
/// <para>
/// The disengage/detach facts STAY operational and unchanged (train-composition-
/// operational): formation revision + freight revision + the boundary
/// continuity tokens carry equality, so <c>Revision</c> walks BACKWARD on a
/// disengage and never reads "outcome Publish". R10 is an observation
/// apply/compose only: nothing here degrades <c>effective_max_mps</c>. The
/// placement-geometry / placement-omega coupler-kinematics correction of an
/// ENGAGED coupler is later work in the FO9 composition; its authority is out
/// of scope HERE, never
/// force-derived.
/// </para>
/// </summary>

public sealed record TrainCompositionSnapshot(Guid SessionId, Guid TrainId, long Revision,
    long FormationRevision, long FreightRevision, bool Available, string? Reason)
{
    /// <summary>
    /// Present only when coupled; absent on UNCPL.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainCouplingObservation? Coupling { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so a reader must treat a missing key and an explicit null
    /// the same way. No rule here ties this to Coupling or Outcome, so a producer may set it on a
    /// coupled or an uncoupled snapshot alike.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainCoupleVerdict? Verdict { get; init; }

    /// <summary>FO9 <c>CouplerOutcome</c> atom: ATOM_PASS on COUPLED (a resolved
    /// ARMED arm), ATOM_TIMEOUT on UNCPL + <see cref="CouplingEnded" /> <c>=
    /// Disarmed</c> (a severed arm finalizes the timeout-start). Absent on
    /// UNCPL + <see cref="CouplingEnded" /> <c>= Detached</c> — the coupler
    /// observed and detached a decoupling break, consult-only (no observation).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TrainCompositionOutcome? Outcome { get; init; }

    /// <summary>
    /// Discriminates the map-derived rail-side UNCPL states. MUST be surfaced
    /// explicitly: a <c>Coupling</c> <c>= null</c> snapshot MUST NOT collapse an
    /// operational-unknown (throw under strict consensus) into a silent
    /// "disconnected" (FO9 interpretation hook). Absent when <see cref="Coupling"
    /// /> is present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CouplingEnded { get; init; }

    /// <summary>
    /// The CPL R2 <c>C_ctl</c> eligibility-bits revision linkage (FO9
    /// <c>control_rev</c>, the <c>composition_rev</c> analog): present ONLY when
    /// <see cref="Coupling" /> is present. Carries the coupled convoy's combined
    /// atomic bit revision — every load-changing bit folded in, fitness
    /// degradation included, so the bits cannot be consensus-stale (R2) — and
    /// <c>C_ctl_verdict</c> = <see cref="TrainCoupleVerdict.Compatible" /> (the
    /// verdict token bit-linkage). Absent on UNCPL: the disengage boundary
    /// RESTORES the CURRENT convoy eligibility-bits revision (FO9 absence-clears —
    /// the bounded prior portion), so the restore key disappears from the fold.
    /// Absent on the no-partition early return too.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ControlRevision { get; init; }

    /// <summary>
    /// The placement-geometry coupler gaps (FO9
    /// <c>geometry_ingest.coupler_gaps</c>) — GEOMETRY only, no presence
    /// authority, no force derivation. Empty on every train-composition answer
    /// (no observer path ingests edge geometry: ADR-0012 keeps placement geometry
    /// away from the roster) — the evidence-absent reject-branch case consensus
    /// evaluates as such.
    /// </summary>
    public ImmutableArray<TrainCouplerGap> CouplerGaps { get; init; } = ImmutableArray<TrainCouplerGap>.Empty;
}
