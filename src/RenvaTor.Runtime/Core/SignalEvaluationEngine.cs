using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Keeps the most recently evaluated signal result for each signal and the
/// operator and rule aspect inputs that are applied over it.
/// </summary>
internal sealed partial class SignalEvaluationEngine
{
    /// <summary>
    /// The track-item identities the engine knows signals by: every binding is
    /// a signal wherever it sits in the world.
    /// </summary>
    private IReadOnlySet<Guid> bindingKeys;

    /// <summary>
    /// The set of enabled bindings, as an identity set for the identity
    /// resolver; built once, since the bindings are fixed after construction.
    /// </summary>
    private IReadOnlySet<Guid> knownSignals => bindingKeys ??= bindings.Keys.ToFrozenSet();

    internal const string BlockReservedReason = "signal_block_reserved";
    internal const string BlockOutOfServiceReason = "signal_block_out_of_service";
    private const string EndOfSignalledTrackAspect = "R";
    private const int ApproachWalkLimit = 512;

    internal const string ImportedRed = "Red";
    internal const string ImportedWhite = "White";
    internal const string ImportedYellow = "Yellow";
    internal const string ImportedGreen = "Green";
    internal const string ImportedUnsetReason = "signal_imported_logic_unset";

    private FrozenSet<Guid> automaticSignals;
    private FrozenSet<Guid> outOfServiceBlocks;
    private BlockEndLockRegistry blockEndLocks;
    private readonly LayoutRuntimeDefinition layout;
    private readonly SimulationExecutionScope scope;
    private readonly BlockOccupancyEngine occupancy;
    private readonly SensorFeedbackStore feedback;
    private readonly IReadOnlyDictionary<Guid, SignalTopologyBinding> bindings;
    private readonly FrozenDictionary<Guid, Guid> mirrors;
    private readonly IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes;
    private readonly IReadOnlyDictionary<Guid, RuntimeGraphEdge> edges;
    private readonly IReadOnlyDictionary<Guid, RuntimePanelCell> cells;
    private readonly IReadOnlyDictionary<Guid, Guid> mastNodes;
    private readonly IReadOnlyDictionary<Guid, Guid> mastKeys;
    private readonly SignalIdentities identities;
    private readonly IReadOnlyDictionary<Guid, SignalRoutePlan> routes;
    private readonly IReadOnlyDictionary<Guid, IReadOnlySet<SignalRelation>> routeCoverage;
    private readonly IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>> sensors;
    private readonly IReadOnlyDictionary<Guid, string> cellFingerprints;
    private readonly IReadOnlyDictionary<Guid, string> nodeFingerprints;
    private readonly TurnoutControlCatalog turnoutControls;
    private readonly NativeSignalCalculationPolicy signalPolicy;
    private readonly long initialTick;
    private readonly bool nativeDirectionalMasts;
    private IReadOnlyDictionary<Guid, SignalEvaluationState> states;
    private SignalEvaluationTick lastTick;
    private readonly FrozenDictionary<Guid, LegacySelfAspect> legacySelfAspects;
    private InterlockingRouteRuntime nativeRouteOwner;
    private long nativeCoverageRevision;
    private IReadOnlyDictionary<Guid, SignalTopologyBinding> nativeBindings;
    private IReadOnlyDictionary<SignalRelation, Guid> nativeRelationNodes;
    private NativeOutputEvidence nativeOutputEvidence;

    /// <summary>The current operator aspect inputs (typed overrides plus manual aspects).</summary>
    internal SignalAspectInputSnapshot CaptureAspectInputs()
    {
        lock (aspectGate)
        {
            return aspectInputs;
        }
    }

    /// <summary>A signal target resolved through every lane identity it carries.</summary>
    internal Guid? ResolveSignal(Guid target) => ResolveSignalOrRefusal(target, out _);

