/*
 * Turns one crew assignment snapshot into checked, immutable facts and evaluates them against the
 * operating rules for the crew duty hook. NativeCrewDutyFacts validates its inputs when
 * constructed, derives the minutes on duty, and presents everything to the rule engine as a single
 * case-insensitive "crew" record. NativeCrewDutyPolicy wraps those facts, a scope and the chosen
 * source selections in a one-target invocation for its evaluator, then copies the match result,
 * the facts and the operating time into a decision.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeCrewDutyFacts
{
    internal NativeCrewDutyFacts(Guid assignmentId, Guid principalId, NativeCrewDutyPrincipalKind principalKind, string role, DateTimeOffset assignedUtc, DateTimeOffset observedUtc, string? era)
    {
        // Every check throws the same InvalidDataException. Both ids must be non-empty and the
        // kind must be Human or Npc. The role must be 1–128 characters with no surrounding
        // whitespace and no control characters. Both times must be UTC and not MinValue, and
        // observed time may not precede assigned time. Era is either null or follows the same
        // string rules as role.
        if (assignmentId == Guid.Empty || principalId == Guid.Empty || principalKind is not (NativeCrewDutyPrincipalKind.Human or NativeCrewDutyPrincipalKind.Npc) ||
            role is not { Length: > 0 and <= 128 } || role != role.Trim() || role.Any(char.IsControl) || assignedUtc.Offset != TimeSpan.Zero ||
            assignedUtc == DateTimeOffset.MinValue || observedUtc.Offset != TimeSpan.Zero || observedUtc == DateTimeOffset.MinValue || observedUtc < assignedUtc || era is { Length: 0 or > 128 } ||
            era is not null && (era != era.Trim() || era.Any(char.IsControl))) throw new InvalidDataException("crew_duty_facts_invalid");
        AssignmentId = assignmentId; PrincipalId = principalId; PrincipalKind = principalKind; Role = role; AssignedUtc = assignedUtc; ObservedUtc = observedUtc; Era = era;
        // The tick difference is converted to decimal before dividing, so fractions are kept. For
        // example, observed 90 seconds after assignment gives 900,000,000 / 600,000,000 = 1.5
        // minutes.
        OnDutyMinutes = (decimal)(observedUtc.UtcTicks - assignedUtc.UtcTicks) / TimeSpan.TicksPerMinute;
    }

    internal Guid AssignmentId { get; }
    internal Guid PrincipalId { get; }
    internal NativeCrewDutyPrincipalKind PrincipalKind { get; }
    internal string Role { get; }
    internal DateTimeOffset AssignedUtc { get; }
    internal DateTimeOffset ObservedUtc { get; }
    internal string? Era { get; }
    internal decimal OnDutyMinutes { get; }

    /// <summary>
    /// Ids are written in "D" format and a null era becomes the engine's Null value. The context
    /// clock defaults to ObservedUtc, so the policy passes its own operating time to override it.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset? operatingTimeUtc = null) => NativeRuleExpressionContext.Create(
        NativeRuleExpressionValue.Record([new KeyValuePair<string, NativeRuleExpressionValue>("crew", NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["assignmentId"] = NativeRuleExpressionValue.String(AssignmentId.ToString("D")), ["principalId"] = NativeRuleExpressionValue.String(PrincipalId.ToString("D")),
            ["kind"] = NativeRuleExpressionValue.String(PrincipalKind == NativeCrewDutyPrincipalKind.Human ? "Human" : "Npc"), ["role"] = NativeRuleExpressionValue.String(Role),
            ["era"] = Era is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(Era),
            ["assignedUtc"] = NativeRuleExpressionValue.DateTime(AssignedUtc), ["observedUtc"] = NativeRuleExpressionValue.DateTime(ObservedUtc),
            ["onDutyMinutes"] = NativeRuleExpressionValue.Number(OnDutyMinutes)
        }))]), operatingTimeUtc ?? ObservedUtc);
}

internal sealed class NativeCrewDutyPolicy
{
    private readonly NativeOperatingRuleEvaluator evaluator;

    internal NativeCrewDutyPolicy(IEnumerable<NativeOperatingRuleSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // The evaluator is bound to the crew duty hook once, over the sources given here, and is
        // reused by every Evaluate call.
        evaluator = new NativeOperatingRuleEvaluator(NativeCrewDutyDefaults.Hook, sources);
    }

    internal NativeCrewDutyDecision Evaluate(NativeCrewDutyFacts facts, NativeRuleScope scope, IEnumerable<NativeOperatingRuleSourceSelection> selections, DateTimeOffset operatingTimeUtc, Guid? targetId = null, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts); ArgumentNullException.ThrowIfNull(scope); ArgumentNullException.ThrowIfNull(selections);
        // These checks repeat the UTC rule from the facts constructor, but throw ArgumentException
        // instead.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue) throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        // The target id is taken from the explicit id, then from the scope's element instance,
        // then from the assignment id.
        var id = targetId ?? scope.ElementInstanceId ?? facts.AssignmentId;
        var invocation = new NativeOperatingRuleInvocation(NativeCrewDutyDefaults.Hook.TriggerType, "Assignment", operatingTimeUtc,
            ImmutableArray.Create(new NativeOperatingRuleTarget(id, scope, facts.ToContext(operatingTimeUtc), selections)));
        var matches = evaluator.EvaluateMatches(invocation, budget);
        // Only Matched, Reason, Invocation, Evidence and Work come from the evaluator. The facts
        // and time are attached so the decision carries its inputs.
        return new NativeCrewDutyDecision(matches.Matched, matches.Reason, facts, operatingTimeUtc, matches.Invocation, matches.Evidence, matches.Work);
    }
}
