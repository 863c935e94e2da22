/*
 * Checks a retained JSON snapshot of simulation dispatch state against a layout and runs Native
 * Automation turnout-set actions. ReadRetainedState bounds the text, parses it with a depth cap,
 * refuses repeated property names, and deserializes. It then gathers every turnout identity the
 * layout can name and passes them to ValidateDispatchState and ValidateManualHistory, which throw
 * InvalidDataException at the first broken rule. JSON, format and invalid-operation errors are
 * rewrapped as the same exception type. SetAutomationTurnoutSet and ClearAutomationTurnoutSet work
 * under the instance gate lock around a path hold keyed by the set id, and mark the runtime dirty
 * and publish movement when turnouts change.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// Returns the deserialized state object itself once every check passes; any failure surfaces
    /// as InvalidDataException with a capacity or invalid code.
    /// </summary>
    internal static OrganizationSimulationDispatchState ReadRetainedState(
        string? json,
        LayoutRuntimeDefinition source)
    {
        // Blank input is reported as a capacity error, like oversize input. The limit counts UTF-8
        // bytes, not characters, so 100000 three-byte characters (300000 bytes) are refused.
        if (string.IsNullOrWhiteSpace(json) ||
            Encoding.UTF8.GetByteCount(json) > 262144)
        {
            throw new InvalidDataException("simulation_dispatch_state_capacity");
        }
        try
        {
            // Nesting deeper than 12 levels makes Parse throw JsonException, which the catch below
            // maps to simulation_dispatch_state_invalid; this also bounds the recursion in
            // UniqueStateProperties.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 12,
            });
            // Runs on the parsed tree before deserialization, so a document that names one
            // property twice, even differing only in case, is refused instead of being bound.
            UniqueStateProperties(document.RootElement);
            // A JSON literal null deserializes to null and is refused here.
            var state = JsonSerializer.Deserialize<
                OrganizationSimulationDispatchState>(
                document.RootElement,
                AccountProtocol.Json)
                ?? throw new InvalidDataException(
                    "simulation_dispatch_state_invalid");
            // Copied into a mutable dictionary so default definitions can be added for turnouts
            // the layout names but never authored.
            var authored = RuntimeTurnoutDefinitions.Build(source)
                .ToDictionary(row => row.Key, row => row.Value);
            var nodeIds = source.Nodes
                .Select(node => node.Id).ToHashSet();
            // Maps each panel cell id to the single graph node its cells point at. If one cell id
            // refers to two distinct nodes, Single throws InvalidOperationException, which the
            // catch turns into simulation_dispatch_state_invalid.
            var panelNodeByCell = source.PanelDocument.Panels
                .SelectMany(panel => panel.Cells)
                .Where(cell => cell.GraphNodeId is not null)
                .GroupBy(cell => cell.CellId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(cell =>
                        cell.GraphNodeId!.Value).Distinct().Single());
            // Known turnout identities start from the authored definitions; each junction node
            // then adds its first point (points 1).
            var ids = authored.Keys.ToHashSet();
            foreach (var node in source.Nodes.Where(node =>
                node.Kind == RuntimeGraphNodeKind.Junction))
            {
                ids.Add(new TurnoutIdentity(node.Id, 1));
            }
            foreach (var constraint in source.Edges.SelectMany(edge =>
                edge.RequiredTurnoutStates))
            {
                // Edge constraints that do not parse are skipped. A parsed id whose node part is a
                // panel cell is moved onto that cell's graph node, keeping the points number. It
                // is kept only if that node exists in the graph.
                if (TurnoutIdentity.TryParse(
                    constraint.TurnoutCellId,
                    out var identity))
                {
                    if (panelNodeByCell.TryGetValue(
                        identity.NodeId,
                        out var mappedNode))
                    {
                        identity = new TurnoutIdentity(
                            mappedNode,
                            identity.Points);
                    }
                    if (nodeIds.Contains(identity.NodeId))
                    {
                        ids.Add(identity);
                    }
                }
            }
            // Caps the identity count at 4096 before the projection is built over all of them.
            if (ids.Count > 4096)
            {
                throw new InvalidDataException(
                    "simulation_dispatch_definition_invalid");
            }
            foreach (var id in ids)
            {
                // TryAdd keeps any authored definition. Only unauthored identities get a manual,
                // dispatcher-owned default with no hardware bindings.
                authored.TryAdd(id, new RuntimeTurnoutDefinition(
                    id,
                    TurnoutControlType.Manual,
                    TurnoutOwnership.Dispatcher,
                    null,
                    null,
                    null,
                    Array.Empty<RuntimeHardwareBinding>()));
            }
            // Every identity starts at Unknown. The resulting projection, not the raw source,
            // supplies the layout id and interlocking routes that ValidateDispatchState compares
            // against.
            var states = OrganizationSimulationDispatchProjection.Create(
                source,
                ids.ToDictionary(
                    id => id,
                    _ => TurnoutPosition.Unknown));
            // Signal node ids bound in the projected topology; their Contains is the predicate
            // every held-signal check uses.
            var bindings = SignalTopologyBindings.Build(states)
                .Signals.Select(row => row.SignalNodeId).ToHashSet();
            ValidateDispatchState(
                state,
                states,
                bindings.Contains,
                authored);
            return state;
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException or
            FormatException)
        {
            // InvalidDataException thrown by the checks themselves is not in the filter and passes
            // through unchanged; only the listed types are wrapped, keeping the inner exception.
            throw new InvalidDataException(
                "simulation_dispatch_state_invalid",
                exception);
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively. Names are compared with OrdinalIgnoreCase per object,
    /// so "layoutId" next to "LayoutId" is refused, while the same name in two sibling objects is
    /// allowed. Scalars are ignored.
    /// </summary>
    private static void UniqueStateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException(
                        "simulation_dispatch_state_invalid");
                }
                UniqueStateProperties(property.Value);
            }
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                UniqueStateProperties(item);
            }
        }
    }

    /// <summary>
    /// A null state passes without error. Otherwise each collection is checked in turn, and a
    /// running hold count and the re-serialized size are capped at the end.
    /// </summary>
    private static void ValidateDispatchState(
        OrganizationSimulationDispatchState? state,
        LayoutRuntimeDefinition definition,
        Func<Guid, bool> containsSignal,
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> authoredTurnouts)
    {
        if (state is null)
        {
            return;
        }
        // Schema gates: version 1 may not carry NPC holds, versions below 4 no automation signal
        // holds, and below 5 no route takeovers. For example, schema 3 with one automation signal
        // hold is refused. Default (unset) immutable arrays are refused before any Length or
        // enumeration. Operator-held signals must be distinct and bound in the topology.
        if (state.SchemaVersion is not (>= 1 and <= 5) ||
            state.LayoutId != definition.LayoutId ||
            state.OperatorHeldSignals.IsDefault ||
            state.NpcSignalHolds.IsDefault ||
            state.AutomationSignalHolds.IsDefault ||
            state.AutomationRouteTakeovers.IsDefault ||
            state.SchemaVersion == 1 &&
            !state.NpcSignalHolds.IsEmpty ||
            state.SchemaVersion < 4 &&
            !state.AutomationSignalHolds.IsEmpty ||
            state.SchemaVersion < 5 &&
            !state.AutomationRouteTakeovers.IsEmpty ||
            state.NpcSignalHolds.Length > 128 ||
            state.OperatorHeldSignals.Length > 4096 ||
            state.OperatorHeldSignals.Distinct().Count() !=
                state.OperatorHeldSignals.Length ||
            !state.OperatorHeldSignals.All(containsSignal) ||
            state.AutomationSignalHolds.Length > 4096)
        {
            throw new InvalidDataException(
                "simulation_dispatch_state_invalid");
        }
        // Manual switch history is checked against the same schema version and authored turnouts
        // before holds are counted.
        ValidateManualHistory(
            state.ManualSwitches,
            state.SchemaVersion,
            definition,
            authoredTurnouts);
        // The total counts each operator-held signal, each signal of every NPC hold, and one per
        // automation hold and route takeover. For example, 4000 operator holds plus an NPC hold of
        // 100 signals gives 4100, which exceeds 4096 and is refused as capacity.
        var heldCount = state.OperatorHeldSignals.Length;
        // The whole identity of an NPC hold, including territory hash and taker, must be unique. A
        // null taker is allowed, but Guid.Empty is not.
        var pairs = new HashSet<(
            Guid,
            Guid,
            long,
            Guid,
            long,
            string,
            Guid?)>();
        foreach (var row in state.NpcSignalHolds)
        {
            // The null-conditional Length check also refuses a null hash. The hash must be exactly
            // 64 lowercase hex characters, so uppercase digits fail.
            if (row is null ||
                row.PrincipalId == Guid.Empty ||
                row.AssignmentId == Guid.Empty ||
                row.AssignmentGeneration <= 0 ||
                row.TerritoryId == Guid.Empty ||
                row.DelegationGeneration <= 0 ||
                row.TakenOverByHumanId == Guid.Empty ||
                row.TerritorySourceSha256?.Length != 64 ||
                row.TerritorySourceSha256.Any(c =>
                    !char.IsAsciiHexDigitLower(c)) ||
                row.SignalNodeIds.IsDefaultOrEmpty ||
                row.SignalNodeIds.Length > 4096 ||
                row.SignalNodeIds.Distinct().Count() !=
                    row.SignalNodeIds.Length ||
                row.SignalNodeIds.Any(
                    id => !containsSignal(id)) ||
                !pairs.Add((
                    row.PrincipalId,
                    row.AssignmentId,
                    row.AssignmentGeneration,
                    row.TerritoryId,
                    row.DelegationGeneration,
                    row.TerritorySourceSha256,
                    row.TakenOverByHumanId)))
            {
                throw new InvalidDataException(
                    "simulation_dispatch_state_invalid");
            }
            heldCount += row.SignalNodeIds.Length;
        }
        // Automation holds are unique per (hold key, signal) pair, so one signal may be held under
        // two different keys.
        var automationHolds = new HashSet<(string, Guid)>();
        foreach (var row in state.AutomationSignalHolds)
        {
            if (row is null ||
                !NativeAutomationRuleAction.IsHoldKey(row.HoldKey) ||
                row.SignalNodeId == Guid.Empty ||
                !containsSignal(row.SignalNodeId) ||
                !automationHolds.Add((row.HoldKey, row.SignalNodeId)))
            {
                throw new InvalidDataException(
                    "simulation_dispatch_state_invalid");
            }
            heldCount++;
        }
        // Each takeover must name an interlocking route whose id parses as the same Guid, and each
        // route may be taken over only once.
        var takenOverRoutes = new HashSet<Guid>();
        foreach (var row in state.AutomationRouteTakeovers)
        {
            if (row is null ||
                row.RouteId == Guid.Empty ||
                row.OriginatingRuleId == Guid.Empty ||
                row.TakenOverByHumanId == Guid.Empty ||
                !NativeAutomationRuleAction.IsHoldKey(row.ClaimKey) ||
                !definition.SignalInterlockingRoutes.Any(
                    plan => Guid.TryParse(plan.Id, out var id) &&
                        id == row.RouteId) ||
                !takenOverRoutes.Add(row.RouteId))
            {
                throw new InvalidDataException(
                    "simulation_dispatch_state_invalid");
            }
            heldCount++;
        }
        // The size limit is applied again to the re-serialized state, which can differ in length
        // from the input text.
        if (heldCount > 4096 ||
            JsonSerializer.SerializeToUtf8Bytes(state, AccountProtocol.Json)
                .Length > 262144)
        {
            throw new InvalidDataException(
                "simulation_dispatch_state_capacity");
        }
    }

    /// <summary>
    /// Manual switch history is allowed only from schema 3, with at most 128 requests and 256
    /// reports. A null history passes.
    /// </summary>
    private static void ValidateManualHistory(
        SimulationManualSwitchState? state,
        int schema,
        LayoutRuntimeDefinition definition,
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> authoredTurnouts)
    {
        if (state is null)
        {
            return;
        }
        if (schema < 3 ||
            state.Requests.IsDefault ||
            state.Reports.IsDefault ||
            state.Requests.Length > 128 ||
            state.Reports.Length > 256)
        {
            throw new InvalidDataException(
                "simulation_manual_state_invalid");
        }
        var requestIds = new HashSet<Guid>();
        foreach (var request in state.Requests)
        {
            // Request ids must be unique. The turnout must be a canonical authored turnout, and
            // the position must be Normal or Reverse. RouteId may be null but, when present, must
            // name a known route. Both times must be UTC, with the deadline strictly after
            // creation.
            if (request is null ||
                request.SessionId == Guid.Empty ||
                request.RequestId == Guid.Empty ||
                !requestIds.Add(request.RequestId) ||
                !TurnoutIdentity.TryParse(
                    request.TurnoutId,
                    out var identity) ||
                !authoredTurnouts.ContainsKey(identity) ||
                !CanonicalAuthoredTurnout(identity, authoredTurnouts) ||
                request.Position is not ("Normal" or "Reverse") ||
                request.RouteId == Guid.Empty ||
                request.RouteId is { } requestRoute &&
                !definition.SignalInterlockingRoutes.Any(row =>
                    Guid.TryParse(row.Id, out var route) &&
                    route == requestRoute) ||
                request.DirectedBy == Guid.Empty ||
                request.CreatedAt.Offset != TimeSpan.Zero ||
                request.Deadline.Offset != TimeSpan.Zero ||
                request.Deadline <= request.CreatedAt ||
                request.State is not ("Pending" or "TimedOut" or
                    "Attested" or "Cancelled") ||
                !CoherentAutomationDirection(request, schema))
            {
                throw new InvalidDataException(
                    "simulation_manual_state_invalid");
            }
        }
        // Reports must be numbered from 1 in array order; the third report must carry Sequence 3.
        for (var index = 0; index < state.Reports.Length; index++)
        {
            var row = state.Reports[index];
            // Each report is re-checked through SimulationManualSwitchProtocol.Valid as a
            // synthetic attest-turnout command, so role, evidence, request, job and generation
            // meet the live-command rules. Accepted reports need no reason, a canonical turnout,
            // and Directed when tied to a request. Rejected ones need a non-blank reason of at
            // most 512 characters. A directed report must match a request by id, turnout and
            // position.
            if (row is null ||
                row.Sequence != index + 1 ||
                row.SessionId == Guid.Empty ||
                row.OperatorId == Guid.Empty ||
                row.At.Offset != TimeSpan.Zero ||
                !TurnoutIdentity.TryParse(
                    row.TurnoutId,
                    out var identity) ||
                row.Position is not ("Normal" or "Reverse") ||
                row.RequestId is { } reportRequest &&
                    reportRequest == Guid.Empty ||
                (!SimulationManualSwitchProtocol.Valid(
                    new SimulationDispatchCommand(
                        row.SessionId,
                        1,
                        "attest-turnout",
                        row.TurnoutId,
                        null,
                        row.Position)
                    {
                        ManualReport = new SimulationManualSwitchReportIntent(
                            row.Role,
                            row.Evidence,
                            row.RequestId,
                            row.JobId,
                            row.AssignmentGeneration),
                    }) ||
                row.Accepted &&
                (row.Reason is not null ||
                !authoredTurnouts.ContainsKey(identity) ||
                !CanonicalAuthoredTurnout(identity, authoredTurnouts)) ||
                row.Accepted &&
                row.RequestId is not null &&
                !row.Directed ||
                !row.Accepted && string.IsNullOrWhiteSpace(row.Reason) ||
                !row.Accepted && row.Reason!.Length > 512) ||
                row.Directed &&
                !state.Requests.Any(request =>
                    request.RequestId == row.RequestId &&
                    request.TurnoutId == row.TurnoutId &&
                    request.Position == row.Position))
            {
                throw new InvalidDataException(
                    "simulation_manual_state_invalid");
            }
        }
    }

    /// <summary>
    /// Before schema 5, requests carry no automation fields. From schema 5, either none are set or
    /// all are: SourceKind "Automation", a non-empty RuleId equal to DirectedBy, a valid claim key,
    /// and a non-empty RouteId.
    /// </summary>
    private static bool CoherentAutomationDirection(
        SimulationManualSwitchRequest request,
        int schema)
    {
        var hasEvidence = request.SourceKind is not null ||
            request.RuleId is not null ||
            request.ClaimKey is not null;
        if (schema < 5)
        {
            return !hasEvidence;
        }
        return !hasEvidence ||
            request.SourceKind == "Automation" &&
            request.RuleId is { } rule &&
            rule != Guid.Empty &&
            rule == request.DirectedBy &&
            NativeAutomationRuleAction.IsHoldKey(
                request.ClaimKey) &&
            request.RouteId is { } route &&
            route != Guid.Empty;
    }

    /// <summary>Evaluate one Native Automation turnout-set action over the
    /// checked simulation switch, route, and release owners.</summary>
    internal NativeAutomationRuleActionOutcome SetAutomationTurnoutSet(
        Guid ruleId,
        RuntimeTurnoutSet set,
        bool alreadySet,
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        lock (gate)
        {
            // An already-applied set returns no-change with no reason before any staleness check
            // runs.
            if (alreadySet)
            {
                return new("no-change", null, null);
            }
            // Refused as stale when the runtime is retired, the caller's execution is no longer
            // current, the scope differs, or the tick sequence is null or not positive.
            if (retired || !executionCurrent() ||
                context.ExecutionScope != scope ||
                context.TickSequence is not > 0)
            {
                return RefusedAutomation("simulation_dispatch_stale");
            }
            // Scheduling staleness and cancellation throw here rather than returning an outcome.
            context.ThrowIfSchedulingStale();
            var cancellation = context.CancellationToken;
            cancellation.ThrowIfCancellationRequested();
            // Checks every turnout before anything moves, returning the first missing, manual-only
            // or train-refused turnout with its point appended.
            foreach (var setting in set.Turnouts)
            {
                if (!authoredTurnouts.ContainsKey(setting.Point))
                {
                    return new(
                        "no-change",
                        "turnout_set_turnout_missing:" + setting.Point,
                        null);
                }
                if (IsAuthoredManual(setting.Point))
                {
                    return new(
                        "no-change",
                        "simulation_manual_report_required:"
                        + setting.Point,
                        null);
                }
                var refusal = trains.CanSetDispatchTurnout(
                    setting.Point,
                    null);
                if (refusal is not null)
                {
                    return new(
                        "no-change",
                        refusal + ":" + setting.Point,
                        null);
                }
            }
            var desired = set.Turnouts
                .Select(row => (row.Point, row.Position))
                .ToArray();
            var holder = "turnout-set:" + set.Id.ToString("D");
            // Reserves all desired positions under the holder "turnout-set:" plus the set id. A
            // non-null result is a refusal reason, returned as no-change.
            var hold = routes.AcquirePathHold(
                epoch,
                set.Id,
                holder,
                Array.Empty<Guid>(),
                desired,
                FrozenSet<Guid>.Empty,
                null,
                false,
                null);
            if (hold is not null)
            {
                return new("no-change", hold, null);
            }
            // Tracks partial progress so an interrupted or refused set still publishes the
            // turnouts it already moved.
            var moved = false;
            foreach (var setting in set.Turnouts)
            {
                // Rechecked before each move. On interruption the hold is released, and the
                // runtime is marked dirty only if a turnout already moved.
                if (!executionCurrent() ||
                    context.CancellationToken.IsCancellationRequested)
                {
                    routes.ReleasePathHold(set.Id);
                    if (moved)
                    {
                        dirty = true;
                        PublishMovement();
                    }
                    return RefusedAutomation(
                        "automation_rule_action_interrupted");
                }
                // Each move goes through the same dispatch path as other switching, using this
                // runtime's manual state, epoch and virtual operator.
                var refusal = trains.SetDispatchTurnout(
                    setting.Point,
                    setting.Position,
                    manual,
                    epoch,
                    virtualOperator);
                if (refusal is not null)
                {
                    routes.ReleasePathHold(set.Id);
                    if (moved)
                    {
                        dirty = true;
                        PublishMovement();
                    }
                    return new(
                        "no-change",
                        refusal + ":" + setting.Point,
                        null);
                }
                moved = true;
            }
            // A committed set keeps its path hold; ClearAutomationTurnoutSet is what releases it.
            dirty = true;
            PublishMovement();
            return new("committed", null, null);
        }
    }

    internal NativeAutomationRuleActionOutcome ClearAutomationTurnoutSet(
        RuntimeTurnoutSet set,
        bool alreadySet)
    {
        ArgumentNullException.ThrowIfNull(set);
        lock (gate)
        {
            // The hold is released whether or not the set was applied; only an applied set marks
            // the runtime dirty and reports committed.
            routes.ReleasePathHold(set.Id);
            if (!alreadySet)
            {
                return new("no-change", null, null);
            }
            dirty = true;
            PublishMovement();
            return new("committed", null, null);
        }
    }

    internal void RestoreTurntables(
        ImmutableArray<SavedMovableDeviceState> saved)
    {
        lock (gate)
        {
            // A default array is stored as empty. The turntables field is reset to null at the
            // same time, under the same lock.
            restoredTurntables = saved.IsDefault
                ? ImmutableArray<SavedMovableDeviceState>.Empty
                : saved;
            turntables = null;
        }
    }

    /// <summary>
    /// A second point names a real turnout only beside its authored first point; a first point
    /// stands for itself.
    /// </summary>
    private static bool CanonicalAuthoredTurnout(TurnoutIdentity identity,
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> authored) =>
        authored.ContainsKey(identity)
        && (identity.Points == 1 || authored.ContainsKey(new TurnoutIdentity(identity.NodeId, 1)));
}
