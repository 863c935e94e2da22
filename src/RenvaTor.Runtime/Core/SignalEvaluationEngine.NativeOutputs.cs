/*
 * Computes native signal aspects from one consistent capture of turnout authority, holds, feedback
 * and occupancy, and only lets those aspects reach hardware after the same observations are
 * checked again. Preview and tick-begin run the same capture: inside the manual-turnout snapshot
 * when one is present, then inside the holds snapshot. They calculate rows against the previous
 * states and tick, freeze them, register the preview and require it to be current. Writing opens
 * manual-turnout, powered-turnout, observation, hold and interlocking scopes in a fixed order. The
 * write delegate runs inside all of them, and only when the tick carries hold evidence and none of
 * its recorded observations has changed.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using NCrontab;

namespace RenvaTor.Runtime.Core;

internal sealed partial class SignalEvaluationEngine
{
    /// <summary>
    /// Holds what a write is checked against: the tick plus the feedback and occupancy it was
    /// computed from; WriteNativeSignalOutputs fills AspectRevision from the tick sequence.
    /// </summary>
    private sealed record NativeOutputEvidence(
        SignalEvaluationTick Tick,
        SignalFeedbackSnapshot Feedback,
        BlockOccupancySnapshot Occupancy)
    {
        internal long AspectRevision { get; init; }
    };

    private readonly partial record struct ImportedSourceCell;

    /// <summary>
    /// Pairs a directional route view with its signal relations and the ids of opposing masts.
    /// </summary>
    private sealed record NativeCoverage(
        SignalRouteDirectionalView View,
        IReadOnlySet<SignalRelation> Relations,
        System.Collections.Immutable.ImmutableHashSet<Guid> OpposingMasts);

    /// <summary>
    /// Returns a non-mutating native-signal aspect preview. Required
    /// observations are captured under the current manual-turnout and hold
    /// snapshots, and the preview is re-validated before it is returned; it
    /// never commits output or timer state.
    /// </summary>
    internal NativeSignalDirectionPreview PreviewNativeSignalDirection(
        SignalPhaseEvidence evidence,
        SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // With no manual-turnout evidence the read runs directly; otherwise it runs inside that
        // source's current snapshot, tying the whole read to one manual-turnout state.
        var manual = evidence.ManualTurnouts;
        return manual is null
            ? NativeSignalDirectionRead()
            : manual.Source.UseCurrentSnapshot(
                manual,
                NativeSignalDirectionRead);

        NativeSignalDirectionPreview NativeSignalDirectionRead()
        {
            // The same holds snapshot is handed to both PublishWhileCurrent and CalculateRows, so
            // rows are computed against the hold state being published.
            var holds = Holds.Snapshot();
            return Holds.PublishWhileCurrent(holds, () =>
            {
                // Feedback is captured first because the occupancy capture for this tick sequence
                // is derived from it.
                var feedback = CaptureNativeInputs(evidence);
                var occupancyProof = occupancy.CaptureForSignals(
                    context.TickSequence.Value,
                    feedback);
                // states and lastTick are read once into locals, so the rows and the preview both
                // refer to the same previous state.
                var previous = states;
                var previousTick = lastTick;
                // Occupancy is passed as its separate parts; the new empty list is not kept after
                // the call.
                var rows = CalculateRows(
                    context,
                    evidence,
                    holds,
                    feedback,
                    occupancyProof.Contacts,
                    occupancyProof.Blocks,
                    occupancyProof.FreightProtection,
                    occupancyProof.TrackWorkProtection,
                    previous,
                    CaptureAspectInputs(),
                    new List<Guid>());
                // Freezing gives the preview a row table that cannot be altered afterwards.
                var frozen = rows.ToFrozenDictionary();
                var preview = new NativeSignalDirectionPreview(
                    this,
                    context.TickSequence.Value,
                    evidence,
                    previousTick,
                    previous,
                    frozen,
                    holds,
                    feedback,
                    occupancyProof);
                // The preview is registered with the engine, and the currency check is the last
                // step before it is returned.
                nativePreviews.Add(preview, new object());
                RequireNativePreviewCurrent(preview, context);
                return preview;
            });
        }
    }

    internal HardwareWriteResult WriteNativeSignalOutputs(
        SignalEvaluationTick tick,
        Func<HardwareWriteResult> write)
    {
        // The proof copies the tick's own feedback and occupancy, so verifyObservations compares
        // live inputs against exactly what the aspects were computed from.
        NativeOutputEvidence proof = new(
            tick,
            tick.Feedback,
            tick.Occupancy)
        {
            AspectRevision = tick.TickSequence
        };

        // Innermost stage: refuses when the tick owns no hold evidence, otherwise writes while
        // those holds are current, inside the interlocking dispatcher snapshot when the tick
        // carries one.
        HardwareWriteResult writeAfterProof()
        {
            var ownedHolds = tick.OwnedHolds;
            if (ownedHolds is null) return HardwareWriteResult.Refuse("signal_output_hold_evidence_missing");
            return Holds.WriteNativeSignalWhileCurrent(ownedHolds, () =>
            {
                var interlocking = tick.Interlocking;
                if (interlocking is null) return write();
                // Interlocking taking turnouts between this final seal and HAL
                // ownership would present different route hardware than proven.
                return interlocking.Source.PublishDispatcherSnapshot(interlocking, write);
            });
        }

        HardwareWriteResult sealManualAuthority()
        {
            var manualTurnoutBarrier = tick.ManualTurnouts;
            if (manualTurnoutBarrier is null) return sealPoweredAuthority();
            // Hold the manual-turnout authority while sealing/writing so a
            // turnout change cannot invalidate the completed signal proof.
            return manualTurnoutBarrier.Source.UseCurrentSnapshot(manualTurnoutBarrier, sealPoweredAuthority);
        }

        // Without powered-turnout evidence this goes straight to verification; otherwise
        // verification runs inside the powered-turnout snapshot.
        HardwareWriteResult sealPoweredAuthority()
        {
            var poweredTurnouts = tick.PoweredTurnouts;
            if (poweredTurnouts is null) return verifyObservations();
            return poweredTurnouts.Source.UseCurrentSnapshot(poweredTurnouts, verifyObservations);
        }

        // Opens the occupancy route view and the current readings for exactly the feedback keys
        // recorded in the proof, then compares them.
        HardwareWriteResult verifyObservations()
        {
            return occupancy.UseCurrentRouteView(view =>
                feedback.UseCurrentReadings(proof.Feedback.Readings.Keys, readings =>
                {
                    // Any difference refuses the write: a missing or different reading, a changed
                    // input epoch (each recaptured on its own), a recorded block that is gone or
                    // changed known, occupied or epoch, or changed freight or track-work
                    // protection. Example: a block recorded occupied at epoch 7 and now reporting
                    // epoch 8 refuses, even while still occupied.
                    bool changed =
                        proof.Feedback.Readings.Any(pair =>
                            !readings.TryGetValue(pair.Key, out var reading) || reading != pair.Value) ||
                        proof.Feedback.InputEpochs.Any(pair =>
                            feedback.CaptureForSignals([], [pair.Key]).InputEpochs[pair.Key] != pair.Value) ||
                        proof.Occupancy.Blocks.Any(pair =>
                            !view.Blocks.TryGetValue(pair.Key, out var block) ||
                            block.Known != pair.Value.Known ||
                            block.Occupied != pair.Value.Occupied ||
                            block.InputEpoch != pair.Value.InputEpoch) ||
                        proof.Occupancy.FreightProtection != view.FreightProtection ||
                        proof.Occupancy.TrackWorkProtection != view.TrackWorkProtection;
                    if (changed) return HardwareWriteResult.Refuse("signal_output_observation_changed");

                    // After verification, powered turnouts are also published while current, so
                    // the write runs with both the snapshot and the publish scope held.
                    var poweredTurnouts = tick.PoweredTurnouts;
                    if (poweredTurnouts is null) return writeAfterProof();
                    return poweredTurnouts.Source.PublishWhileCurrent(
                        poweredTurnouts,
                        writeAfterProof);
                }));
        }

        // Scopes open outermost first: manual turnouts, powered turnouts, observations, then holds
        // and interlocking.
        return sealManualAuthority();
    }

    /// <summary>
    /// Runs the same capture and calculation as PreviewNativeSignalDirection, but hands back the
    /// tick carried by the preview.
    /// </summary>
    internal SignalEvaluationTick BeginNativeSignalTick(
        SignalPhaseEvidence evidence,
        SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var manual = evidence.ManualTurnouts;
        return manual is null
            ? NativeSignalTickRead()
            : manual.Source.UseCurrentSnapshot(manual, NativeSignalTickRead);

        SignalEvaluationTick NativeSignalTickRead()
        {
            var holds = Holds.Snapshot();
            return Holds.PublishWhileCurrent(holds, () =>
            {
                var feedback = CaptureNativeInputs(evidence);
                var occupancyProof = occupancy.CaptureForSignals(
                    context.TickSequence.Value,
                    feedback);
                var previous = states;
                var previousTick = lastTick;
                var rows = CalculateRows(
                    context,
                    evidence,
                    holds,
                    feedback,
                    occupancyProof.Contacts,
                    occupancyProof.Blocks,
                    occupancyProof.FreightProtection,
                    occupancyProof.TrackWorkProtection,
                    previous,
                    CaptureAspectInputs(),
                    new List<Guid>());
                var frozen = rows.ToFrozenDictionary();
                var preview = new NativeSignalDirectionPreview(
                    this,
                    context.TickSequence.Value,
                    evidence,
                    previousTick,
                    previous,
                    frozen,
                    holds,
                    feedback,
                    occupancyProof);
                nativePreviews.Add(preview, new object());
                RequireNativePreviewCurrent(preview, context);
                // The preview stays registered with the engine; the caller gets only its Tick.
                return preview.Tick;
            });
        }
    }

}