    /// <summary>
    /// A signal target resolved through every lane identity it carries, with
    /// the refusal that says why nothing resolved: a bound signal whose lanes
    /// disagree about which signal they are is `signal_aspect_signal_ambiguous`
    /// — the configuration names a control point twice — never
    /// `signal_aspect_signal_unknown`, which would say the signal does not
    /// exist. Callers must surface the refusal exactly: resolution is where
    /// that disagreement is found, and flattening it away makes an ambiguous
    /// control point indistinguishable from a missing one.
    /// </summary>
    internal Guid? ResolveSignalOrRefusal(Guid target, out string refusal)
    {
        var resolved = identities.Resolve(target, knownSignals, out var reason);
        // Any non-null reason from the resolver is reported as ambiguous; a plain null result with
        // no reason leaves refusal null, and callers fall back to the unknown-signal refusal.
        refusal = reason is null ? null : "signal_aspect_signal_ambiguous";
        return resolved;
    }

    // ---------------------------------------------------------------
    // Choice lists and manual / rule aspect application
    // ---------------------------------------------------------------

    /// <summary>
    /// The aspects a signal's bound indication convention can show: its
    /// signaling system's definitions, restrictive first, with a Stop entry
    /// guaranteed at the head. Arbitrary aspect text is refused by the
    /// resolvers, so this list is the applicable set.
    /// </summary>
    internal ImmutableArray<SignalAspectDefinition> AspectChoices(Guid signalNodeId)
    {
        lock (aspectGate)
        {
            // Choices are cached per signal for the engine's lifetime; bindings and systems are
            // read only once per signal, on the first request.
            if (aspectChoices.TryGetValue(signalNodeId, out var cached))
            {
                return cached;
            }

            var value = ComputeAspectChoices(signalNodeId);
            aspectChoices[signalNodeId] = value;
            return value;
        }
    }

    private ImmutableArray<SignalAspectDefinition> ComputeAspectChoices(Guid signalNodeId)
    {
        if (IsImportedLogic(signalNodeId))
        {
            return ImportedColourAspects;
        }

        // Without a binding, a resolved system code or a catalogue entry for that code, the signal
        // has no choices; Resolve then accepts only the Stop word or the end-of-signalled-track
        // code.
        if (
            !bindings.TryGetValue(signalNodeId, out var binding)
            || binding.SystemSelection.ResolvedCode is not { } code
            || layout.SignalingSystems.Find(code) is not { } system
        )
        {
            return ImmutableArray<SignalAspectDefinition>.Empty;
        }

        // Sorts most restrictive first and keeps catalogue order among equal restrictiveness, so
        // that the first entry is the most restrictive aspect.
        var values = system
            .Aspects
            .Values.Select((aspect, index) => (aspect, index))
            .OrderByDescending(row => row.aspect.Restrictiveness)
            .ThenBy(row => row.index)
            .Select(row => row.aspect)
            .ToList();
        // An aspect counts as Stop when its speed is zero, its name is Stop or its code is the
        // end-of-signalled-track code; the first such entry in restrictive order is the one moved
        // to the head.
        var stop = values.FirstOrDefault(IsStopAspect);
        // A system with no stop-like aspect still gets the shared Stop definition at index 0, so
        // Resolve can always map the word Stop to choices[0].
        if (stop is null)
        {
            values.Insert(0, StopDefinition);
        }
        else if (!ReferenceEquals(values[0], stop))
        {
            values.Remove(stop);
            values.Insert(0, stop);
        }

        // Wraps the new array without copying it; nothing else holds a reference to it, so the
        // immutable view cannot change afterwards.
        return ImmutableCollectionsMarshal.AsImmutableArray(values.ToArray());
    }

