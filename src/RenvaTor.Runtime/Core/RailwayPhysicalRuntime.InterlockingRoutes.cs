/*
 * Holds one route admission attempt and re-checks it until final publication. The constructor
 * validates every identity and fixes a bound or unbound subject. Matches and MatchesClaim test
 * whether the attempt still applies to a given runtime, route and consist train.
 * BindPublishedClaim records a claim tenure. RefuseFinalOn re-checks authority, automation
 * invocation and tenures before evaluating the operating rules. The gate lock guards the tenure
 * and the first retained denial, which concurrent callers may read and write.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

internal sealed class NativePhysicalRouteAdmission
{
    private readonly object gate = new();
    private string? finalDenialReason;
    private NativeRouteOperatingRuleDecision? finalDenial;
    private Guid? boundTenure;

    internal Func<DateTimeOffset>? OperatingClock { get; init; }
    internal Func<DateTimeOffset, string?>? AuthorityRefusal { get; init; }
    internal NativePhysicalAutomationInvocation? AutomationInvocation { get; set; }
    internal CancellationToken AutomationCancellation { get; set; }

    internal NativePhysicalRouteAdmission(
        NativeRouteOperatingRules evaluator,
        RuntimeSourceAdmission source,
        SourceTenureProof sourceTenure,
        InterlockingRouteRuntime routes,
        Guid routeId,
        Guid? trainId,
        Guid? consistId,
        double? measuredLengthMm,
        string origin,
        Guid runtimeEpoch,
        Guid sessionId,
        SourceTenureProof attempt,
        Guid? claimTenure = null,
        bool reconcilesOwnedClaim = false)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sourceTenure);
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(routes);
        // Exactly one of these must hold. For example, a train id with no consist id makes both
        // false, so unbound == bound and the constructor throws.
        var unbound = !trainId.HasValue && !consistId.HasValue;
        var bound = trainId is { } routeTrainId && routeTrainId != Guid.Empty &&
                    consistId is { } routeConsistId && routeConsistId != Guid.Empty;
        // The attempt must be a different proof from the source tenure, and the source must carry
        // that tenure. A length must be finite and positive and is allowed only for a bound
        // subject. A reconciling admission needs a claim tenure, and an empty claim tenure is
        // refused.
        if (source.Proof != sourceTenure || attempt == sourceTenure || !sourceTenure.IsValid || !attempt.IsValid ||
            routeId == Guid.Empty || trainId == Guid.Empty || consistId == Guid.Empty || unbound == bound ||
            runtimeEpoch == Guid.Empty || sessionId == Guid.Empty || runtimeEpoch != routes.RuntimeEpoch ||
            origin is not ("Human" or "Npc" or "Schedule" or "Automation") ||
            (measuredLengthMm is { } lengthMm && (!double.IsFinite(lengthMm) || lengthMm <= 0)) ||
            (unbound && measuredLengthMm is not null) ||
            (claimTenure == Guid.Empty) ||
            (reconcilesOwnedClaim && claimTenure is null))
            throw new InvalidDataException("route_operating_admission_invalid");
        Evaluator = evaluator;
        Source = source;
        SourceTenure = sourceTenure;
        Attempt = attempt;
        Routes = routes;
        RouteId = routeId;
        // The null-forgiving access is sound here because bound already required both ids to be
        // present and non-empty.
        Subject = bound ? NativePhysicalRouteSubject.Bound(trainId!.Value, consistId) : NativePhysicalRouteSubject.Unbound;
        MeasuredLengthMm = measuredLengthMm;
        Origin = origin;
        RuntimeEpoch = runtimeEpoch;
        SessionId = sessionId;
        ReconcilesOwnedClaim = reconcilesOwnedClaim;
        // A tenure supplied here pre-binds the claim, so BindPublishedClaim can only confirm this
        // same value.
        boundTenure = claimTenure;
    }

    internal NativeRouteOperatingRules Evaluator { get; }
    internal RuntimeSourceAdmission Source { get; }
    internal SourceTenureProof SourceTenure { get; }
    internal SourceTenureProof Attempt { get; }
    internal InterlockingRouteRuntime Routes { get; }
    internal Guid RouteId { get; }
    internal NativePhysicalRouteSubject Subject { get; }
    internal Guid? TrainId => Subject.TrainId;
    internal Guid? ConsistId => Subject.ConsistId;
    internal double? MeasuredLengthMm { get; }
    internal string Origin { get; }
    internal Guid RuntimeEpoch { get; }
    internal Guid SessionId { get; }
    internal bool ReconcilesOwnedClaim { get; }
    internal string ConsistTrainId => Subject.ConsistTrainId;
    /// <summary>
    /// These are read under the lock because BindPublishedClaim and Retain may write them from
    /// other threads.
    /// </summary>
    internal Guid? ClaimTenure { get { lock (gate) return boundTenure; } }
    internal string? FinalDenialReason { get { lock (gate) return finalDenialReason; } }
    internal NativeRouteOperatingRuleDecision? FinalDenial { get { lock (gate) return finalDenial; } }

    /// <summary>
    /// Runtime and source proof are compared by reference, not by value. The authority check uses
    /// OperatingClock when set, else the current UTC time. Automation origins also need a live,
    /// uncancelled invocation for the same source, runtime and session.
    /// </summary>
    internal bool Matches(InterlockingRouteRuntime runtime, Guid routeId, string consistTrainId)
        => ReferenceEquals(runtime, Routes) &&
           runtime.RuntimeEpoch == RuntimeEpoch &&
           RouteId == routeId &&
           ConsistTrainId == consistTrainId &&
           Attempt.IsValid &&
           SourceTenure.IsValid &&
           ReferenceEquals(Source.Proof, SourceTenure) &&
           (AuthorityRefusal is null || AuthorityRefusal(OperatingClock?.Invoke() ?? DateTimeOffset.UtcNow) is null) &&
           (Origin != "Automation" ||
            (AutomationInvocation is { } invocation && invocation.Refusal() is null &&
             !AutomationCancellation.IsCancellationRequested &&
             ReferenceEquals(invocation.Source, Source) && invocation.RuntimeId == RuntimeEpoch &&
             invocation.SessionId == SessionId));

    /// <summary>
    /// A null ClaimTenure never equals the claim's tenure, so this stays false until a tenure is
    /// bound.
    /// </summary>
    internal bool MatchesClaim(InterlockingRouteRuntime runtime, Guid routeId, RouteClaimState claim)
        => Matches(runtime, routeId, claim.TrainId) &&
           claim.TenureId is { } claimTenure && ClaimTenure == claimTenure;

    /// <summary>
    /// Unlike MatchesClaim, this skips the tenure-validity, authority and automation checks, so it
    /// can still identify the claim after the attempt is retired.
    /// </summary>
    internal bool MatchesClaimIdentity(InterlockingRouteRuntime runtime, Guid routeId, RouteClaimState claim)
        => ReferenceEquals(runtime, Routes) &&
           runtime.RuntimeEpoch == RuntimeEpoch &&
           RouteId == routeId &&
           ConsistTrainId == claim.TrainId &&
           claim.TenureId is { } claimTenure &&
           ClaimTenure == claimTenure;

    internal void BindPublishedClaim(InterlockingRouteRuntime runtime, RouteClaimState claim)
    {
        // Claims for another runtime, epoch or consist train, or claims without a non-empty
        // tenure, are ignored without error.
        if (!ReferenceEquals(runtime, Routes) ||
            runtime.RuntimeEpoch != RuntimeEpoch ||
            claim.TrainId != ConsistTrainId ||
            claim.TenureId is not { } claimed ||
            claimed == Guid.Empty)
            return;
        lock (gate)
        {
            // The first binding wins: the same tenure again is a no-op, and a different tenure is
            // dropped.
            if (boundTenure is { } bound && bound != claimed)
                return;
            boundTenure = claimed;
        }
    }

    internal string? RefuseFinalOn(DateTimeOffset operatingTimeUtc)
    {
        // One instant is used for both the authority check and the rule evaluation, so the two
        // cannot disagree on time.
        var refusalClock = OperatingClock?.Invoke() ?? operatingTimeUtc;
        // A final publication predicate cannot adapt an already-authorized route after an opaque authority transition.
        if (AuthorityRefusal?.Invoke(refusalClock) is { } authorityReason)
            return Retain(authorityReason, null);
        if (Origin == "Automation" &&
            (AutomationInvocation is not { } invocation ||
             invocation.Refusal() is not null ||
             AutomationCancellation.IsCancellationRequested ||
             !ReferenceEquals(invocation.Source, Source) ||
             invocation.RuntimeId != RuntimeEpoch ||
             invocation.SessionId != SessionId))
            return Retain("physical_automation_invocation_stale", null);
        if (!Attempt.IsValid)
            return Retain("route_operating_attempt_stale", null);
        if (!SourceTenure.IsValid || !ReferenceEquals(Source.Proof, SourceTenure))
            return Retain("turnout_source_tenure_stale", null);
        try
        {
            // A denial without a reason falls back to "route_rule_denied", and the decision is
            // retained alongside it.
            var decision = Evaluator.Evaluate(RouteId, Subject, refusalClock, MeasuredLengthMm, Origin, new NativeRuleEvaluationBudget(1_000_000), null);
            return decision.Allowed ? null : Retain(decision.Reason ?? "route_rule_denied", decision);
        }
        catch (InvalidDataException invalid)
        {
            // Invalid rule data becomes a refusal carrying the exception message instead of
            // escaping to the publisher.
            return Retain(invalid.Message, null);
        }
    }

    internal void RetireAttempt() => Attempt.Retire();

    /// <summary>
    /// Each field is set only while it is still null, and the stored reason is returned rather than
    /// the argument. For example, once "route_operating_attempt_stale" is retained, a later
    /// authority refusal still returns that stale reason. A later rule decision can still fill
    /// finalDenial if the first refusal carried no decision.
    /// </summary>
    private string Retain(string reason, NativeRouteOperatingRuleDecision? decision)
    {
        lock (gate)
        {
            finalDenialReason ??= reason;
            finalDenial ??= decision;
            return finalDenialReason;
        }
    }
}
