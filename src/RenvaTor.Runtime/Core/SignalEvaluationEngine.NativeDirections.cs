/*
 * Builds and checks the native signal-direction contexts and previews for the signal evaluation
 * engine, and gates native hardware writes. Everything that touches shared state runs under the
 * engine's gate lock. CreateNativeDirectionContext turns native coverage plus an interlocking
 * snapshot into immutable mast sets. It registers the context and records the snapshot's source as
 * the route owner. Previews and later checks re-verify tick, scope, epoch, registered context and
 * captured inputs, throwing the shared direction-changed exception on any mismatch. FencePrevious
 * forces governed but unpermitted masts to Stop, while WriteNativeSignalWhileCurrent returns
 * refusal codes instead of throwing.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

internal sealed partial class SignalEvaluationEngine
{
    /// <summary>
    /// Returns null when there is no native coverage. Otherwise it throws if the snapshot is from
    /// another epoch or layout, is inactive, or comes from a source other than the recorded owner.
    /// It also throws if a selected entry's key differs from its view's SourceRouteId or the view
    /// is not covered, or if a blocked source has no coverage or is also selected. For example,
    /// mapping route A to a view whose SourceRouteId is B throws.
    /// </summary>
    internal NativeSignalDirectionContext CreateNativeDirectionContext(
        InterlockingRouteSnapshot interlocking,
        IReadOnlyDictionary<Guid, SignalRouteViewKey> selected,
        IReadOnlySet<Guid> blockedSources = null)
    {
        lock (gate)
        {
            if (nativeCoverage.Count is 0) return null;
            if (interlocking.RuntimeEpoch != RuntimeEpoch
                || interlocking.LayoutId != layout.LayoutId
                || !interlocking.Active
                || (!ReferenceEquals(nativeRouteOwner, null) && !ReferenceEquals(nativeRouteOwner, interlocking.Source))
                || selected.Any(row => row.Key != row.Value.SourceRouteId || !nativeCoverage.ContainsKey(row.Value))
                || blockedSources?.Any(id => !nativeCoverage.Keys.Any(key => key.SourceRouteId == id)
                    || selected.ContainsKey(id)) is true)
                throw NativeDirectionChanged();
            // Check the source inside the signal-runtime critical region so a
            // concurrent interlocking transition cannot poison the cached owner
            // from outside this lock or be ownership-checked against a new owner.
            interlocking.Source.RequireSnapshotCurrent(interlocking);
            // Builders collect the results per source route and are frozen only once every source
            // has been processed.
            var chosen = ImmutableDictionary.CreateBuilder<Guid, SignalRouteViewKey>();
            var relations = ImmutableDictionary.CreateBuilder<Guid, IReadOnlySet<SignalRelation>>();
            var permitted = ImmutableHashSet.CreateBuilder<Guid>();
            var relevant = ImmutableHashSet.CreateBuilder<Guid>();
            var opposing = ImmutableHashSet.CreateBuilder<Guid>();
            var selectedOpposing = ImmutableHashSet.CreateBuilder<Guid>();
            // Each covered source route is visited once, even when coverage holds both selected
            // and unselected views for it.
            foreach (var source in nativeCoverage.Keys.Select(row => row.SourceRouteId).Distinct())
            {
                var phase = interlocking.Claims[source].Phase;
                var relevantPhase = phase is SignalRoutePhase.Locked or SignalRoutePhase.Proved;
                // Sources that are neither Locked nor Proved take no part unless the caller
                // explicitly blocked them.
                if (!relevantPhase && blockedSources?.Contains(source) is not true) continue;
                // For a selected or blocked source, the gate and terminal masts of every coverage
                // view of that source become permitted, not just the chosen view's.
                if (selected.TryGetValue(source, out var key) || blockedSources?.Contains(source) is true)
                {
                    foreach (var row in nativeCoverage.Where(row => row.Key.SourceRouteId == source))
                    {
                        permitted.UnionWith(row.Value.View.Gates.Select(gate => mastKeys[gate.MastId]));
                        permitted.UnionWith(row.Value.View.TerminalMasts.Keys.Select(mast => mastKeys[mast]));
                    }
                    // Only a selected source contributes a chosen view and relevant masts. A
                    // source that is only blocked is recorded with an empty relation set.
                    if (selected.ContainsKey(source))
                    {
                        var coverage = nativeCoverage[key];
                        chosen.Add(source, key);
                        relations.Add(source, coverage.Relations);
                        relevant.UnionWith(coverage.View.Gates.Select(gate => mastKeys[gate.MastId]));
                        relevant.UnionWith(coverage.View.TerminalMasts.Keys.Select(mast => mastKeys[mast]));
                    }
                    else relations.Add(source, FrozenSet<SignalRelation>.Empty);
                }
                else if (nativeCoverage.TryGetValue(new(source, false), out var unselected))
                {
                    // For an active but unselected source, the unselected view's relations are
                    // merged with the route's general coverage into one de-duplicated set, and its
                    // opposing masts are kept for the later control check.
                    relations.Add(source, routeCoverage[source].Concat(unselected.Relations).ToFrozenSet());
                    selectedOpposing.UnionWith(unselected.OpposingMasts);
                }
            }
            // The opposing set starts as every permitted mast and grows from the relations of
            // unchosen sources.
            opposing.UnionWith(permitted);
            // A mast counts as controlled when it is the source mast of any relation covered by a
            // Locked or Proved claim.
            var controls = interlocking.Claims
                .Where(row => row.Value.Phase is SignalRoutePhase.Locked or SignalRoutePhase.Proved)
                .SelectMany(row => routeCoverage[row.Key])
                .Select(relation => mastKeys[Guid.Parse(relation.SourceMastId)])
                .ToHashSet();
            // Guide-board nodes reached through relations of unchosen sources oppose, unless an
            // active claim already controls them.
            foreach (var relation in relations.Where(row => !chosen.ContainsKey(row.Key)).SelectMany(row => row.Value))
                if (nativeRelationNodes.TryGetValue(relation, out var guideBoard) && !controls.Contains(guideBoard))
                    opposing.Add(guideBoard);
            // Opposing masts of unselected views survive only if uncontrolled. Those then become
            // both permitted and opposing and are removed from relevant. Example: {M1, M2} with M2
            // controlled leaves only M1, which leaves relevant.
            selectedOpposing.ExceptWith(controls);
            permitted.UnionWith(selectedOpposing);
            opposing.UnionWith(selectedOpposing);
            relevant.ExceptWith(selectedOpposing);
            var context = new NativeSignalDirectionContext(
                this, nativeCoverageRevision, interlocking,
                chosen.ToImmutable(), relations.ToImmutable(), permitted.ToImmutable(),
                relevant.ToImmutable(), opposing.ToImmutable(),
                (blockedSources ?? FrozenSet<Guid>.Empty).ToImmutableHashSet());
            // Recording the owner makes later contexts from a different interlocking source fail
            // the ownership check above and in RequireNativeContext.
            nativeRouteOwner = interlocking.Source;
            // Registration is what RequireNativeContext looks up, so a context not built here is
            // rejected.
            nativeContexts.Add(context, new());
            return context;
        }
    }

    /// <summary>
    /// A mast uses its native binding only when the given context lists it as directional. A null
    /// context always selects the ordinary binding.
    /// </summary>
    internal SignalTopologyBinding BindingFor(Guid node, NativeSignalDirectionContext context)
    {
        lock (gate)
            return context?.DirectionalMasts.Contains(node) is true
                ? nativeBindings[node]
                : bindings[node];
    }

    /// <summary>
    /// The tick must directly follow the last evaluated tick, or initialTick when none exists, with
    /// the fixed clock period. The evidence must match epoch, scope and tick and carry no
    /// powered-turnout snapshot, or the call throws.
    /// </summary>
    internal NativeSignalDirectionPreview PreviewNativeDirections(
        SimulationTickContext context,
        SignalPhaseEvidence evidence)
    {
        // Checked before taking the gate so a stale schedule fails without contending for the
        // lock.
        context.ThrowIfSchedulingStale();
        lock (gate)
        {
            if (ReferenceEquals(evidence.NativeDirections, null)
                || context.ExecutionScope != scope
                || context.TickSequence != (lastTick?.TickSequence ?? initialTick) + 1
                || context.Delta != FixedStepClock.Period
                || evidence.RuntimeEpoch != RuntimeEpoch
                || evidence.Scope != scope
                || evidence.TickSequence != context.TickSequence
                || evidence.PoweredTurnouts is not null)
                throw NativeDirectionChanged();
            RequireNativeContext(evidence.NativeDirections, evidence.Interlocking);
            // Holds, inputs, occupancy and rows are captured while the interlocking snapshot is
            // held current, so the preview rests on one consistent set of evidence.
            return evidence.Interlocking.Source.UseCurrentSnapshot(
                evidence.Interlocking,
                () => PreviewNativeSignalDirection(evidence, context));
        }
    }

    /// <summary>
    /// Confirms that nothing has moved since the preview was made. The preview must be registered
    /// and for this tick, and the engine's states and last tick must still be the same instances.
    /// Every snapshot must still be current, and freshly captured inputs and block occupancy must
    /// equal the preview's by value.
    /// </summary>
    internal void RequireNativePreviewCurrent(
        NativeSignalDirectionPreview preview,
        SimulationTickContext context)
    {
        context.ThrowIfSchedulingStale();
        lock (gate)
        {
            if (!ReferenceEquals(preview.Owner, this)
                || !nativePreviews.TryGetValue(preview, out _)
                || context.ExecutionScope != scope
                || context.TickSequence != preview.TickSequence
                || context.Delta != FixedStepClock.Period
                || !ReferenceEquals(states, preview.PreviousStates)
                || !ReferenceEquals(lastTick, preview.PreviousTick))
                throw NativeDirectionChanged();
            RequireNativeContext(
                preview.Evidence.NativeDirections,
                preview.Evidence.Interlocking);
            preview.Evidence.Interlocking.Source.RequireSnapshotCurrent(preview.Evidence.Interlocking);
            // Manual turnout evidence is optional and is only checked when present.
            var manual = preview.Evidence.ManualTurnouts;
            if (manual is not null) manual.Source.RequireSnapshotCurrent(manual);
            Holds.RequireSnapshotCurrent(preview.Holds);
            var inputs = CaptureNativeInputs(preview.Evidence);
            var blocks = occupancy.CaptureForSignals(preview.TickSequence, inputs);
            // Any difference in input epochs, readings, blocks or either protection flag
            // invalidates the preview.
            if (!SameDictionary(inputs.InputEpochs, preview.Inputs.InputEpochs)
                || !SameDictionary(inputs.Readings, preview.Inputs.Readings)
                || !SameDictionary(blocks.Blocks, preview.Blocks.Blocks)
                || blocks.FreightProtection != preview.Blocks.FreightProtection
                || blocks.TrackWorkProtection != preview.Blocks.TrackWorkProtection)
                throw NativeDirectionChanged();
        }
    }

    /// <summary>
    /// Captures feedback for every configured sensor address plus each device and movable input
    /// that is a sensor key.
    /// </summary>
    private SignalFeedbackSnapshot CaptureNativeInputs(SignalPhaseEvidence evidence)
        => feedback.CaptureForSignals(sensors.Values.SelectMany(addresses => addresses),
            evidence.Devices.Values.Select(row => row.Input).Concat(
                evidence.Movables.Values.Select(row => row.Input)).OfType<SensorInputKey>());

    /// <summary>
    /// A null context is accepted only while there is no native coverage. A non-null one must be
    /// this engine's, registered, on the current coverage revision, bound to the same snapshot
    /// instance, and owned by that snapshot's source.
    /// </summary>
    private void RequireNativeContext(
        NativeSignalDirectionContext directions,
        InterlockingRouteSnapshot interlocking)
    {
        if (ReferenceEquals(directions, null))
        {
            if (nativeCoverage.Count > 0) throw NativeDirectionChanged();
            return;
        }
        if (!ReferenceEquals(directions.Owner, this)
            || !nativeContexts.TryGetValue(directions, out _)
            || directions.CoverageRevision != nativeCoverageRevision
            || !ReferenceEquals(directions.Interlocking, interlocking)
            || !ReferenceEquals(nativeRouteOwner, interlocking?.Source))
            throw NativeDirectionChanged();
    }

    /// <summary>
    /// Compares two contexts by value: owner, revision, selection and the four mast and source
    /// sets. Relations and interlocking snapshots are not compared. Two nulls are equal, and null
    /// never equals a non-null.
    /// </summary>
    private static bool SameNativeContext(
        NativeSignalDirectionContext left,
        NativeSignalDirectionContext right)
    {
        if (left is not null)
            return right is not null && left.Owner == right.Owner
                && left.CoverageRevision == right.CoverageRevision
                && SameDictionary(left.Selected, right.Selected)
                && left.PermittedMasts.SetEquals(right.PermittedMasts)
                && left.DirectionalMasts.SetEquals(right.DirectionalMasts)
                && left.GovernedMasts.SetEquals(right.GovernedMasts)
                && left.BlockedSources.SetEquals(right.BlockedSources);
        return right is null;
    }

    /// <summary>
    /// Without a context the previous states are returned as is. With one, a new dictionary holds
    /// each state passed through FenceDirection.
    /// </summary>
    private IReadOnlyDictionary<Guid, SignalEvaluationState> FencePrevious(
        IReadOnlyDictionary<Guid, SignalEvaluationState> previous,
        NativeSignalDirectionContext directions)
    {
        if (!ReferenceEquals(directions, null))
            return previous.ToDictionary(
                row => row.Key,
                row => FenceDirection(bindings[row.Key], row.Value, directions));
        return previous;
    }

    /// <summary>
    /// Leaves the state untouched unless the mast is governed and not permitted. In that case the
    /// result is Stop with the restriction reason added once, the previous held flag kept, and the
    /// listed fields copied over from the previous state.
    /// </summary>
    private SignalEvaluationState FenceDirection(
        SignalTopologyBinding binding,
        SignalEvaluationState state,
        NativeSignalDirectionContext directions)
    {
        if (ReferenceEquals(directions, null)
            || !directions.GovernedMasts.Contains(binding.SignalNodeId)
            || directions.PermittedMasts.Contains(binding.SignalNodeId)) return state;
        return Stop(binding, state.HoldReasons
            .Append("signal_native_direction_restricted").Distinct(StringComparer.Ordinal)
            .ToArray(), state.Indication.IsHeld) with
        {
            RuleDecisions = state.RuleDecisions,
            OwnedHolds = state.OwnedHolds,
            PolicyEvidence = state.PolicyEvidence,
            Authority = state.Authority,
            AspectInput = state.AspectInput,
            RouteControlled = state.RouteControlled,
        };
    }

    /// <summary>
    /// With equal counts and every left entry found in right under the default comparer, both
    /// dictionaries hold the same entries.
    /// </summary>
    private static bool SameDictionary<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue> left,
        IReadOnlyDictionary<TKey, TValue> right)
        => left.Count == right.Count && left.All(row =>
            right.TryGetValue(row.Key, out var other)
            && EqualityComparer<TValue>.Default.Equals(row.Value, other));

    /// <summary>
    /// Every native direction validation failure surfaces as this single error code.
    /// </summary>
    private static InvalidDataException NativeDirectionChanged()
        => new("simulation_signal_direction_changed");

    /// <summary>
    /// True only for the exact layout instance this engine holds, and only when directional masts
    /// are not in use.
    /// </summary>
    internal bool UsesNativeOutputDefinition(LayoutRuntimeDefinition definition)
        => ReferenceEquals(layout, definition) && !nativeDirectionalMasts;

    /// <summary>
    /// Writes only if this tick is still the latest, the output proof belongs to it, and the
    /// signal's state is the very instance the caller computed. Failures return a refusal reason
    /// rather than throwing.
    /// </summary>
    internal HardwareWriteResult WriteNativeSignalWhileCurrent(
        SignalEvaluationTick tick,
        Guid signalNodeId,
        SignalEvaluationState expected,
        bool steadyDanger,
        Func<HardwareWriteResult> write)
    {
        lock (gate)
        {
            if (nativeDirectionalMasts || !ReferenceEquals(lastTick, tick)
                || nativeOutputEvidence is not { } proof
                || !ReferenceEquals(proof.Tick, tick)
                || !tick.Signals.TryGetValue(signalNodeId, out var current)
                || !ReferenceEquals(current, expected))
                return HardwareWriteResult.Refuse("signal_output_calculation_stale");
            // A steady-Danger target is power-balance-gated before this path
            // is reached. It deliberately does not compare signal-aspect inputs
            // against an older native preview: unrelated occupancy or command
            // updates must remain able to strengthen a merely held stop.
            if (steadyDanger) return write();
            // A non-danger write also needs the aspect inputs to be at the revision recorded in
            // the proof.
            if (CaptureAspectInputs().Revision != proof.AspectRevision)
                return HardwareWriteResult.Refuse("signal_output_aspect_input_changed");
            try
            {
                var interlocking = tick.Interlocking;
                // With no interlocking evidence the write runs directly. Otherwise it runs while
                // the snapshot is held current.
                return interlocking is null
                    ? write()
                    : interlocking.Source.UseCurrentSnapshot(
                        interlocking,
                        write);
            }
            catch (InvalidOperationException)
            {
                return HardwareWriteResult.Refuse("signal_output_evidence_changed");
            }
            catch (InvalidDataException)
            {
                return HardwareWriteResult.Refuse("signal_output_evidence_changed");
            }
        }
    }

    /// <summary>
    /// The final argument is int.MaxValue, far above the 0 to 3 range given to the imported
    /// colours.
    /// </summary>
    private static readonly SignalAspectDefinition StopDefinition =
        new("R", "Stop", 0, "Rule 292", int.MaxValue);
    private static readonly SignalAspectDefinition ImportedRedDefinition = new("R", "Red", 0, null, 3);
    internal static readonly ImmutableArray<SignalAspectDefinition> ImportedColourAspects =
        ImmutableCollectionsMarshal.AsImmutableArray([
            ImportedRedDefinition,
            new("W", "White", null, null, 2),
            new("Y", "Yellow", null, null, 1),
            new("G", "Green", null, null, 0)]);
    /// <summary>
    /// Lookup ignores case, so the code "r" finds the Red definition.
    /// </summary>
    private static readonly FrozenDictionary<string, SignalAspectDefinition> ImportedByCode =
        ImportedColourAspects.ToFrozenDictionary(
            row => row.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yields null when there are no values, the target is not a Guid, or the Guid is absent. For
    /// example, "abc" gives null, while a listed Guid gives its stored bool.
    /// </summary>
    internal static bool? BooleanRelationOperand(
        IReadOnlyDictionary<Guid, bool> values, string target)
        => values is not null
            && Guid.TryParse(target, out var id)
            && values.TryGetValue(id, out var value)
                ? value
                : null;

    private sealed record LegacySelfAspect(
        Guid Node,
        Guid Mast,
        string Aspect,
        string RuleName);

    private readonly partial record struct ImportedSourceCell(
        RuntimePanelCell Cell,
        uint Uid,
        int StateCount,
        bool Eligible);
}