    /// <summary>Sets one automation rule's aspect input for a signal identity.</summary>
    internal string SetRuleAspect(Guid target, string aspect, Guid ruleId, string ruleName)
    {
        // The legacy self-aspect mapping runs before resolution, so the rule's own target may be
        // swapped before the identity lookup.
        target = LegacySelfAspectTarget(target, aspect, ruleId, ruleName);
        var signal = ResolveSignalOrRefusal(target, out var refusal);
        if (signal is not { } resolved)
        {
            return refusal ?? "signal_aspect_signal_unknown";
        }
        // The aspect word is checked after the signal, so an unknown signal is reported ahead of a
        // malformed word.
        if (!NativeAutomationRuleAction.IsAspectWord(aspect))
        {
            return "signal_aspect_invalid";
        }

        lock (aspectGate)
        {
            if (NativeAutomationRuleAction.IsCalculatedAspect(aspect))
            {
                // Withdraws the signal's rule input; 'none' with nothing set is
                // a no-op, not an empty revision.
                if (!aspectInputs.Overrides.ContainsKey(resolved))
                {
                    return null;
                }

                // Each real change bumps Revision by one; no-op calls return before this point and
                // leave the revision unchanged.
                aspectInputs = aspectInputs with
                {
                    Revision = aspectInputs.Revision + 1,
                    Overrides = aspectInputs.Overrides.Remove(resolved),
                };
                return null;
            }

            // Validation happens at the edit site against the actual signal and
            // its effective system: arbitrary text is refused here, so the text
            // path can never carry an invalid aspect.
            var definitionFailure = Resolve(resolved, aspect, out var definition);
            if (definitionFailure is not null)
            {
                return definitionFailure;
            }

            var value = new SignalAspectInput(
                resolved,
                SignalAspectAuthority.Rule,
                definition.Code,
                definition.Name,
                ruleId,
                ruleName
            );
            // Resubmitting an identical rule input is a no-op, so repeated rule firings do not
            // raise the revision.
            if (aspectInputs.Overrides.TryGetValue(resolved, out var current) && current == value)
            {
                return null;
            }
            // The 4096 cap counts overrides and manual entries together and only refuses new
            // signals; replacing an existing entry is always allowed.
            if (!aspectInputs.Overrides.ContainsKey(resolved) && Count() >= 4096)
            {
                return "signal_aspect_input_capacity";
            }

            aspectInputs = aspectInputs with
            {
                Revision = aspectInputs.Revision + 1,
                Overrides = aspectInputs.Overrides.SetItem(resolved, value),
                Manual = aspectInputs.Manual.Remove(resolved),
            };
            return null;
        }
    }

    /// <summary>
    /// True when the signal already holds exactly this rule input; checked
    /// under the aspect gate only, not the evaluation gate.
    /// </summary>
    internal bool RuleAspectUnchanged(Guid target, string aspect, Guid ruleId, string ruleName)
    {
        target = LegacySelfAspectTarget(target, aspect, ruleId, ruleName);
        if (ResolveSignal(target) is not { } resolved)
        {
            return false;
        }
        lock (aspectGate)
        {
            // Must give the same verdict SetRuleAspect would reach for no-op cases: 'none' is
            // unchanged when no override exists; otherwise the stored input must equal the freshly
            // resolved one.
            return NativeAutomationRuleAction.IsCalculatedAspect(aspect)
                ? !aspectInputs.Overrides.ContainsKey(resolved)
                : Resolve(resolved, aspect, out var definition) is null
                    && aspectInputs.Overrides.TryGetValue(resolved, out var current)
                    && current == new SignalAspectInput(
                        resolved,
                        SignalAspectAuthority.Rule,
                        definition.Code,
                        definition.Name,
                        ruleId,
                        ruleName
                    );
        }
    }

