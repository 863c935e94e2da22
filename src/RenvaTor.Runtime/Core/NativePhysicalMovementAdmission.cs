/*
 * Holds one speed-command admission and re-checks it at mutation time in Protect. The order is:
 * proof tenures, then every request and candidate world against the movement rules, then the
 * optional speed-limit, civil and turnout checks, then the proofs again. The first denial reason
 * and the decision behind it are stored under a lock, and every later Protect call returns that
 * reason without evaluating again. On success Protect stores the last rule decision as
 * FinalDecision and returns null.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>The exact speed-command candidate whose unconsumed occupancy, production locks, source tenure, motion context, and speed domains are re-proved at the first mutation; both worlds and the final per-train final limit are retained.</summary>
internal sealed class NativePhysicalMovementAdmission
{
    /// <summary>
    /// CandidatePlan, motion and motionTenure may be null; every other reference argument is
    /// required, and both world arrays may be empty but not default.
    /// </summary>
    internal NativePhysicalMovementAdmission(
        NativeTrainMovementRules rules,
        NativeManualSpeedPlan requestPlan,
        NativeManualSpeedPlan? candidatePlan,
        ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> requestWorlds,
        ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> candidateWorlds,
        RuntimeSourceAdmission source,
        SourceTenureProof sourceTenure,
        SourceTenureProof intent, SourceTenureProof command, SourceTenureProof world, SourceTenureProof anchor, SourceTenureProof profile,
        SpeedController speeds, long profileGeneration, long controlGeneration, Guid trainId, Guid intentId,
        NativeTrainMotionContext? motion = null, SourceTenureProof? motionTenure = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(requestPlan);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sourceTenure);
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(speeds);
        // The source must carry this exact SourceTenure instance, not an equal one. Both ids must
        // be non-empty and both generations zero or more. Motion and its tenure must be both
        // present or both absent, and a present motion must hold that same tenure instance and
        // belong to this train. Any breach throws InvalidDataException.
        if (!ReferenceEquals(source.Proof, sourceTenure)
            || requestWorlds.IsDefault || candidateWorlds.IsDefault || trainId == Guid.Empty || intentId == Guid.Empty
            || controlGeneration < 0 || profileGeneration < 0 || (motion is null) != (motionTenure is null)
            || (motion is not null && (!ReferenceEquals(motion.Proof, motionTenure) || motion.TrainId != trainId)))
            throw new InvalidDataException("train_movement_admission_invalid");
        Rules = rules;
        RequestPlan = requestPlan;
        CandidatePlan = candidatePlan;
        RequestWorlds = requestWorlds;
        CandidateWorlds = candidateWorlds;
        Source = source;
        SourceTenure = sourceTenure;
        Intent = intent;
        Command = command;
        World = world;
        Anchor = anchor;
        Profile = profile;
        Motion = motion;
        MotionTenure = motionTenure;
        Speeds = speeds;
        ProfileGeneration = profileGeneration;
        ControlGeneration = controlGeneration;
        TrainId = trainId;
        IntentId = intentId;
    }
    internal NativeTrainMovementRules Rules { get; }
    internal NativeManualSpeedPlan RequestPlan { get; }
    internal NativeManualSpeedPlan? CandidatePlan { get; }
    internal ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> RequestWorlds { get; }
    internal ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> CandidateWorlds { get; }
    internal RuntimeSourceAdmission Source { get; }
    internal SourceTenureProof SourceTenure { get; }
    internal SourceTenureProof Intent { get; }
    internal SourceTenureProof Command { get; }
    internal SourceTenureProof World { get; }
    internal SourceTenureProof Anchor { get; }
    internal SourceTenureProof Profile { get; }
    /// <summary>
    /// Guards the three final fields below so that readers and concurrent Protect calls see a
    /// consistent denial, decision and limit.
    /// </summary>
    private readonly object gate = new();
    private NativeTrainSpeedLimitDecision? finalSpeedLimit;
    private string? finalDenialReason;
    private NativeTrainMovementDecision? finalDecision;
    /// <summary>
    /// Set as soon as the speed-limit rules are evaluated, before the limit is checked, so it is
    /// also present when that check denies.
    /// </summary>
    internal NativeTrainSpeedLimitDecision? FinalSpeedLimit
    {
        get { lock (gate) return finalSpeedLimit; }
    }
    internal NativeTrainMotionContext? Motion { get; }
    internal SourceTenureProof? MotionTenure { get; }
    /// <summary>Every restricted link bound to this exact request; unlimited links remain without proof.</summary>
    internal ImmutableArray<NativePhysicalRestrictedAdmission> Restricted { get; init; } = ImmutableArray<NativePhysicalRestrictedAdmission>.Empty;
    internal SpeedController Speeds { get; }
    internal long ProfileGeneration { get; }
    internal long ControlGeneration { get; }
    internal Guid TrainId { get; }
    internal Guid IntentId { get; }

    /// <summary>
    /// When absent, Protect uses DateTimeOffset.UtcNow.
    /// </summary>
    internal Func<DateTimeOffset>? OperatingClock { get; init; }
    /// <summary>
    /// Passed to every restricted link's FinalRefusal in ProofRefusal.
    /// </summary>
    internal double RestrictedStoppingDistanceMm { get; init; }
    internal NativePhysicalTurnoutSpeedAdmission? TurnoutSpeed { get; init; }
    internal NativePhysicalCivilAdmission? CivilSpeed { get; init; }
    internal NativeTrainSpeedLimitRules? SpeedLimits { get; init; }
    internal string? FinalDenialReason
    {
        get { lock (gate) return finalDenialReason; }
    }
    internal NativeTrainMovementDecision? FinalDecision
    {
        get { lock (gate) return finalDecision; }
    }

    /// <summary>
    /// Returns null when the command is admitted, otherwise the denial reason. A denial is
    /// retained, so the result cannot later flip to admitted.
    /// </summary>
    internal string? Protect()
    {
        lock (gate)
        {
            // Denial is final: once a reason is retained, it is returned unchanged and no rule
            // runs again.
            if (finalDenialReason is not null) return finalDenialReason;
        }
        // One instant is used for every evaluation and for rebasing each scope's date, so all
        // checks see the same time.
        var now = OperatingClock?.Invoke() ?? DateTimeOffset.UtcNow;
        // Proofs are checked before any rule work, so a changed authority or source is refused
        // without evaluating worlds.
        var shape = ProofRefusal();
        if (shape is not null) return RetainDenial(shape, Unresolved(shape, null, now));
        // A single budget is shared by all worlds and all limit, civil and turnout checks in this
        // call, not allotted per world.
        var budget = new NativeRuleEvaluationBudget(1_000_000);
        NativeTrainMovementDecision? last = null;
        foreach (var world in RequestWorlds)
        {
            last = Rules.Evaluate(world.Facts, now, ScopeAt(world.Scope, now), budget);
            // Rejected is three-valued: false passes, true is a rejection and null is unresolved,
            // and both non-false values stop here. A missing reason falls back to the hook reason
            // for "rejected" or "unresolved".
            if (last.Rejected is not false) return RetainDenial(last.Reason ?? NativeTrainMovementRules.Hook.Reason(last.Rejected is true ? "rejected" : "unresolved"), last);
        }
        foreach (var world in CandidateWorlds)
        {
            last = Rules.Evaluate(world.Facts, now, ScopeAt(world.Scope, now), budget);
            if (last.Rejected is not false) return RetainDenial(last.Reason ?? NativeTrainMovementRules.Hook.Reason(last.Rejected is true ? "rejected" : "unresolved"), last);
        }
        if (SpeedLimits is not null)
        {
            // Scopes are rebased to the current date before the speed-limit rules see them, as
            // they are for movement rules.
            var limitWorlds = RequestWorlds.Select(row => (row.Facts, Scope: ScopeAt(row.Scope, now))).ToImmutableArray();
            var candidateLimitWorlds = CandidateWorlds.Select(row => (row.Facts, Scope: ScopeAt(row.Scope, now))).ToImmutableArray();
            var requestLimit = SpeedLimits.EvaluateWorlds(limitWorlds, now, budget);
            var candidateLimit = SpeedLimits.EvaluateWorlds(candidateLimitWorlds, now, budget);
            var speedLimit = NativeTrainSpeedLimitDecision.Intersect(requestLimit, candidateLimit);
            lock (gate) finalSpeedLimit = speedLimit;
            // A null Matched from the intersected limit means the limit is unresolved, which
            // denies with its reason.
            if (speedLimit.Matched is null) return RetainDenial(speedLimit.Reason!, Unresolved(speedLimit.Reason!, last, now));
            // With no candidate worlds, the request worlds are checked instead. If both are empty,
            // a matched limit is denied as needing a world, while an unmatched limit passes with
            // nothing to check.
            var candidateWorldsFinal = candidateLimitWorlds.IsDefaultOrEmpty ? limitWorlds : candidateLimitWorlds;
            if (candidateWorldsFinal.IsDefaultOrEmpty && speedLimit.Matched is true) return RetainDenial("train_speed_limit_rule_world_required", Unresolved("train_speed_limit_rule_world_required", last, now));
            foreach (var world in candidateWorldsFinal)
            {
                // The planned step is the candidate plan's step, or the request plan's step when
                // there is no candidate plan. For example, with a planned step of 12, a world
                // whose candidate step is 10 denies as train_speed_limit_rule_candidate_changed
                // before its projected speed is tested.
                var planned = CandidatePlan?.RequestedSpeedStep ?? RequestPlan.RequestedSpeedStep;
                if (world.Facts.CandidateSpeedStep != planned || speedLimit.CandidateRefusal(planned, world.Facts.ProjectedSpeedMph) is not null)
                {
                    var reason = world.Facts.CandidateSpeedStep != planned ? "train_speed_limit_rule_candidate_changed" : speedLimit.CandidateRefusal(planned, world.Facts.ProjectedSpeedMph);
                    return RetainDenial(reason!, Unresolved(reason!, last, now));
                }
            }
        }
        if (CivilSpeed is not null)
        {
            // Civil and turnout checks both judge only the first world's projected speed, taken
            // from the candidate worlds or else the request worlds. The speed is null when there
            // are no worlds.
            var civilWorlds = CandidateWorlds.IsDefaultOrEmpty ? RequestWorlds : CandidateWorlds;
            var civilStep = CandidatePlan?.RequestedSpeedStep ?? RequestPlan.RequestedSpeedStep;
            var civilSpeed = civilWorlds.IsDefaultOrEmpty ? (decimal?)null : civilWorlds[0].Facts.ProjectedSpeedMph;
            var civilRefusal = CivilSpeed.Protect(civilStep, civilSpeed, now, budget);
            if (civilRefusal is not null) return RetainDenial(civilRefusal, Unresolved(civilRefusal, last, now));
        }
        if (TurnoutSpeed is not null)
        {
            var turnoutWorlds = CandidateWorlds.IsDefaultOrEmpty ? RequestWorlds : CandidateWorlds;
            var step = CandidatePlan?.RequestedSpeedStep ?? RequestPlan.RequestedSpeedStep;
            var speed = turnoutWorlds.IsDefaultOrEmpty ? (decimal?)null : turnoutWorlds[0].Facts.ProjectedSpeedMph;
            var turnoutRefusal = TurnoutSpeed.Protect(step, speed, now, budget);
            if (turnoutRefusal is not null) return RetainDenial(turnoutRefusal, Unresolved(turnoutRefusal, last, now));
        }
        // Proofs are checked a second time because the rule checks above run outside the lock and
        // a tenure may lapse while they run.
        var refusal = ProofRefusal();
        if (refusal is not null) return RetainDenial(refusal, Unresolved(refusal, last, now));
        lock (gate)
        {
            // Another Protect call may have retained a denial while this one was evaluating; that
            // denial wins over this success.
            if (finalDenialReason is not null) return finalDenialReason;
            // Last is null when there were no worlds at all.
            finalDecision = last;
        }
        return null;
    }

    /// <summary>
    /// Copies the scope with its date set to the UTC calendar date of the instant. For example,
    /// 23:30 at offset -05:00 yields the following day's date. Element classes are dropped to null
    /// when they are not known.
    /// </summary>
    private static NativeRuleScope ScopeAt(NativeRuleScope scope, DateTimeOffset at)
        => new(scope.OrganizationId, scope.LayoutId, DateOnly.FromDateTime(at.UtcDateTime), scope.DivisionId,
            scope.SubdivisionId, scope.DistrictId, scope.CellId, scope.ElementInstanceId,
            scope.ElementClassesKnown ? scope.ElementClasses : null, scope.DivisionKnown, scope.SubdivisionKnown);

    /// <summary>
    /// Returns the first refusal found, checking in this order: restricted links, then authority
    /// tenures (motion only when present), then the source.
    /// </summary>
    private string? ProofRefusal()
    {
        foreach (var restricted in Restricted) { var refusal = restricted.FinalRefusal(RestrictedStoppingDistanceMm); if (refusal is not null) return refusal; }
        if (!Intent.IsValid || !Command.IsValid || !World.IsValid || !Anchor.IsValid || !Profile.IsValid
            || MotionTenure?.IsValid is false || Motion?.Proof?.IsValid is false
            || (Motion is not null && !ReferenceEquals(Motion.Proof, MotionTenure)))
            return "native_physical_authority_changed";
        if (!SourceTenure.IsValid || !ReferenceEquals(Source.Proof, SourceTenure)) return "native_physical_source_changed";
        return null;
    }

    /// <summary>
    /// Builds an unresolved decision (null Rejected) with no actions. Its facts come from the last
    /// decision, else the first request world, else the first candidate world. Evidence, invocation
    /// and work are taken from the last decision when there is one, otherwise empty evidence and
    /// zero work.
    /// </summary>
    private NativeTrainMovementDecision Unresolved(string reason, NativeTrainMovementDecision? last, DateTimeOffset now)
    {
        var row = last?.Facts ?? (RequestWorlds.IsDefaultOrEmpty ? default : RequestWorlds[0].Facts) ?? (CandidateWorlds.IsDefaultOrEmpty ? default : CandidateWorlds[0].Facts);
        return new(null, reason, last?.Provenance ?? Rules.Provenance, row,
            now, last?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty, ImmutableArray<NativeTrainMovementAction>.Empty, last?.Invocation, last?.Work ?? 0, null);
    }

    /// <summary>
    /// Overwrites both stored values and returns the reason, so a later write replaces an earlier
    /// one.
    /// </summary>
    private string RetainDenial(string reason, NativeTrainMovementDecision? decision)
    {
        lock (gate)
        {
            finalDenialReason = reason;
            finalDecision = decision;
            return finalDenialReason;
        }
    }
}
