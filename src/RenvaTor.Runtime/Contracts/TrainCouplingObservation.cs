using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One train's observable coupling INTENT (the AKC record
/// <c>rails/electromech-train-coupling/components.py</c> <c>Comp.coupling</c> the
/// DUAL-ARM rendezvous reads): the coupling PARTNER, the ARMED intent flag, the
/// HOLDER flag, and — when armed — the arm's EXPIRY (a timeout-start: the
/// observer collects nothing past it, the <c>couple-timeout</c> semantics, so the
/// annotation carries the expiry as a fact rather than guessing a wall clock).
/// </summary>
public sealed record TrainCouplingObservation(Guid PartnerTrainId, string PartnerName,
    bool Armed, bool Holder, ImmutableArray<Guid> SharedBlockIds, DateTimeOffset? ArmedUntilUtc);

/// <summary>
/// The deterministic verdict of a two-train observer measurement (the AKC
/// <c>observer.measure_couple_verdict</c>): <c>COUPLED</c> when both trains
/// ARMED each other, share the coupling block, and elect exactly one holder as
/// AN ORDERED UNION of both trains' control surfaces (per-train overlap checks
/// with an all-cleared short-circuit;
/// <c>electromech-train-coupling-coordinated</c>); else <c>UNCOUPLED</c>.
/// <see cref="Warnings" /> carries the stable FO warning codes — compatibility
/// findings, never force derivation.
/// </summary>
public sealed record TrainCoupleVerdict(string Status, bool Compatible, ImmutableArray<TrainCoupleWarning> Warnings);

/// <summary>A stable coupling warning code plus its plain-language message.</summary>
public sealed record TrainCoupleWarning(string Code, string Message);
