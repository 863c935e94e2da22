/*
 * Advances signal evaluation by one simulation tick. It gathers holds, aspect inputs, sensor
 * feedback and occupancy, calculates new signal rows, and builds a SignalEvaluationTick listing
 * the rows that changed. Each evidence source that carries a snapshot is checked after calculation
 * and then wraps publication. The engine's stored fields are replaced only in the innermost step.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class SignalEvaluationEngine
{
    public SignalEvaluationTick Update(SimulationTickContext context, SignalPhaseEvidence evidence)
    {
        var turnoutSnapshot = evidence.PoweredTurnouts;
        // Without a powered turnout snapshot there is nothing to keep current, so evaluation runs
        // directly.
        return turnoutSnapshot is null
            ? UpdateUnlocked()
            : turnoutSnapshot.Source.UseCurrentSnapshot(turnoutSnapshot, UpdateUnlocked);

        SignalEvaluationTick UpdateUnlocked()
        {
            var sequence = context.TickSequence.Value;
            // A repeated sequence returns the stored tick, so calling twice for one tick neither
            // recalculates nor republishes.
            if (lastTick?.TickSequence == sequence)
                return lastTick;
            // Example: with the last tick at 7, sequence 8 proceeds and 9 throws; before any tick
            // only initialTick + 1 is accepted, and checked throws rather than wrapping on
            // overflow.
            if (sequence != checked((lastTick?.TickSequence ?? initialTick) + 1))
                throw new InvalidDataException("Signal tick sequence is not consecutive.");
            var ownedHolds = Holds.Snapshot();
            var aspects = CaptureAspectInputs();
            var droppedManual = new List<Guid>();
            // OfType drops device and movable inputs that are not SensorInputKey.
            var inputs = feedback.CaptureForSignals(
                sensors.Values.SelectMany(addresses => addresses),
                evidence.Devices.Values.Select(d => d.Input)
                    .Concat(evidence.Movables.Values.Select(d => d.Input))
                    .OfType<SensorInputKey>());
            var occupancySnapshot = occupancy.CaptureForSignals(sequence, inputs);
            var previous = states;
            var rows = CalculateRows(
                context,
                evidence,
                ownedHolds,
                inputs,
                occupancySnapshot.Contacts,
                occupancySnapshot.Blocks,
                occupancySnapshot.FreightProtection,
                occupancySnapshot.TrackWorkProtection,
                previous,
                aspects,
                droppedManual
            );
            // These checks follow the calculation, so evidence that went stale meanwhile aborts
            // the update before anything is published.
            context.ThrowIfSchedulingStale();
            evidence.ManualTurnouts?.Source.RequireSnapshotCurrent(evidence.ManualTurnouts);
            evidence.Interlocking?.Source.RequireSnapshotCurrent(evidence.Interlocking);
            // Indexing previous requires every calculated row key to already exist in the prior
            // states.
            var changes = rows.Where(p => !Same(previous[p.Key], p.Value)).OrderBy(p => p.Key)
                .Select(p => new SignalEvaluationChange(previous[p.Key], p.Value)).ToArray();
            var publishedStates = rows.ToFrozenDictionary();
            var tick = new SignalEvaluationTick(
                layout.LayoutId,
                RuntimeEpoch,
                sequence,
                scope,
                inputs.InputEpochs,
                publishedStates,
                Array.AsReadOnly(changes))
            {
                ManualTurnouts = evidence.ManualTurnouts,
                Interlocking = evidence.Interlocking,
                PoweredTurnouts = evidence.PoweredTurnouts,
                OwnedHolds = ownedHolds,
                NativeDirections = evidence.NativeDirections
            };
            var outputProof = new NativeOutputEvidence(
                    tick,
                    inputs,
                    occupancySnapshot
                ) { AspectRevision = aspects.Revision };
            var routePhases = evidence.Routes
                .ToFrozenDictionary(pair => pair.Key, pair => pair.Value.Phase);
            // Publication nests powered turnouts, then holds, then interlocking, so each source's
            // publish step encloses the ones after it.
            return evidence.PoweredTurnouts is null
                ? PublishHoldsUnlocked()
                : evidence.PoweredTurnouts.Source.PublishWhileCurrent(
                    evidence.PoweredTurnouts,
                    PublishHoldsUnlocked);

            SignalEvaluationTick PublishHoldsUnlocked()
            {
                return Holds.PublishWhileCurrent(ownedHolds, PublishUnlocked);
            }

            SignalEvaluationTick PublishUnlocked()
            {
                evidence.Interlocking?.Source.RequireSnapshotCurrent(evidence.Interlocking);
                return evidence.Interlocking is null ? PublishRowsUnlocked() :
                    evidence.Interlocking.Source.PublishDispatcherSnapshot(
                        evidence.Interlocking,
                        PublishRowsUnlocked);
            }

            SignalEvaluationTick PublishRowsUnlocked()
            {
                // Fields change only here, so a wrapper that throws before invoking its callback
                // leaves the previous tick and states in place.
                states = publishedStates;
                lastTick = tick;
                nativeOutputEvidence = outputProof;
                lastRoutePhases = routePhases;
                // Manual aspects gathered during calculation are dropped only after the new rows
                // are stored.
                DropManualAspects(droppedManual, aspects);
                return tick;
            }
        }
    }
}
