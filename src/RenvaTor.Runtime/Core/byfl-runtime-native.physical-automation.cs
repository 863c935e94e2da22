/*
 * Tracks automation rule actions bound for the physical layer from admission to final outcome, and
 * carries the per-invocation context checked before such an action runs. Enqueue records each
 * accepted request in a pending queue, which Drain hands over and empties, and in an outstanding
 * map keyed by correlation id. Complete either updates a still-pending row or moves it into a
 * completed ring capped at 128. CaptureHistory and RestoreHistory carry rows through JSON, and
 * Retire settles every outstanding row.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

// Physical rule adapter. Queued requests are drained by the native owner,
// which reports their outcomes back here. Action names are normalized to
// their canonical spelling at this adapter boundary.
internal sealed class NativePhysicalAutomationActions
{
    /// <summary>
    /// Caps the outstanding map at admission and the completed ring, which drops its oldest row
    /// once it holds 128.
    /// </summary>
    internal const int MaximumPending = 128;
    private readonly Queue<Request> pending = new();
    private readonly Queue<Completion> completed = new();
    /// <summary>
    /// Each admitted request stays here until a non-pending outcome arrives or Retire runs, so this
    /// count, not the pending queue, limits admission.
    /// </summary>
    private readonly Dictionary<Guid, Completion> outstanding = new();
    /// <summary>
    /// Only ids still outstanding are added; Retire uses this set to tell requests the owner may
    /// already have acted on from ones it can refuse outright.
    /// </summary>
    private readonly HashSet<Guid> issued = new();
    private bool retired;

    internal NativeAutomationRuleActionOutcome Enqueue(NativeAutomationRuleDefinition rule)
    {
        if (retired)
            return new("refused", "physical_automation_retired", null);
        var action = rule.Action;
        if (action is null)
            return new("refused", "automation_action_unsupported", null);
        if (outstanding.Count >= MaximumPending)
            return new("refused", "physical_automation_action_capacity", null);
        // Matching ignores case, so an incoming "holdsignal" is rewritten to "HoldSignal"; an
        // unknown type finds no match and is queued with its spelling unchanged rather than
        // refused.
        var canonicalAction = new[]
        {
            nameof(NativeAutomationRuleActionKind.HoldSignal),
            nameof(NativeAutomationRuleActionKind.ReleaseSignal),
            nameof(NativeAutomationRuleActionKind.StartSchedule),
            nameof(NativeAutomationRuleActionKind.TerminateSchedule),
            nameof(NativeAutomationRuleActionKind.SetTurnoutPosition),
            nameof(NativeAutomationRuleActionKind.ActivateRoute),
            nameof(NativeAutomationRuleActionKind.DeactivateRoute),
            nameof(NativeAutomationRuleActionKind.SetSignalAspect),
            nameof(NativeAutomationRuleActionKind.SetLocoFunction),
            nameof(NativeAutomationRuleActionKind.SetLocoFunctionOnAll),
            nameof(NativeAutomationRuleActionKind.UncoupleTrain),
            "SetTurnoutSet",
            "ClearTurnoutSet"
        }.FirstOrDefault(token => token.Equals(
            action.ActionType,
            StringComparison.OrdinalIgnoreCase));
        if (canonicalAction is not null)
            action = action with { ActionType = canonicalAction };
        var request = new Request(Guid.NewGuid(), rule.Id, action);
        pending.Enqueue(request);
        // The first row carries a pending outcome with the request's own correlation id, so
        // Capture reports the request before any outcome arrives.
        outstanding.Add(request.CorrelationId, new(
            request,
            new("pending", null, request.CorrelationId)));
        return new("pending", null, request.CorrelationId);
    }

    internal ImmutableArray<Request> Drain()
    {
        // Snapshot then clear, so each request is handed out once; outstanding is untouched and
        // still holds it.
        var result = ImmutableArray.ToImmutableArray(pending);
        pending.Clear();
        return result;
    }

    internal void MarkIssued(Request request)
    {
        if (!retired && outstanding.ContainsKey(request.CorrelationId))
            issued.Add(request.CorrelationId);
    }

    internal bool Complete(
        Request request,
        NativeAutomationRuleActionOutcome outcome)
    {
        // A pending outcome is only an interim update: it replaces the stored row but leaves the
        // request outstanding.
        if (outcome.Status == "pending")
        {
            if (retired || !outstanding.ContainsKey(request.CorrelationId))
                return false;
            var row = new Completion(request, outcome);
            // Records compare by value, so resending the same interim outcome returns false and
            // callers can tell when something really changed.
            if (outstanding.GetValueOrDefault(request.CorrelationId) == row)
                return false;
            outstanding[request.CorrelationId] = row;
            return true;
        }
        // A terminal outcome for an unknown or already finished id returns false, so duplicate
        // completions are ignored; retired is not checked here, which lets Retire settle rows
        // through this path.
        if (!outstanding.Remove(request.CorrelationId))
            return false;
        issued.Remove(request.CorrelationId);
        if (completed.Count == MaximumPending)
            completed.Dequeue();
        completed.Enqueue(new(request, outcome));
        return true;
    }

    /// <summary>
    /// Rows come from Capture, completed first then outstanding; the outcome's correlation id is
    /// written as OwnerCorrelationId.
    /// </summary>
    internal JsonNode CaptureHistory() =>
        JsonSerializer.SerializeToNode(Capture().Select(
            row => new History(
                row.Request.CorrelationId,
                row.Request.RuleId,
                row.Request.Action.ActionType,
                row.Request.Action.TargetId,
                row.Outcome.Status,
                row.Outcome.Reason,
                row.Outcome.CorrelationId)));

    internal void RestoreHistory(JsonNode? history)
    {
        if (history is null)
            return;
        History[] rows;
        try
        {
            // A JSON null literal deserializes to null and is treated as an empty history.
            rows = JsonSerializer.Deserialize<History[]>(history) ??
                Array.Empty<History>();
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "physical_automation_history_invalid",
                error);
        }
        // 256 fits a full capture of 128 completed plus 128 outstanding rows. Any empty id, blank
        // or overlong action type, overlong reason, unknown status or repeated correlation id
        // rejects the whole history before anything is restored.
        if (rows.Length > 256 ||
            rows.Any(row =>
                row.CorrelationId == Guid.Empty ||
                row.RuleId == Guid.Empty ||
                row.TargetId == Guid.Empty ||
                string.IsNullOrWhiteSpace(row.ActionType) ||
                row.ActionType.Length > 80 ||
                row.Reason?.Length > 4096 ||
                row.Status is not ("pending" or "committed" or
                    "refused" or "no-change")) ||
            rows.Select(row => row.CorrelationId).Distinct().Count() != rows.Length)
        {
            throw new InvalidDataException(
                "physical_automation_history_invalid");
        }
        // Only the last 128 rows are kept, appended after any existing completed rows with the
        // oldest evicted; every restored row, pending ones included, goes into the completed ring
        // rather than outstanding, so Complete cannot match it.
        foreach (var row in rows.TakeLast(MaximumPending))
        {
            if (completed.Count == MaximumPending)
                completed.Dequeue();
            completed.Enqueue(new(
                new(
                    row.CorrelationId,
                    row.RuleId,
                    new(row.ActionType, row.TargetId)),
                new(row.Status, row.Reason, row.OwnerCorrelationId)));
        }
    }

    internal ImmutableArray<Completion> Capture() =>
        ImmutableArray.ToImmutableArray(
            completed.Concat(outstanding.Values));

    internal void Retire()
    {
        // From here on Enqueue refuses, and MarkIssued and interim updates are ignored.
        retired = true;
        // Requests not yet drained are dropped from the queue but remain outstanding, so the loop
        // below settles them like any other un-issued row.
        pending.Clear();
        // ToArray copies the values because Complete and Remove change the dictionary inside the
        // loop.
        foreach (var row in outstanding.Values.ToArray())
        {
            // A request never marked issued is refused outright.
            if (!issued.Contains(row.Request.CorrelationId))
            {
                Complete(
                    row.Request,
                    new("refused", "physical_automation_retired", null));
                continue;
            }
            // An issued request may already have acted, so its last known outcome is kept as it
            // stands and given an unresolved reason unless it already has one.
            outstanding.Remove(row.Request.CorrelationId);
            if (completed.Count == MaximumPending)
                completed.Dequeue();
            completed.Enqueue(row with
            {
                Outcome = row.Outcome with
                {
                    Reason = row.Outcome.Reason ??
                        "physical_automation_retired_effect_unresolved"
                }
            });
        }
        // Every outstanding row was settled above, so no issued id still refers to one.
        issued.Clear();
    }

    internal sealed record Request(
        Guid CorrelationId,
        Guid RuleId,
        NativeAutomationRuleAction Action);

    internal sealed record Completion(
        Request Request,
        NativeAutomationRuleActionOutcome Outcome);

    /// <summary>
    /// Flat JSON shape for one captured row; OwnerCorrelationId holds the outcome's own correlation
    /// id, which may be null.
    /// </summary>
    internal sealed record History(
        Guid CorrelationId,
        Guid RuleId,
        string ActionType,
        Guid TargetId,
        string Status,
        string? Reason,
        Guid? OwnerCorrelationId);
}

internal sealed class NativePhysicalAutomationInvocation
{
    /// <summary>
    /// Optional; when null, only Proof, cancellation and Source decide Refusal.
    /// </summary>
    private readonly SourceTenureProof? ruleLifetime;

    public NativePhysicalAutomationInvocation(
        Guid ruleId,
        Guid correlationId,
        Guid runtimeId,
        Guid sessionId,
        long controlGeneration,
        RuntimeSourceAdmission source,
        CancellationToken cancellation,
        SourceTenureProof? ruleLifetime = null)
    {
        this.ruleLifetime = ruleLifetime;
        RuleId = ruleId;
        CorrelationId = correlationId;
        RuntimeId = runtimeId;
        SessionId = sessionId;
        ControlGeneration = controlGeneration;
        Source = source;
        // Each invocation starts with its own fresh proof, separate from the source's and the
        // rule's.
        Proof = new();
        Cancellation = cancellation;
    }

    internal Guid RuleId { get; }
    internal Guid CorrelationId { get; }
    internal Guid RuntimeId { get; }
    internal Guid SessionId { get; }
    internal long ControlGeneration { get; }
    internal RuntimeSourceAdmission Source { get; }
    internal SourceTenureProof Proof { get; }
    internal CancellationToken Cancellation { get; }

    /// <summary>
    /// Interruption is checked first, so a cancelled invocation whose source also changed reports
    /// "automation_rule_action_interrupted"; a null ruleLifetime never compares equal to false and
    /// so never refuses. Null means the action may proceed.
    /// </summary>
    internal string? Refusal() =>
        !Proof.IsValid ||
            ruleLifetime?.IsValid == false ||
            Cancellation.IsCancellationRequested
        ? "automation_rule_action_interrupted"
        : !Source.Proof.IsValid
            ? "native_physical_source_changed"
            : null;

    /// <summary>
    /// A new actor is built on each read, with the rule id in hyphenated "D" form as its first
    /// argument and the invocation's correlation id as its claim key.
    /// </summary>
    internal ManualSwitchActor Actor => new(
        RuleId.ToString("D"),
        "Authored automation rule",
        true)
    {
        SourceKind = "Automation",
        AutomationRuleId = RuleId,
        AutomationClaimKey = CorrelationId.ToString("D")
    };
}