    /// <summary>Sets (or clears) the manual aspect for a signal identity, with gate checks before the write.</summary>
    internal string SetManualAspect(Guid target, string aspect, Guid? operatorId)
    {
        var resolved = ResolveSignalOrRefusal(target, out var refusal);
        if (resolved is not { } signal)
        {
            return refusal ?? "signal_aspect_signal_unknown";
        }
        if (!NativeAutomationRuleAction.IsAspectWord(aspect))
        {
            return "signal_aspect_invalid";
        }

        // State, route activity and holds are read before taking the aspect gate, so the checks
        // below use values that may already be slightly stale when written.
        var current = Snapshot().GetValueOrDefault(signal);
        var routeActive = EntranceRouteActive(signal);
        var held = Holds.Snapshot();

        lock (aspectGate)
        {
            // Clearing a manual aspect skips every gate below, so an operator can always withdraw
            // their own input.
            if (NativeAutomationRuleAction.IsCalculatedAspect(aspect))
            {
                if (!aspectInputs.Manual.ContainsKey(signal))
                {
                    return null;
                }

                aspectInputs = aspectInputs with
                {
                    Revision = aspectInputs.Revision + 1,
                    Manual = aspectInputs.Manual.Remove(signal),
                };
                return null;
            }

            // A typed rule drives the aspect every evaluation; the rule path
            // fails this way, and so does the operator path.
            if (aspectInputs.Overrides.ContainsKey(signal))
            {
                return "signal_manual_rule_controlled";
            }
            // Refuses when the last evaluation marked the signal route-controlled or when a held
            // route with a possibly conflicting phase enters at its mast.
            if ((current?.RouteControlled ?? false) || routeActive)
            {
                return "signal_manual_route_controlled";
            }
            if (held.HeldSignals.Contains(signal) || current?.Indication.IsHeld == true)
            {
                return "signal_manual_held";
            }

            // Validate last, against the actual signal and its effective
            // system, so a refusal never hides a state the operator meant to
            // read about and an invalid aspect is never stored.
            var definitionFailure = Resolve(signal, aspect, out var definition);
            if (definitionFailure is not null)
            {
                return definitionFailure;
            }

            var value = new SignalAspectInput(
                signal,
                SignalAspectAuthority.Manual,
                definition.Code,
                definition.Name,
                null,
                null,
                operatorId
            );
            if (aspectInputs.Manual.TryGetValue(signal, out var manual) && manual == value)
            {
                return null;
            }
            // The same shared 4096 cap as the rule path applies here.
            if (!aspectInputs.Manual.ContainsKey(signal) && Count() >= 4096)
            {
                return "signal_aspect_input_capacity";
            }

            aspectInputs = aspectInputs with
            {
                Revision = aspectInputs.Revision + 1,
                Manual = aspectInputs.Manual.SetItem(signal, value),
            };
            return null;
        }
    }

    /// <summary>
    /// Restores saved aspect inputs (from a snapshot archive), skipping signals
    /// the current layout does not know or with invalid aspect words, and
    /// dropping rule overrides that carry no rule id.
    /// </summary>
    internal void RestoreAspectInputs(IEnumerable<SignalAspectInput> saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        lock (aspectGate)
        {
            ImmutableDictionary<Guid, SignalAspectInput>.Builder overrides =
                ImmutableDictionary.CreateBuilder<Guid, SignalAspectInput>();
            var manual = ImmutableDictionary.CreateBuilder<Guid, SignalAspectInput>();
            foreach (var item in saved)
            {
                // Stops reading once 4096 entries are kept, matching the live cap; later archive
                // items are discarded, not merged.
                if (overrides.Count + manual.Count >= 4096)
                {
                    break;
                }

                // The archive's aspect words are re-checked against the
                // signals of the current layout: anything that cannot
                // resolve is skipped, not carried over.
                if (!bindings.ContainsKey(item.SignalNodeId)
                    || Resolve(item.SignalNodeId, item.AspectCode, out var definition) is not null)
                {
                    continue;
                }

                var input = item with { AspectCode = definition.Code, AspectName = definition.Name };
                // Rule entries without a rule id are dropped entirely. The later loop removes
                // manual entries, so a rule wins even when the manual entry came first in the
                // archive.
                if (item.Source == SignalAspectAuthority.Rule && item.RuleId.HasValue)
                {
                    overrides[item.SignalNodeId] = input;
                }
                else if (item.Source == SignalAspectAuthority.Manual && !overrides.ContainsKey(item.SignalNodeId))
                {
                    manual[item.SignalNodeId] = input;
                }
            }
            foreach (var signal in overrides.Keys)
            {
                manual.Remove(signal);
            }

            // Restoring always raises the revision, even when nothing was restored.
            aspectInputs = new SignalAspectInputSnapshot(
                aspectInputs.Revision + 1,
                overrides.ToImmutable(),
                manual.ToImmutable()
            );
        }
    }

