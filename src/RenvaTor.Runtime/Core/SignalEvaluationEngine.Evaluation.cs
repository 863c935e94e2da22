/*
 * Computes each signal's indication from route, block, protection and device evidence, and falls
 * back to stop with every collected reason. Evaluate scans a binding's relations in order, uses
 * KnownAlignment to find the first whose turnouts and crossings are observed set their way, checks
 * its blocks and protections, and then asks the signal policy for an aspect based on the next
 * signal's previous aspect. On imported-logic masts, ImportedUnset and ImportedLiteral replace
 * proceed or stop results with the imported red. TickCurrentFeedback runs Tick under the engine's
 * gate and the route runtime's guard, and retries when turnout feedback changes between captures.
 * The same gate also covers registration of native directional coverage, which adds new views all
 * at once or not at all.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Evaluates relation-backed signals against the current authoritative route and detection state.
/// </summary>
internal sealed partial class SignalEvaluationEngine
{
    /// <summary>
    /// Builds a state whose indication, relation, hold reasons and other fields come from stop, but
    /// whose rule decisions, policy evidence, authority, aspect input and route-control flag are
    /// kept from prior.
    /// </summary>
    private static SignalEvaluationState Retain(SignalEvaluationState stop, SignalEvaluationState prior)
        => stop with
        {
            RuleDecisions = prior.RuleDecisions,
            PolicyEvidence = prior.PolicyEvidence,
            Authority = prior.Authority,
            AspectInput = prior.AspectInput,
            RouteControlled = prior.RouteControlled
        };

    /// <summary>
    /// The signal at stop under its bound system, carrying every reason it stops for; the first
    /// reason is the calculation's own. No relation is selected.
    /// </summary>
    private SignalEvaluationState Stop(SignalTopologyBinding binding, IReadOnlyList<string> reasons, bool held)
    {
        // The resolved system code wins over the requested one, and the empty string is used only
        // when neither is set.
        var systemCode = binding.SystemSelection.ResolvedCode ?? binding.SystemSelection.RequestedCode ?? "";
        // Only the first reason reaches the calculation result. For example,
        // ["signal_block_occupied:X", "signal_freight_block_protected:X"] gives a result whose
        // reason is the occupied one, and an empty list gives "signal_stop". All reasons still go
        // into the state's hold reasons at the return.
        var result = SignalCalculationResult.Stop(reasons.Count > 0 ? reasons[0] : "signal_stop");
        var indication = SignalIndicationResolver.Map(
            binding.SignalNodeId, systemCode, result, new SignalCalculationContext(IsSignalHeld: held), binding.IsAbsolute);
        // A null relation marks that no route was selected. The reasons are copied into a new
        // array, so later changes to the caller's list do not reach the state.
        return new SignalEvaluationState(indication, null!, reasons.ToArray());
    }

    /// <summary>
    /// The signal's calculated state. Relations are read in their bound order: the first whose
    /// points and crossings are all observed set its way is the route the signal reads. Its blocks
    /// must be known and clear, unprotected by freight or track work, in service and unreserved
    /// beyond this movement; then the aspect follows from the system's progression over the aspect
    /// the next signal showed. Otherwise the signal stops with every reason found.
    /// </summary>
    private SignalEvaluationState Evaluate(
        SignalTopologyBinding binding,
        SignalPhaseEvidence evidence,
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks,
        SignalFeedbackSnapshot inputs,
        IReadOnlyDictionary<SensorAddress, SensorReading> contacts,
        IReadOnlyDictionary<Guid, SignalEvaluationState> previous,
        IReadOnlySet<Guid> held,
        FreightTrackProtection freight,
        TrackWorkTrackProtection trackWork)
    {
        bool isHeld = held.Contains(binding.SignalNodeId);
        string systemCode = binding.SystemSelection.ResolvedCode ?? binding.SystemSelection.RequestedCode ?? "";
        // A signal that enters interlocking routes shows more than stop only while one of them is
        // held from its entrance.
        bool routeEntrance = binding.MastId is { } mast && routes.Values.Any(plan => plan.EntranceMastId == mast);
        // routeActive is computed for every signal, not only for route entrances, because it also
        // feeds the calculation context and the RouteControlled flag of the result.
        bool routeActive = EntranceRouteActive(binding, evidence, routes);
        // This early stop skips relation scanning entirely, so no block or protection reasons are
        // collected, and RouteControlled is not set here, unlike the fall-through stop at the end.
        if (routeEntrance && !routeActive)
            return Stop(binding, ["signal_route_not_set"], isHeld);
        // Failures from every relation that was aligned but blocked are pooled here; duplicates
        // are removed only if no relation succeeds.
        List<string> failures = [];
        foreach (SignalRelation relation in binding.Relations)
        {
            // Because && binds tighter than ||, any Conflict criterion skips the relation, and so
            // does a turnout or crossing not observed in its required state. Skipped relations add
            // no failure, so if every relation is skipped the signal stops with
            // "signal_no_route_set".
            if (relation.Criteria.Any(criterion => criterion.Kind == "Conflict"
                    || criterion.Kind is "Turnout" or "Crossing" && !KnownAlignment(criterion, evidence, inputs)))
                continue;
            List<string> relationFailures = [];
            HashSet<Guid> blockIds = [];
            foreach (SignalCriterion criterion in relation.Criteria.Where(row => row.Kind == "Block"))
            {
                // A block criterion whose target is not a GUID is passed over and is not counted
                // in blockIds.
                if (!Guid.TryParse(criterion.TargetId, out var block)) continue;
                blockIds.Add(block);
                // Unknown and occupied are mutually exclusive, but the two protection checks run
                // independently. One occupied block that is both freight- and track-work-protected
                // therefore adds three reasons.
                if (!blocks.TryGetValue(block, out var state) || !state.Known)
                    relationFailures.Add("signal_block_unknown:" + criterion.TargetId);
                else if (state.Occupied)
                    relationFailures.Add("signal_block_occupied:" + criterion.TargetId);
                if (freight.ProtectedBlockIds.Contains(block))
                    relationFailures.Add("signal_freight_block_protected:" + criterion.TargetId);
                if (trackWork.ProtectedBlockIds.Contains(block))
                    relationFailures.Add("signal_track_work_block_protected:" + criterion.TargetId);
            }
            // Each via node that parses as a GUID is checked against the freight-fouled turnouts;
            // non-GUID node ids are skipped.
            foreach (string node in relation.ViaGraphNodeIds)
                if (Guid.TryParse(node, out var turnoutNode) && freight.FouledTurnoutNodeIds.Contains(turnoutNode))
                    relationFailures.Add("signal_freight_turnout_fouled:" + node);
            // Live route claims over the protected blocks: those entering at this mast are this
            // signal's own movement, any other holds the section against it.
            var touching = evidence.Interlocking?.Claims
                .Where(claim => RouteClaimPolicy.LocksBlocks(claim.Value.Phase)
                    && routes.TryGetValue(claim.Key, out var plan) && plan.Blocks.Overlaps(blockIds))
                .Select(claim => routes[claim.Key])
                .ToArray() ?? [];
            // Passes the total number of overlapping locking claims and how many of them enter at
            // this mast. For example, two overlapping claims with one entering here gives 2 and 1.
            // A null interlocking snapshot gives zero for both.
            AddAutomaticFailures(relationFailures, binding, relation, blockIds.ToFrozenSet(), touching.Length,
                touching.Count(plan => plan.EntranceMastId == binding.MastId), evidence);
            // A relation with any failure is abandoned and the next one is tried. The first
            // relation with none decides the aspect, and later relations are never read.
            if (relationFailures.Count > 0)
            {
                failures.AddRange(relationFailures);
                continue;
            }
            // The destination mast is mapped to its signal node through mastNodes. An unparseable
            // or unknown mast leaves next null, so nextAspect is also null.
            Guid? next = Guid.TryParse(relation.DestMastId, out var destination)
                && mastNodes.TryGetValue(destination, out var nextNode) ? nextNode : null;
            // The next signal's aspect is read from the previous states passed in, not from this
            // pass; a missing entry gives null.
            string? nextAspect = next is { } ahead && previous.TryGetValue(ahead, out var aheadState)
                ? aheadState.Indication.Result.AspectCode : null;
            // The relation counts as diverging when any of its turnout criteria requires Reverse,
            // compared without regard to case.
            bool diverging = relation.Criteria.Any(criterion => criterion.Kind == "Turnout"
                && string.Equals(criterion.RequiredState, "Reverse", StringComparison.OrdinalIgnoreCase));
            // The head count is floored at 1, so a binding with zero heads is calculated as a
            // single-head signal.
            var context = new SignalCalculationContext(
                isHeld, false, routeActive, binding.IsDistant, nextAspect, diverging, Math.Max(1, binding.HeadCount), null);
            var observed = signalPolicy.Calculate(layout.SignalingSystems.Find(systemCode), context, systemCode);
            var indication = SignalIndicationResolver.Map(
                binding.SignalNodeId, systemCode, observed.Result, context, binding.IsAbsolute);
            // Hold reasons hold only the policy's own reason, and only when its result is a stop.
            // Rule decisions and the other unset fields keep their record defaults.
            return new SignalEvaluationState(indication, relation, observed.Result.IsStop ? [observed.Result.Reason] : [])
            {
                PolicyEvidence = [observed.Evidence],
                RouteControlled = routeActive,
            };
        }
        // An empty failure list means no relation was aligned. Otherwise, duplicates are removed
        // by ordinal comparison while first-seen order is kept.
        return Stop(
            binding,
            failures.Count == 0 ? ["signal_no_route_set"] : failures.Distinct(StringComparer.Ordinal).ToArray(),
            isHeld) with { RouteControlled = routeActive };
    }

    /// <summary>
    /// True when the device a turnout or crossing criterion names is observed set its way; a
    /// feedback position counts only while its input epoch is current.
    /// </summary>
    private static bool KnownAlignment(
        SignalCriterion criterion, SignalPhaseEvidence evidence, SignalFeedbackSnapshot inputs)
    {
        // A missing required state, a non-GUID target or an unobserved device all count as not
        // aligned. A crossing criterion still needs a RequiredState here, even though only its
        // InternalRoute is compared.
        if (criterion.RequiredState is null || !Guid.TryParse(criterion.TargetId, out var cell)
            || !evidence.Devices.TryGetValue(cell, out var device))
            return false;
        // A feedback-sourced position counts only when its input is named and that input's current
        // epoch equals the one recorded with the position; otherwise the device is treated as
        // unobserved.
        if (device.Source == SignalPositionSource.Feedback
            && (device.Input is null || !inputs.InputEpochs.TryGetValue(device.Input, out var epoch)
                || epoch != device.InputEpoch))
            return false;
        return criterion.Kind == "Crossing"
            ? string.Equals(device.InternalRoute, criterion.InternalRoute, StringComparison.OrdinalIgnoreCase)
            : string.Equals(device.Position, criterion.RequiredState, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the device a turnout or crossing criterion names is observed set another
    /// way. An unobserved device, or a feedback position whose input epoch is no longer current,
    /// is not known to differ.
    /// </summary>
    private static bool KnownDifferentAlignment(
        SignalCriterion criterion, SignalPhaseEvidence evidence, SignalFeedbackSnapshot inputs)
    {
        // This is not the negation of KnownAlignment: every uncertain case returns false here as
        // well. For example, a stale feedback position makes both methods false. A null position
        // or internal route also returns false.
        if (criterion.Kind is not ("Turnout" or "Crossing") || criterion.RequiredState is null
            || !Guid.TryParse(criterion.TargetId, out var cell)
            || !evidence.Devices.TryGetValue(cell, out var device))
            return false;
        if (device.Source == SignalPositionSource.Feedback
            && (device.Input is null || !inputs.InputEpochs.TryGetValue(device.Input, out var epoch)
                || epoch != device.InputEpoch))
            return false;
        return criterion.Kind == "Crossing"
            ? device.InternalRoute is { } route
              && !string.Equals(route, criterion.InternalRoute, StringComparison.OrdinalIgnoreCase)
            : device.Position is { } position
              && !string.Equals(position, criterion.RequiredState, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collections are compared element by element and in order, so states rebuilt with equal
    /// reasons count as the same, while the same reasons in another order do not.
    /// </summary>
    private static bool Same(SignalEvaluationState left, SignalEvaluationState right)
        => left.Indication == right.Indication
           && left.SelectedRelation == right.SelectedRelation
           && left.HoldReasons.SequenceEqual(right.HoldReasons)
           && left.RuleDecisions.SequenceEqual(right.RuleDecisions)
           && left.OwnedHolds.SequenceEqual(right.OwnedHolds)
           && left.PolicyEvidence.SequenceEqual(right.PolicyEvidence)
           && left.Authority == right.Authority
           && left.AspectInput == right.AspectInput
           && left.RouteControlled == right.RouteControlled;

    /// <summary>
    /// This is an unordered, case-insensitive pair match, so ("A", "B") matches ("b", "a"). Because
    /// &amp;&amp; binds tighter than ||, the two orderings are tested as separate conjunctions.
    /// </summary>
    private static bool Pair(string first, string second, string otherFirst, string otherSecond)
        => string.Equals(first, otherFirst, StringComparison.OrdinalIgnoreCase)
           && string.Equals(second, otherSecond, StringComparison.OrdinalIgnoreCase)
           || string.Equals(first, otherSecond, StringComparison.OrdinalIgnoreCase)
           && string.Equals(second, otherFirst, StringComparison.OrdinalIgnoreCase);

    // A just-read route board may contradict a baseline that was captured an instant earlier. On a
    // current turnout feedback race, retry with fresh evidence rather than freezing over that race or
    // reporting a physical interlocking fault.
    internal SignalEvaluationTick TickCurrentFeedback(SimulationTickContext context, Func<SignalPhaseEvidence> captureEvidence)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(captureEvidence);
        InvalidDataException? failure = null;
        // The loop makes up to four attempts, each with freshly captured evidence. Only an
        // InvalidDataException identified as a current turnout feedback race is retried; any other
        // exception propagates on the first attempt.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var evidence = captureEvidence();
            try
            {
                return Tick(context, evidence);
            }
            catch (InvalidDataException ex) when (IsCurrentTurnoutFeedbackRace(ex, evidence))
            {
                failure = ex;
                // On the fourth race the exception is rethrown with its original stack, so the
                // loop ends either by returning or by throwing.
                if (attempt == 3) throw;
            }
        }
        throw failure!;
    }

    internal SignalEvaluationTick TickCurrentFeedback(
        SimulationTickContext context,
        InterlockingRouteRuntime routes,
        Func<InterlockingRouteSnapshot, SignalPhaseEvidence> captureEvidence)
    {
        // The engine's gate is taken before the route runtime's guard, and both are held across
        // every retry. Route control therefore cannot move between attempts.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(captureEvidence);
        // Route-control, observation, geometry and turnout feedback share one transaction.
        return UseHeldWorldGuard(() => routes.UseHeldWorldGuard(() => TickCurrentFeedback(context, () =>
        {
            // One consistent physical observation and calculation baseline: route control cannot change between
            // turnout feedback and the route snapshot.
            var route = routes.Snapshot();
            // The evidence must be built from this attempt's snapshot, so the interlocking
            // evidence it carries can be checked against it.
            var evidence = captureEvidence(route);
            // The check is by reference, so even an equal copy fails. This exception has no inner
            // TurnoutFeedbackChangedException, so it is never treated as a race and escapes on the
            // first attempt.
            if (!ReferenceEquals(evidence.Interlocking, route))
                throw new InvalidDataException("Interlocking route evidence is mismatched.");
            return evidence;
        })));
    }

    /// <summary>
    /// A race is recognised only when the inner exception comes from this engine's feedback source
    /// and its expected snapshot is the very feedback object in this attempt's evidence. A change
    /// measured against a different capture is not retried.
    /// </summary>
    private bool IsCurrentTurnoutFeedbackRace(InvalidDataException error, SignalPhaseEvidence evidence)
        => error.InnerException is TurnoutFeedbackChangedException same
           && ReferenceEquals(same.FeedbackSource, feedback)
           && evidence.PoweredTurnouts?.Feedback is { } expected
           && ReferenceEquals(same.Expected, expected);

    /// <summary>
    /// Monitor locks are re-entrant, so code already holding the gate on this thread can call this
    /// again without deadlocking.
    /// </summary>
    internal T UseHeldWorldGuard<T>(Func<T> action)
    {
        lock (gate) return action();
    }

    internal SignalTopologyBinding? Binding(Guid signalNodeId) => bindings.GetValueOrDefault(signalNodeId);
    /// <summary>
    /// Returns false for a node that has no binding.
    /// </summary>
    internal bool IsImportedLogic(Guid signalNodeId) => bindings.TryGetValue(signalNodeId, out var binding) && binding.SignalLogic == SignalLogicKind.Imported;

    /// <summary>
    /// An unknown code yields 0, not null; null comes back only when a known aspect has no maximum
    /// speed.
    /// </summary>
    private static int? ImportedMaximum(string code) => ImportedByCode.TryGetValue(code, out var aspect) ? aspect.MaxSpeedMph : 0;

    // A newly selected imported mast has no default colour indication. Until it is set, any proceed
    // indication is replaced by the imported red, so that an authored mast is not implied to be proceed-capable.
    private SignalEvaluationState ImportedUnset(SignalTopologyBinding binding, SignalEvaluationState evaluated)
    {
        // A stop passes through unchanged; only proceed indications are replaced by the imported
        // red.
        if (evaluated.Indication.Result.IsStop) return evaluated;
        var scenarioSource = binding.SystemSelection.ResolvedCode ?? binding.SystemSelection.RequestedCode ?? "";
        var authority = new SignalCalculationResult(
            ImportedRedDefinition.Code, ImportedRed, 0, ImportedUnsetReason, true, null);
        // The replacement context keeps only the held flag, clears every other flag, uses one head
        // and has no next aspect, so the map does not depend on the route that was evaluated.
        return evaluated with
        {
            Indication = SignalIndicationResolver.Map(
                binding.SignalNodeId,
                scenarioSource,
                authority,
                new(evaluated.Indication.IsHeld, false, false, false, null, false, 1, null),
                binding.IsAbsolute)
        };
    }

    // A stop on an imported mast is shown with the imported red literal. No speed or hold reason is synthesized.
    private static SignalEvaluationState ImportedLiteral(SignalEvaluationState state)
    {
        var result = state.Indication.Result;
        // A stop is rewritten only if its name or its code differs from the imported red, and only
        // those two fields change. Non-stop states are returned as they are.
        return result.IsStop && (result.AspectName != ImportedRed || result.AspectCode != ImportedRedDefinition.Code)
            ? state with
            {
                Indication = state.Indication with
                {
                    Result = result with { AspectCode = ImportedRedDefinition.Code, AspectName = ImportedRed }
                }
            }
            : state;
    }

    /// <summary>
    /// Entries are rewritten in place, only for imported-logic bindings that have a row; all other
    /// rows are left untouched.
    /// </summary>
    private void ApplyImportedLiterals(IDictionary<Guid, SignalEvaluationState> rows)
    {
        foreach (var binding in bindings.Values)
            if (binding.SignalLogic == SignalLogicKind.Imported && rows.TryGetValue(binding.SignalNodeId, out var state))
                rows[binding.SignalNodeId] = ImportedLiteral(state);
    }

    /// <summary>
    /// The target is redirected to the mast only when the rule id is registered and the node, the
    /// aspect and the rule name all match exactly (ordinal). Otherwise the given target is returned
    /// unchanged.
    /// </summary>
    private Guid LegacySelfAspectTarget(Guid target, string aspect, Guid ruleId, string ruleName)
        => legacySelfAspects.TryGetValue(ruleId, out var expected)
           && target == expected.Node
           && string.Equals(aspect, expected.Aspect, StringComparison.Ordinal)
           && string.Equals(ruleName, expected.RuleName, StringComparison.Ordinal)
            ? expected.Mast
            : target;

    private FrozenDictionary<Guid, LegacySelfAspect> LegacySelfAspectBindings()
    {
        // Layouts whose rule schema is below 25, or that the native catalog cannot run, get no
        // legacy mappings.
        if (layout.AutomationRules.SchemaVersion < 25 || !NativeAutomationRuleCatalog.RunsRuleSchema(layout.AutomationRules.SchemaVersion))
            return FrozenDictionary<Guid, LegacySelfAspect>.Empty;
        // An import uid found on more than one signal cell is dropped entirely, so two cells
        // sharing uid 0x10 leave neither in the map. Cells that ImportedSource rejects are left
        // out before grouping.
        var sources = cells.Values
            .Where(static cell => cell.ElementTypeCode == NorraTia.Domain.Enums.RenvaTor.WellKnownElementTypes.TrackSignal)
            .Select(ImportedSource)
            .Where(static item => item is not null)
            .Select(static item => item!.Value)
            .ToArray()
            .GroupBy(static item => item.Uid)
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .ToDictionary(static item => item.Uid);
        // Only non-virtual masts whose node id is unique are kept, keyed by mast id.
        var masts = layout.SignalMasts.Where(static mast => !mast.IsVirtual)
            .GroupBy(static mast => mast.NodeId)
            .Where(static group => group.Count() == 1)
            .Select(static group => group.Single())
            .ToDictionary(static mast => mast.MastId);
        var rows = new Dictionary<Guid, LegacySelfAspect>();
        foreach (var rule in layout.AutomationRules.Rules)
        {
            // A rule is accepted only in exactly one shape: a layout-domain expression rule with
            // no condition or action, and a parsable slug for an eligible source whose state index
            // is in range. It must target its own imported, non-internal, shared-node mast, and
            // its tree must be a Selector holding a SetSignalAspect on that node (in "D" format)
            // and an AssertState of TRUE, with a known imported colour literal. For example, state
            // 3 on a source with three state codes is rejected.
            if (rule.Domain != "layout"
                || !rule.Trigger.IsExpression
                || rule.Condition is not null
                || rule.Action is not null
                || !LegacySignalSlug(rule.Slug, out var uid, out var stateIndex)
                || !sources.TryGetValue(uid, out var source)
                || !source.Eligible
                || (stateIndex is { } state && state >= source.StateCount)
                || !masts.TryGetValue(source.Cell.CellId, out var mast)
                || mast.MastId != rule.TargetId
                || mast.SignalLogic != SignalLogicKind.Imported
                || mast.IsInternal
                || mast.IsVirtual
                || source.Cell.GraphNodeId != mast.NodeId
                || !identities.IsSharedNode(mast.NodeId)
                || rule.BehaviorTree is not { Kind: "Selector", Child: null, Children.Length: 2 } tree
                || tree.Children[0] is not
                    { Kind: "Action", Child: null, Children.IsEmpty: true, ActionType: "SetSignalAspect" } actionNode
                || tree.Children[1] is not
                   { Kind: "AssertState", Child: null, Children.IsEmpty: true, ExpressionText: "TRUE" }
                || actionNode.TargetExpression?.StringLiteral != mast.NodeId.ToString("D")
                || (actionNode.AspectExpression?.StringLiteral is not { } literalAspect
                    || !ImportedColourAspects.Any(item => item.Code == literalAspect)))
                continue;
            // Dictionary.Add throws if the same rule id is accepted twice.
            rows.Add(rule.Id, new LegacySelfAspect(mast.NodeId, mast.MastId, literalAspect!, rule.Name));
        }
        return rows.ToFrozenDictionary();
    }

    private static bool LegacySignalSlug(string slug, out uint uid, out int? state)
    {
        uid = 0;
        state = null;
        const string prefix = "tc-signal-aspect-0x";
        // The slug must be the prefix plus exactly eight lowercase hex digits, a dash, and either
        // "fallback" or a canonical non-negative decimal. For example,
        // "tc-signal-aspect-0x0000001a-2" gives uid 26 and state 2. "0000001A" fails the lowercase
        // re-format check, "-02" fails the canonical check, and extra dashes break the two-part
        // split. The final assignment inside the condition stores the state and always compares
        // true.
        return slug.StartsWith(prefix, StringComparison.Ordinal)
               && slug[prefix.Length..].Split('-') is [{ Length: 8 } uidText, var statePart]
               && uint.TryParse(uidText, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out uid)
               && uid != 0
               && uidText == uid.ToString("x8", System.Globalization.CultureInfo.InvariantCulture)
               && ((statePart == "fallback") || (int.TryParse(statePart, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= 0
                   && statePart == value.ToString(System.Globalization.CultureInfo.InvariantCulture) && (state = value) == value));
    }

    private static ImportedSourceCell? ImportedSource(RuntimePanelCell cell)
    {
        try
        {
            // The document is disposed on return; only plain values such as the uid and the array
            // length leave this scope.
            using var document = JsonDocument.Parse(cell.ConfigJson);
            var root = document.RootElement;
            // Null means the cell cannot be tied to an import uid at all: the JSON is invalid, the
            // root has repeated names, or tcImportKey is missing, not a uint, or zero.
            if (!DistinctProperties(root)
                || !root.TryGetProperty("tcImportKey", out var key)
                || key.ValueKind != JsonValueKind.Number
                || !key.TryGetUInt32(out var uid)
                || uid == 0)
                return null;
            // A cell that has a uid but fails any signal check is still returned, as ineligible
            // with zero states, so it counts when duplicate uids are grouped. A virtual or
            // internal flag may be absent, but if present it must be literally false.
            if (!root.TryGetProperty("signalLogic", out var logic)
                || logic.ValueKind != JsonValueKind.String
                || logic.GetString() != "Imported"
                || (root.TryGetProperty("virtual", out var virtualValue) && virtualValue.ValueKind != JsonValueKind.False)
                || (root.TryGetProperty("internal", out var internalValue) && internalValue.ValueKind != JsonValueKind.False)
                || !root.TryGetProperty("tcSignal", out var tcSignal)
                || !DistinctProperties(tcSignal)
                || !tcSignal.TryGetProperty("elementClass", out var elementClass)
                || elementClass.ValueKind != JsonValueKind.String
                || elementClass.GetString() is not { } classText
                || !classText.StartsWith("CSwitchboardElementSignal", StringComparison.Ordinal)
                || !tcSignal.TryGetProperty("stateCodes", out var states)
                || states.ValueKind != JsonValueKind.Array
                || states.GetArrayLength() == 0
                || states.EnumerateArray().Any(static value => value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out _)))
                return new ImportedSourceCell(cell, uid, 0, false);
            // Eligible cells carry their state-code count, which bounds the slug's state index.
            return new ImportedSourceCell(cell, uid, states.GetArrayLength(), true);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects non-objects and objects that repeat a property name (case-sensitive), so each
    /// TryGetProperty lookup has only one candidate.
    /// </summary>
    private static bool DistinctProperties(JsonElement value)
        => value.ValueKind == JsonValueKind.Object
           && value.EnumerateObject().Select(static property => property.Name).Distinct(StringComparer.Ordinal).Count()
               == value.EnumerateObject().Count();

    /// <summary>
    /// Commits directional coverage for the given views and its signal route-relation overlay.
    /// Every view is checked against the compiled routes, mast placements and graph edges; a view
    /// that is already registered must keep its geometry.
    /// </summary>
    internal void RegisterNativeDirectionalCoverage(ImmutableArray<SignalRouteDirectionalView> views)
    {
        lock (gate)
        {
            // Every refusal throws the same exception and happens before any state changes.
            if (!nativeDirectionalMasts)
                throw NativeDirectionChanged();
            if (layout.HardwareBindings.Count != 0)
                throw NativeDirectionChanged();
            if (views.IsDefaultOrEmpty || views.Length > 8192)
                throw NativeDirectionChanged();
            // Cached bindings are reused. Freshly built ones are stored only at commit, so a
            // failed batch leaves nothing behind.
            var selected = nativeBindings ?? SignalTopologyBindings.Build(layout, null, CancellationToken.None, true).Signals
                .ToFrozenDictionary(static row => row.SignalNodeId);
            var newCoverage = new Dictionary<SignalRouteViewKey, NativeCoverage>();
            // A single budget is shared by reference across every view in the batch.
            long budget = 0;
            foreach (var view in views)
            {
                // Any invalid view throws before the merge loop, so a batch is committed entirely
                // or not at all.
                if (!routes.TryGetValue(view.Key.SourceRouteId, out var route)
                    || route.RefusalReason is not null
                    || view.Corridor.IsDefaultOrEmpty
                    || view.Corridor.Length > 64
                    || view.Gates.IsDefault
                    || view.Gates.Any(row => !mastNodes.TryGetValue(row.MastId, out var node) || node != row.NodeId)
                    || view.TerminalMasts.Any(row => !mastNodes.TryGetValue(row.Key, out var node) || node != row.Value)
                    || view.Corridor.Any(span => !edges.ContainsKey(span.EdgeId)))
                    throw NativeDirectionChanged();
                // Re-registering a key with the same geometry hash is a no-op, while a different
                // hash is refused. A key repeated within one batch makes Add below throw.
                if (nativeCoverage.TryGetValue(view.Key, out var prior))
                {
                    if (prior.View.GeometrySha256 != view.GeometrySha256)
                        throw NativeDirectionChanged();
                    continue;
                }
                NativeCoverage coverage = new(view,
                    SignalRouteCoverage.BuildDirectional(view, selected.Values, edges, route.Blocks, ref budget),
                    OpposingMasts(view, selected));
                newCoverage.Add(view.Key, coverage);
            }
            // The cap counts existing and new views together.
            if (nativeCoverage.Count + newCoverage.Count > 8192)
                throw NativeDirectionChanged();
            // A batch that adds nothing leaves the bindings and the revision untouched.
            if (newCoverage.Count == 0) return;
            // The checked increment throws on overflow before anything is merged.
            var nextRevision = checked(nativeCoverageRevision + 1);
            foreach (var (key, value) in newCoverage)
                nativeCoverage.Add(key, value);
            nativeBindings = selected;
            // The relation-to-node index is built once, from the first committed binding set, and
            // is not rebuilt afterwards.
            nativeRelationNodes ??= selected.Values
                .SelectMany(static binding => binding.Relations.Select(relation => (relation, binding.SignalNodeId)))
                .ToFrozenDictionary(static row => row.relation, static row => row.SignalNodeId);
            // The revision is bumped last, after the coverage and bindings are in place.
            nativeCoverageRevision = nextRevision;
        }
    }

    private ImmutableHashSet<Guid> OpposingMasts(SignalRouteDirectionalView view,
        IReadOnlyDictionary<Guid, SignalTopologyBinding> alternatives)
    {
        var opposing = ImmutableHashSet.CreateBuilder<Guid>();
        // Walking starts at the second span, because each step pairs a span with the one before
        // it.
        for (var step = 1; step < view.Corridor.Length; step++)
        {
            var entered = view.Corridor[step];
            var edge = edges[entered.EdgeId];
            // Travel with the edge direction enters at its source; for example, FromMm 0 to ToMm
            // 300 enters at SourceNodeId.
            var node = entered.ToMm > entered.FromMm ? edge.SourceNodeId : edge.TargetNodeId;
            // Only nodes whose current binding is missing relations or has issues are considered.
            // The alternative binding must share the mast, be issue-free and have relations.
            if (!bindings.TryGetValue(node, out var chosen) || (chosen.Issues.Count == 0 && chosen.Relations.Count != 0)
                || !alternatives.TryGetValue(node, out var other)
                || other.MastId != chosen.MastId || other.Issues.Count != 0 || other.Relations.Count == 0)
                continue;
            var previous = view.Corridor[step - 1];
            var previousEdge = edges[previous.EdgeId];
            // The previous span must leave through the same node the current span enters, so the
            // corridor is continuous there.
            var previousNode = previous.ToMm > previous.FromMm ? previousEdge.TargetNodeId : previousEdge.SourceNodeId;
            // Ids are normalised so the incoming edge can be compared with the string ids stored
            // on relations.
            var incomingId = SignalTopologyIdentity.Normalize(previous.EdgeId.ToString());
            // Every alternative relation must start on the incoming edge at this node and pass at
            // least two via nodes. Empty relation sets were already excluded, so All cannot pass
            // vacuously.
            if (previousNode != node || !other.Relations.All(relation => relation.ViaGraphEdgeIds.Count != 0
                    && relation.ViaGraphEdgeIds[0] == incomingId && relation.ViaGraphNodeIds.Count > 1
                    && relation.ViaGraphNodeIds[0] == SignalTopologyIdentity.Normalize(node.ToString())))
                continue;
            opposing.Add(node);
        }
        return opposing.ToImmutable();
    }
}