    /// <summary>Clears every aspect input (typed and manual).</summary>
    internal void ClearAspectInputs()
    {
        lock (aspectGate)
        {
            // An already empty snapshot returns before the revision is raised, so repeated clears
            // do not publish a new revision.
            if (aspectInputs.IsEmpty)
            {
                return;
            }

            aspectInputs = SignalAspectInputSnapshot.Empty with { Revision = aspectInputs.Revision + 1 };
        }
    }

    private int Count() => aspectInputs.Overrides.Count + aspectInputs.Manual.Count;

    /// <summary>
    /// Removes manual aspects dropped this evaluation, but only the entries
    /// still present in the read this evaluation actually consumed.
    /// </summary>
    private void DropManualAspects(
        IReadOnlyCollection<Guid> dropped,
        SignalAspectInputSnapshot read
    )
    {
        if (dropped.Count == 0)
        {
            return;
        }

        lock (aspectGate)
        {
            var manual = aspectInputs.Manual;
            foreach (var signal in dropped)
            {
                // Removes an entry only if it is unchanged since the read this evaluation
                // consumed; a manual aspect set in the meantime survives.
                if (
                    manual.TryGetValue(signal, out var current)
                    && read.Manual.TryGetValue(signal, out var consumed)
                    && current == consumed
                )
                {
                    manual = manual.Remove(signal);
                }
            }

            // The reference check publishes a revision only when at least one entry was really
            // removed.
            if (!ReferenceEquals(manual, aspectInputs.Manual))
            {
                aspectInputs = aspectInputs with
                {
                    Revision = aspectInputs.Revision + 1,
                    Manual = manual,
                };
            }
        }
    }

    private static bool IsStopAspect(SignalAspectDefinition aspect) =>
        aspect.MaxSpeedMph == 0
        || aspect.Name.Equals("Stop", StringComparison.OrdinalIgnoreCase)
        || aspect.Code.Equals(EndOfSignalledTrackAspect, StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolves one aspect word against a signal's signaling system.</summary>
    private string Resolve(Guid signal, string word, out SignalAspectDefinition definition)
    {
        definition = null;
        var choices = AspectChoices(signal);
        if (choices.IsEmpty)
        {
            if (
                !word.Equals("Stop", StringComparison.OrdinalIgnoreCase)
                && !word.Equals(EndOfSignalledTrackAspect, StringComparison.OrdinalIgnoreCase)
            )
            {
                return "signal_aspect_system_unbound";
            }

            definition = StopDefinition;
            return null;
        }

        // Matches by name first, then by code, both ignoring case; Stop falls back to the head
        // entry, which AspectChoices keeps stop-like.
        definition =
            choices.FirstOrDefault(row => row.Name.Equals(word, StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault(row => row.Code.Equals(word, StringComparison.OrdinalIgnoreCase))
            ?? (word.Equals("Stop", StringComparison.OrdinalIgnoreCase) ? choices[0] : null);

        return definition is null ? "signal_aspect_unknown" : null;
    }

    /// <summary>True when a bound route released from this signal's entrance is still held (its phase may conflict).</summary>
    private bool EntranceRouteActive(Guid signal)
    {
        if (!bindings.TryGetValue(signal, out var binding) || binding.MastId is not { } mast)
        {
            return false;
        }

        lock (gate)
        {
            // Reads lastRoutePhases under the evaluation gate, not the aspect gate; callers take
            // it before aspectGate, which avoids holding both locks.
            return lastRoutePhases.Any(pair =>
                SignalRoutePolicy.MayConflict(pair.Value)
                && routes.TryGetValue(pair.Key, out var plan)
                && plan.EntranceMastId == mast
            );
        }
    }

    // ---------------------------------------------------------------
    // Validated state application: aspects, holds, and safety gates
    // ---------------------------------------------------------------

    /// <summary>True when the evaluation evidence holds a route, with a phase that may conflict, entering at the signal's mast.</summary>
    private static bool EntranceRouteActive(
        SignalTopologyBinding binding,
        SignalPhaseEvidence evidence,
        IReadOnlyDictionary<Guid, SignalRoutePlan> plans
    ) =>
        binding.MastId is { } mast
        && evidence.Routes.Values.Any(route =>
            SignalRoutePolicy.MayConflict(route.Phase)
            && plans.TryGetValue(route.RouteId, out var plan)
            && plan.EntranceMastId == mast
        );

    /// <summary>
    /// Overlays the applicable manual or rule aspect over a freshly evaluated
    /// result, replacing its indication with the validated one. Any safety
    /// reason replaces the input with Stop.
    /// </summary>
    private SignalEvaluationState ApplyAspectInputs(
        SignalTopologyBinding binding,
        SignalEvaluationState evaluated,
        SignalAspectInputSnapshot inputs,
        SignalPhaseEvidence evidence,
        IReadOnlySet<Guid> heldSignals,
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks,
        SignalFeedbackSnapshot feedbackInputs,
        FreightTrackProtection freight,
        TrackWorkTrackProtection trackWork,
        ICollection<Guid> droppedManual
    )
    {
        var signal = binding.SignalNodeId;
        // A route held at this mast counts as route control even when the evaluated result did not
        // mark it.
        var routeControlled = evaluated.RouteControlled || EntranceRouteActive(binding, evidence, routes);
        SignalAspectInput input = null;
        // A typed rule input takes precedence over a manual one, and a held route does not drop
        // it.
        if (inputs.Overrides.TryGetValue(signal, out var typed))
        {
            input = typed;
        }
        else if (
            inputs.Manual.TryGetValue(signal, out var manual)
        )
        {
            // A held route owns the indication; the manual entry is removed this
            // evaluation, and the caller publishes that removal with the
            // signal's own release so no snapshot shows the manual aspect
            // without its route.
            if (routeControlled)
            {
                // The manual entry is not applied while a route holds; it is recorded for removal,
                // and the calculated result is returned.
                droppedManual.Add(signal);
            }
            else
            {
                input = manual;
            }
        }

        if (input is null)
        {
            var unmanaged = evaluated with { RouteControlled = routeControlled, Authority = routeControlled ? SignalAspectAuthority.Route : SignalAspectAuthority.Calculated };
            // Imported-logic signals with no input are routed through ImportedUnset rather than
            // showing the calculated result.
            return binding.SignalLogic == SignalLogicKind.Imported
                ? ImportedUnset(binding, unmanaged)
                : unmanaged;
        }

        var failures = SafetyReasons(
            binding,
            evaluated,
            evidence,
            heldSignals.Contains(signal),
            blocks,
            feedbackInputs,
            freight,
            trackWork
        );
        // Any safety reason turns the input into Stop but still records the input and its
        // authority, so the snapshot shows what was asked for and why it was refused.
        if (failures.Count > 0)
        {
            return Retain(Stop(binding, failures, heldSignals.Contains(signal)), evaluated) with { RouteControlled = routeControlled, Authority = input.Source, AspectInput = input };
        }

        // A bound system supplies the speed through its catalogue; without
        // one, only the end-of-signalled-track aspect carries a known speed
        // (zero), and any other stays unknown.
        var systemCode = binding.SystemSelection.ResolvedCode ?? binding.SystemSelection.RequestedCode ?? "";
        // Non-imported signals take the speed from their system catalogue. Without a matching
        // entry, only the end-of-signalled-track code gives 0, and any other aspect gives null.
        // Imported signals use the imported colour table.
        int? maximumSpeed = binding.SignalLogic != SignalLogicKind.Imported
            ? layout.SignalingSystems.Find(systemCode) is { } system
                && system.Aspects.TryGetValue(input.AspectCode, out var definition)
                    ? definition.MaxSpeedMph
            : input.AspectCode.Equals(EndOfSignalledTrackAspect, StringComparison.OrdinalIgnoreCase) ? 0
                : null
            : ImportedMaximum(input.AspectCode);
        var aspect = new SignalCalculationResult(
            input.AspectCode,
            input.AspectName,
            maximumSpeed,
            input.Source == SignalAspectAuthority.Rule ? "signal_aspect_rule_override" : "signal_aspect_manual",
            false,
            input.Source == SignalAspectAuthority.Rule
                ? "automation:" + input.RuleId!.Value.ToString("D")
                : "manual"
        );
        var context = new SignalCalculationContext(
            heldSignals.Contains(signal),
            false,
            false,
            false,
            null,
            false,
            1,
            null
        );
        var indication = SignalIndicationResolver.Map(signal, systemCode, aspect, context, binding.IsAbsolute);
        // The explanation keeps the evaluation that chose the route; only
        // the indication is the operator's, and only while its inputs hold.
        return new SignalEvaluationState(
            indication,
            evaluated.SelectedRelation,
            []
        )
        {
            RuleDecisions = evaluated.RuleDecisions,
            PolicyEvidence = evaluated.PolicyEvidence,
            RouteControlled = routeControlled,
            Authority = input.Source,
            AspectInput = input,
        };
    }

    /// <summary>The immediate safety gates that outrank a stored operator aspect.</summary>
    private List<string> SafetyReasons(
        SignalTopologyBinding binding,
        SignalEvaluationState evaluated,
        SignalPhaseEvidence evidence,
        bool held,
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks,
        SignalFeedbackSnapshot feedbackInputs,
        FreightTrackProtection freight,
        TrackWorkTrackProtection trackWork
    )
    {
        var reasons = new List<string>();
        // Every gate found is collected rather than stopping at the first, so the Stop explains
        // all reasons at once.
        if (held)
        {
            reasons.Add("signal_dispatcher_hold");
        }
        if (evidence.StartupHoldReason is { } startup)
        {
            reasons.Add("signal_startup_hold:" + startup);
        }
        reasons.AddRange(evaluated.HoldReasons.Where(SignalAspectInputs.IsSafetyReason));
        foreach (var relation in binding.Relations)
        {
            // Skips relations whose route criteria are known to be set another way; their blocks
            // do not protect this aspect.
            if (relation.Criteria.Any(criterion => KnownDifferentAlignment(criterion, evidence, feedbackInputs)))
            {
                continue;
            }
            foreach (var criterion in relation.Criteria.Where(row => row.Kind == "Block"))
            {
                // Block criteria whose target is not a Guid cannot be checked and are ignored, not
                // treated as failures.
                if (!Guid.TryParse(criterion.TargetId, out var oppositeBlock))
                {
                    continue;
                }
                if (blocks.TryGetValue(oppositeBlock, out var occupancy) && occupancy.Known && occupancy.Occupied)
                {
                    reasons.Add("signal_block_occupied:" + criterion.TargetId);
                }
                // Freight leases and track work protect their blocks the same
                // as occupancy does.
                if (freight.ProtectedBlockIds.Contains(oppositeBlock))
                {
                    reasons.Add("signal_freight_block_protected:" + criterion.TargetId);
                }
                if (trackWork.ProtectedBlockIds.Contains(oppositeBlock))
                {
                    reasons.Add("signal_track_work_block_protected:" + criterion.TargetId);
                }
            }
            foreach (var turnout in relation.ViaGraphNodeIds)
            {
                if (Guid.TryParse(turnout, out var turnoutNode) && freight.FouledTurnoutNodeIds.Contains(turnoutNode))
                {
                    reasons.Add("signal_freight_turnout_fouled:" + turnout);
                }
            }
        }

        // Removes duplicates with ordinal comparison, so a block named in several relations is
        // reported once.
        return reasons.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Block-section signals only automatic operation drives.</summary>
    internal FrozenSet<Guid> AutomaticBlockSignals => automaticSignals ??= FindAutomaticSignals();

    /// <summary>True when the signal is a block-section signal automatic operation drives.</summary>
    internal bool IsAutomaticBlockSignal(Guid signal) => AutomaticBlockSignals.Contains(signal);

    /// <summary>Block-section signals: internal or virtual masts only.</summary>
    private FrozenSet<Guid> FindAutomaticSignals()
    {
        var found = new HashSet<Guid>();
        foreach (var binding in bindings.Values)
        {
            // Only signals on internal or virtual masts count; a mast that cannot be resolved
            // excludes the signal.
            if (identities.MastOf(binding.SignalNodeId) is { } mast && (mast.IsInternal || mast.IsVirtual))
            {
                found.Add(binding.SignalNodeId);
            }
        }

        return found.ToFrozenSet();
    }

    /// <summary>Adds the automatic-operation failures for one relation: out-of-service blocks, reservations beyond the movement, and conflicting path holds.</summary>
    private void AddAutomaticFailures(
        List<string> failures,
        SignalTopologyBinding binding,
        SignalRelation relation,
        FrozenSet<Guid> blockIds,
        int touching,
        int movement,
        SignalPhaseEvidence evidence
    )
    {
        // A withdrawn block cannot be entered whatever the occupancy or the
        // touching claims say.
        outOfServiceBlocks ??= layout
            .Blocks.Select(block => block.BlockId)
            .Where(block => NativeBlockExitVerdicts.IsOutOfService(layout, block))
            .ToFrozenSet();
        foreach (var criterion in relation.Criteria)
        {
            if (
                criterion.Kind == "Block"
                && Guid.TryParse(criterion.TargetId, out var block)
                && outOfServiceBlocks.Contains(block)
            )
            {
                failures.Add("signal_block_out_of_service:" + criterion.TargetId);
            }
        }

        // A touching count above the movement's own count means something beyond this movement
        // holds the section.
        if (touching > movement)
        {
            failures.Add(BlockReservedReason);
        }

        // An active path hold on a block of the protected section is a
        // conflicting reservation.
        if (evidence.Interlocking is not { PathHolds.Count: > 0 } tables)
        {
            return;
        }

        var approach = ApproachBlocks(binding, relation);
        foreach (var hold in tables.PathHolds.Values)
        {
            if (!hold.Blocks.Overlaps(blockIds))
            {
                continue;
            }
            // A hold that also covers the approach is skipped here, even if it overlaps the
            // protected blocks.
            if (hold.Blocks.Overlaps(approach))
            {
                // Approach sharing is route selection's enforcement point,
                // not the entering gate's.
                continue;
            }
            foreach (var criterion in relation.Criteria)
            {
                if (criterion.Kind == "Block" && Guid.TryParse(criterion.TargetId, out var block) && hold.Blocks.Contains(block))
                {
                    failures.Add("signal_block_reserved:" + criterion.TargetId);
                }
            }
        }
    }

    /// <summary>The approach blocks behind the signal, memoised per signal node and entry edge.</summary>
    private FrozenSet<Guid> ApproachBlocks(SignalTopologyBinding binding, SignalRelation relation)
    {
        var signalNode = binding.GraphNodeId ?? binding.SignalNodeId;
        // The first via edge identifies the entry; an absent or unparseable edge uses Guid.Empty
        // as the key, so all such relations share one cached walk.
        Guid entryEdge =
            relation.ViaGraphEdgeIds.Count > 0
            && Guid.TryParse(relation.ViaGraphEdgeIds[0], out var edge)
                ? edge
                : Guid.Empty;
        // GetOrAdd can run the walk more than once under contention; only one result is kept.
        return approachBlocks.GetOrAdd((signalNode, entryEdge), key => WalkBack(key.Item1, key.Item2));
    }
}
