/*
 * Builds the end-of-session reports for a physical layout and handles episode and formation
 * changes for the same owner. For each selected train, every decoder target gets a stop outcome.
 * The outcome comes from a contested end-stop measurement, an accepted stop command, the
 * hardware's motion state or a refusal. Each one becomes an operator-facing item plus a per-train
 * outcome, and signal heads whose Stop failed add their own items. ApplyEndOutcome writes a
 * train's outcome back onto its control. ComposeReleaseReport merges the session-end items with
 * hosted cab release failures. Episode and formation changes take the mutation semaphore, the gate
 * and the worldObservation semaphore in that order, and re-check state after each await.
 */
using System.Collections.Immutable;
using System.IO;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // Stations that could not be reached and so feared the worst, including the
    // train whose command was still on its network.
    private EndOutcome ComposeEndOutcome(IReadOnlyList<PhysicalTrainControl> selected, NativeManualControlResult result,
        ImmutableArray<NativeEndStopUnit> endUnits, IReadOnlySet<Guid> contested,
        IReadOnlyDictionary<Guid, string> stationRefused, IReadOnlySet<PhysicalTrainControl> ownerStanding,
        NativeSignalOutputSnapshot? danger = null)
    {
        // Items gather every train's and signal's report line in order, and trains maps each
        // selected train to its outcome for ApplyEndOutcome.
        ImmutableArray<PhysicalSessionEndItem>.Builder items = ImmutableArray.CreateBuilder<PhysicalSessionEndItem>();
        Dictionary<PhysicalTrainControl, EndTrainOutcome> trains = [];
        Dictionary<Guid, string> names = [];
        Dictionary<Guid, bool> live = [];
        foreach (PhysicalTrainControl train in selected)
        {
            string name = Name(train.Definition.Name);
            // A non-null planner result means the train has no decoder targets to check, so it is
            // recorded as confirmed, not held and without a reason.
            if (NativeManualSpeedPlanner.Targets(train.Definition, out ImmutableArray<NativeManualUnitCommand> targets) != null)
            {
                trains[train] = new EndTrainOutcome(true, false, null);
                continue;
            }

            // Confirmed only turns false on an Unconfirmed target, and held only turns true on a
            // HeldElsewhere target. Reason keeps the first unconfirmed target's reason, so later
            // targets do not overwrite it.
            bool confirmed = true;
            bool held = false;
            string? reason = null;
            foreach (NativeManualUnitCommand target in targets)
            {
                NativeEndStopOutcome outcome;
                string? outcomeReason;
                // Outcomes are chosen in this order: a measured end-stop unit on a contested
                // connection, then an accepted and certain stop command, then hardware that cannot
                // hold commanded motion (Standing), and otherwise Unconfirmed.
                if (contested.Contains(target.ConnectionId))
                {
                    // A unit counts only if locomotive, connection and address all match. A
                    // contested target with no unit is treated as unconfirmed.
                    NativeEndStopUnit? unit = endUnits.FirstOrDefault(row => row.Target.LocomotiveId == target.LocomotiveId &&
                        row.Target.ConnectionId == target.ConnectionId && row.Target.Address == target.Address);
                    if (unit is not null)
                    {
                        NativeEndStopOutcome measured = unit.Outcome;
                        string? refusal = unit.Reason;
                        outcomeReason = refusal;
                        outcome = measured;
                    }
                    else
                    {
                        outcome = NativeEndStopOutcome.Unconfirmed;
                        outcomeReason = "native_physical_stop_unconfirmed";
                    }
                }
                else if (result.Stops.Any(row => row.Result is { Accepted: true, EffectUncertain: false } &&
                    row.Command.ConnectionId == target.ConnectionId &&
                    (row.Command.Address == 0 || row.Command.Address == target.Address)))
                {
                    // A stop command with address 0 covers every target on its connection. For
                    // example, one accepted address-0 stop on connection A counts as Stopped for
                    // decoders 3 and 44 on A.
                    outcome = NativeEndStopOutcome.Stopped;
                    outcomeReason = null;
                }
                else if (!hardware.MayHoldCommandedMotion(target.ConnectionId, target.Address))
                {
                    outcome = NativeEndStopOutcome.Standing;
                    outcomeReason = null;
                }
                else
                {
                    // The reason comes from the first stop row on the same connection, even one
                    // that was accepted but left uncertain. Failing that it falls back to the
                    // overall result's reason, then to the default code.
                    string? refusal = result.Stops.FirstOrDefault(row =>
                            row.Command.ConnectionId == target.ConnectionId &&
                            (row.Command.Address == 0 || row.Command.Address == target.Address))?
                        .Result.Reason ?? result.Reason;
                    outcomeReason = refusal ?? "native_physical_stop_unconfirmed";
                    outcome = NativeEndStopOutcome.Unconfirmed;
                }

                // A standing report on a connection that is no longer live cannot
                // stand in for a stop, unless the owner itself saw the train standing.
                if (outcome == NativeEndStopOutcome.Standing && !ownerStanding.Contains(train) &&
                    !NamedCommandedConnectionLive(target.ConnectionId))
                {
                    outcome = NativeEndStopOutcome.Unconfirmed;
                    outcomeReason = "hardware_locomotive_connection_unavailable";
                }

                bool speedAffirmed = true;
                // Only a Stopped target is downgraded by a station refusal. speedAffirmed turns
                // false just for "station_answer_not_received", which picks the "did not answer"
                // message below instead of "refused".
                if (outcome == NativeEndStopOutcome.Stopped && stationRefused.TryGetValue(target.ConnectionId, out string? fenced))
                {
                    speedAffirmed = fenced != "station_answer_not_received";
                    outcomeReason = fenced;
                    outcome = NativeEndStopOutcome.Unconfirmed;
                }

                // HeldElsewhere can only come from a measured end-stop unit. It marks the train
                // held but leaves confirmed as it was.
                if (outcome == NativeEndStopOutcome.HeldElsewhere)
                {
                    held = true;
                    items.Add(new PhysicalSessionEndItem("end_decoder_held_by_another_throttle", train.Definition.TrainId, name,
                        target.Address, target.ConnectionId,
                        Clip($"Train {name}: decoder {target.Address} on {DeviceName(target.ConnectionId)} is held by another throttle, so RenvaTor did not stop it " +
                            "or release it. That throttle is running it now; stop it from that throttle.")));
                }
                else if (outcome == NativeEndStopOutcome.Unconfirmed)
                {
                    confirmed = false;
                    reason ??= outcomeReason;
                    // A live connection whose station gave no answer gets "did not answer". A live
                    // connection otherwise gets "refused". A connection that is no longer live
                    // gets "lost its connection". The first and last share the cause
                    // "end_stop_unconfirmed".
                    items.Add(NamedCommandedConnectionLive(target.ConnectionId) && !speedAffirmed
                        ? new PhysicalSessionEndItem("end_stop_unconfirmed", train.Definition.TrainId, name, target.Address,
                            target.ConnectionId, Clip($"Train {name}: {DeviceName(target.ConnectionId)} did not answer the stop " +
                            $"for decoder {target.Address}, so RenvaTor could not confirm the train stopped. Stop it " +
                            "from a throttle or turn off track power at the command station."))
                        : NamedCommandedConnectionLive(target.ConnectionId)
                        ? new PhysicalSessionEndItem("end_stop_refused", train.Definition.TrainId, name, target.Address,
                            target.ConnectionId, Clip($"Train {name}: {DeviceName(target.ConnectionId)} refused the stop for " +
                            $"decoder {target.Address}, so RenvaTor could not confirm the train stopped. Stop it from " +
                            "a throttle or turn off track power at the command station."))
                        : new PhysicalSessionEndItem("end_stop_unconfirmed", train.Definition.TrainId, name, target.Address,
                            target.ConnectionId, Clip($"Train {name}: RenvaTor lost its connection to {DeviceName(target.ConnectionId)}, " +
                            $"so it could not confirm that decoder {target.Address} stopped. Check the train on the layout, " +
                            "and stop it from a throttle or turn off track power at the command station.")));
                }
            }

            // For example, one held target plus one stopped target gives (true, true,
            // "physical_cab_real_address_contested"). Any unconfirmed target gives false with the
            // first reason found.
            trains[train] = new EndTrainOutcome(confirmed, held, !confirmed ? reason ?? "native_physical_stop_unconfirmed"
                : held ? "physical_cab_real_address_contested" : null);
        }

        // Signal items are added after all train items, so the 64-item cap in Report drops them
        // first.
        AddSignalDangerItems(items, danger, DeviceName, NamedCommandedConnectionLive);
        return new EndOutcome(Report(items), trains);
    }

    // A signal whose Stop was refused or left uncertain is reported in plain
    // words, with what the operator should do about it.
    private void AddSignalDangerItems(ImmutableArray<PhysicalSessionEndItem>.Builder items, NativeSignalOutputSnapshot? danger,
        Func<Guid, string> connection, Func<Guid, bool> live)
    {
        if (danger is null)
        {
            return;
        }

        // The count of heads per mast in this snapshot decides whether a head's name carries its
        // ordinal.
        Dictionary<Guid, int> sharing = danger.Heads.GroupBy(row => row.MastId).ToDictionary(group => group.Key, group => group.Count());
        // Only heads that have a connection and were refused or left uncertain produce an item.
        foreach (NativeSignalHeadOutput head in danger.Heads.Where(row => row is { ConnectionId: not null } and ({ Accepted: false } or { EffectUncertain: true })))
        {
            Guid connectionId = head.ConnectionId!.Value;
            string signal = SignalHeadName(head, sharing.GetValueOrDefault(head.MastId) > 1);
            string name = connection(connectionId);
            // Messages are chosen in this order: unreachable connection, then a lost-authority
            // reason, then an uncertain effect, then a plain refusal. An unreachable connection
            // wins even when the head was only uncertain.
            string message = !live(connectionId)
                ? $"{signal}: RenvaTor could not reach {name} to set it to Stop, so it may still show its last aspect. " +
                  $"Set it to Stop by hand, or reconnect; RenvaTor sets every signal to Stop when the connection comes back."
                : head.Reason is "hardware_signal_connection_or_authority_unavailable" or "signal_danger_authority_lost"
                ? $"{signal}: RenvaTor was no longer allowed to write to {name} when it set it to Stop, so it may still " +
                  $"show its last aspect. Set it to Stop by hand, or reconnect; RenvaTor sets every signal to Stop " +
                  $"when the connection comes back."
                : head.EffectUncertain
                ? $"{signal}: RenvaTor could not confirm that {name} set it to Stop, so it may still show its last " +
                  $"aspect. Check it on the layout and set it to Stop by hand if it is not."
                : $"{signal}: {name} refused the Stop for it, so it may still show its last aspect. Set it to Stop by " +
                  $"hand, or reconnect; RenvaTor sets every signal to Stop when the connection comes back.";
            items.Add(new PhysicalSessionEndItem("end_signal_danger_unconfirmed", null, signal, head.HeadBaseAddress,
                head.ConnectionId, Clip(message)));
        }
    }

    // The plain sentence for one head: its own name from the layout (several
    // heads on one mast are told apart by ordinal) or, failing that, the
    // accessory address that holds it - never a bare id.
    private string SignalHeadName(NativeSignalHeadOutput head, bool several)
    {
        // The head's node is found by SignalNodeId. A missing node or a blank name falls back to
        // the accessory address, giving for example "The signal at accessory 120, head 2" when its
        // mast has two heads.
        string? owner = input.Definition.Nodes
            .FirstOrDefault(row => row.Id == head.SignalNodeId)?.Name;
        string who = string.IsNullOrWhiteSpace(owner) ? $"The signal at accessory {head.HeadBaseAddress}" : $"Signal {Name(owner)}";
        return !several ? who : $"{who}, head {head.Ordinal}";
    }

    // Why a change of authority refused this release, when it did. Without a
    // stored session there is nothing to ask the authority about.
    private string? RelinquishedSessionReason()
    {
        SessionAuthoritySnapshot? snapshot = lease.Authority.Snapshot;
        Guid sessionId = snapshot?.SessionId ?? Guid.Empty;
        // With no snapshot, or an empty session id, the authority is not asked and there is no
        // reason.
        return sessionId == Guid.Empty ? null : lease.Authority.RelinquishedRefusal(sessionId);
    }

    // When this computer was displaced, every train not seen standing is
    // reported unconfirmed, so a failed operation names it without promising a
    // stop the release did not get.
    private EndOutcome ComposeDisplacedEndOutcome(IReadOnlyList<PhysicalTrainControl> selected, IReadOnlySet<PhysicalTrainControl> ownerStanding)
    {
        ImmutableArray<PhysicalSessionEndItem>.Builder items = ImmutableArray.CreateBuilder<PhysicalSessionEndItem>();
        Dictionary<PhysicalTrainControl, EndTrainOutcome> trains = [];
        foreach (PhysicalTrainControl train in selected)
        {
            // A train the owner saw standing counts as confirmed and gets no item.
            if (ownerStanding.Contains(train))
            {
                trains[train] = new EndTrainOutcome(true, false, null);
                continue;
            }

            string name = Name(train.Definition.Name);
            // A null planner result means targets are available. Only the first target's address
            // and connection are named, and both are null when planning fails.
            bool planned = NativeManualSpeedPlanner.Targets(train.Definition, out ImmutableArray<NativeManualUnitCommand> targets) == null;
            NativeManualUnitCommand? target = planned ? targets.FirstOrDefault() : null;
            items.Add(new PhysicalSessionEndItem("end_stop_unconfirmed", train.Definition.TrainId, name,
                target?.Address, target?.ConnectionId,
                Clip($"Train {name}: this computer handed the layout over to the computer that took it over and could " +
                    "not confirm the train had stopped first. This computer no longer commands the train. Check it on " +
                    "the layout, and stop it from the computer now running the layout or from a throttle.")));
            // The train's existing reason is kept ahead of the default code.
            trains[train] = new EndTrainOutcome(false, false, train.Reason ?? "native_physical_stop_unconfirmed");
        }

        return new EndOutcome(Report(items), trains);
    }

    private void ApplyEndOutcome(PhysicalTrainControl train, EndOutcome outcome)
    {
        // Trains absent from the outcome keep their current state.
        if (!outcome.Trains.TryGetValue(train, out EndTrainOutcome measured))
        {
            return;
        }

        // Only a confirmed, unheld train is marked stopped, with Applied set to 1 and speed known.
        // A held but confirmed train becomes "refused", and an unconfirmed one "uncertain".
        // Neither changes Applied or SpeedKnown.
        if (measured.Confirmed && !measured.Held)
        {
            train.Status = "accepted";
            train.Reason = null;
            train.Applied = 1;
            train.MotionUncertain = false;
            train.SpeedKnown = true;
            SettleStoppedEstimate(train);
            return;
        }

        train.Status = measured.Confirmed ? "refused" : "uncertain";
        train.Reason = measured.Reason;
        train.MotionUncertain = true;
    }

    private PhysicalSessionEndReport? ComposeReleaseReport(PhysicalSessionEndReport? ended, ImmutableHashSet<Guid> endedTrains, ImmutableArray<HostedReleaseFailure> hosted)
    {
        ImmutableArray<PhysicalSessionEndItem>.Builder items = ImmutableArray.CreateBuilder<PhysicalSessionEndItem>();
        // The session-end items that were not released come first, so they survive the 64-item
        // cap.
        if (ended is not null)
        {
            items.AddRange(ended.NotReleased);
        }

        foreach (HostedReleaseFailure failure in hosted)
        {
            // Failures for trains already covered by the session end are skipped to avoid
            // reporting them twice.
            if (failure.TrainId is Guid trainId && endedTrains.Contains(trainId))
            {
                continue;
            }

            // A failure is also skipped when a cab-release item already names the same train and
            // address. Addresses outside 1 to 10239 compare as null, so cab 0 and an absent
            // address match the same row.
            if (items.Any(row => row.Cause == "end_cab_release_unconfirmed" && row.TrainId == failure.TrainId &&
                row.Address == (failure.VirtualAddress is >= 1 and <= 10239 ? failure.VirtualAddress : null)))
            {
                continue;
            }

            string? name = failure.TrainId is { } failureTrain ? TrainName(failureTrain) : null;
            // The reference keeps the raw address even when it falls outside the reported range,
            // e.g. "Cab 0" with a null item address.
            string reference = failure.VirtualAddress is int address ? $"Cab {address}" : "A phone or WiThrottle cab";
            items.Add(new PhysicalSessionEndItem("end_cab_release_unconfirmed", failure.TrainId, name ?? reference,
                failure.VirtualAddress is >= 1 and <= 10239 ? failure.VirtualAddress : null,
                null, Clip(name is null
                    ? $"{reference}: RenvaTor could not confirm its release. If a train it was running is still moving, stop it from a throttle or turn off track power at the command station."
                    : $"{reference} (train {name}): RenvaTor could not confirm its release, so it could not confirm the train stopped. " +
                      $"Stop it from a throttle or turn off track power at the command station.")));
        }

        // Only failures are reported.
        return items.Count == 0 ? null : Report(items);
    }

    private string? TrainName(Guid trainId)
    {
        lock (gate)
        {
            // The world is captured under the gate, and the first consist whose definition has
            // this train id gives the name.
            string? name = world.Capture().Consists.Values.Select(row => row.Binding.Definition)
                .FirstOrDefault(row => row.TrainId == trainId)?.Name;
            return name is null ? null : Name(name);
        }
    }

    private static IEnumerable<Guid> EndConnections(PhysicalTrainControl train)
    {
        // A non-null planner result yields no connections. Otherwise there is one connection per
        // target, repeated when targets share one.
        return NativeManualSpeedPlanner.Targets(train.Definition, out ImmutableArray<NativeManualUnitCommand> targets) is not null
            ? Array.Empty<Guid>()
            : targets.Select(row => row.ConnectionId);
    }

    private static PhysicalSessionEndReport Report(ImmutableArray<PhysicalSessionEndItem>.Builder items)
    {
        // Only the first 64 items are kept, and the report counts as stopped only when none of the
        // kept items leaves a stop unconfirmed. Dropped items do not affect that flag.
        ImmutableArray<PhysicalSessionEndItem> bounded = items.Take(64).ToImmutableArray();
        return new PhysicalSessionEndReport(!bounded.Any(row => PhysicalSessionEndProtocol.LeavesStopUnconfirmed(row.Cause)), bounded);
    }

    private static string Clip(string text)
    {
        // Text over 480 characters is cut to its first 480. Shorter text is returned unchanged.
        return text.Length <= 480 ? text : text[..480];
    }

    private DateTimeOffset PhysicalOperatingTime(DateTimeOffset wallTime)
    {
        // Operating time is derived from wall time by the world's own clock.
        return world.OperatingTime(wallTime);
    }

    internal async Task RefreshEpisodeAsync(EpisodeContextSnapshot next, CancellationToken cancellation)
    {
        // The mutation semaphore is held for the whole refresh. It is released last, in the outer
        // finally, even when a check throws.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                RequireResetStopped();
                // An episode whose era code differs from the current one's is refused, so a
                // refresh can only update context within one era.
                if (world.Capture().Episode?.Context.Episode.EraCode != next.Context.Episode.EraCode)
                {
                    throw Invalid("episode_context_scope_changed");
                }

                if (controls.Values.Any(row => row.Applied > 1 || row.Pending is not null || row.MotionUncertain) ||
                    dispatchPending is not null || automationWorker is not null)
                {
                    // A commanded or uncertain train, a pending dispatch, or a
                    // running automation must be stopped before the episode changes.
                    throw Invalid("episode_stop_operations_required");
                }
            }

            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                lock (gate)
                {
                    // Between the two gate holds only the source is re-checked. Pending automation
                    // invocations are then retired before the new episode is applied.
                    RequireSource();
                    RetirePhysicalAutomationInvocations();
                    world.ApplyEpisode(next);
                }

                // The save runs outside the gate but inside worldObservation, so no other
                // observation of the world interleaves with it.
                await SaveObservedWorldAsync().ConfigureAwait(false);
            }
            finally
            {
                worldObservation.Release();
            }
        }
        finally
        {
            mutation.Release();
        }
    }

    internal async Task<PhysicalFormationResult> FormationAsync(PhysicalFormationRequest request, string path, Guid actor,
        CancellationToken cancellation = default, Func<string?>? authorization = null)
    {
        // A refused request answers here and never names a piece.
        if (!PhysicalFormationProtocol.ValidRequest(request, path))
        {
            return new PhysicalFormationResult(false, null, "physical_formation_request_invalid");
        }

        // A write runs in three stages: it checks scope and permission under the gate, awaits
        // track power off, and then re-checks everything under worldObservation before changing
        // the formation.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                PhysicalStartupRequest startup = request.Startup;
                // Any mismatch among the six scope fields answers "physical_startup_changed"
                // before any permission check.
                if (startup.MountId != Scope.MountId || startup.LayoutId != Scope.LayoutId ||
                    startup.ExpectedRuntimeId != Scope.RuntimeId || startup.ExpectedSessionId != SessionId ||
                    startup.ExpectedCatalogRevision != Scope.CatalogRevision || startup.ExpectedDefinitionRevision != Scope.DefinitionRevision)
                {
                    return new PhysicalFormationResult(false, null, "physical_startup_changed");
                }

                // The read path returns a snapshot without requiring an actor or authorization.
                if (path == "/api/v1/organization-files/physical-formation/read")
                {
                    return new PhysicalFormationResult(true, FormationSnapshot(request), null);
                }

                if (actor == Guid.Empty)
                {
                    return new PhysicalFormationResult(false, null, "auth_required");
                }

                // The authorization callback returns null to allow. Any string it returns is the
                // refusal sent back, with no snapshot.
                string? sessionRefusal = authorization?.Invoke();
                if (sessionRefusal is not null)
                {
                    return new PhysicalFormationResult(false, null, sessionRefusal);
                }

                // Checked in the same gate hold as the authorization.
                string? refusal = FormationEditRefusal();
                if (refusal is not null)
                {
                    // An edit refusal comes with a snapshot, unlike the scope and authorization
                    // refusals.
                    return new PhysicalFormationResult(false, FormationSnapshot(request), refusal);
                }
            }

            // Track power must be off before the formation changes.
            await RequireOffAsync(cancellation).ConfigureAwait(false);

            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                lock (gate)
                {
                    RequireAvailable();
                    RequireSource();
                    // State may change while awaiting power off and the semaphore. So control,
                    // reset, authorization and the edit refusal are all evaluated again before the
                    // change.
                    RequireControlStopped();
                    RequireResetStopped();
                    string? revoked = authorization?.Invoke();
                    if (revoked is not null)
                    {
                        return new PhysicalFormationResult(false, null, revoked);
                    }

                    string? refusal = FormationEditRefusal();
                    if (refusal is not null)
                    {
                        return new PhysicalFormationResult(false, FormationSnapshot(request), refusal);
                    }

                    // Routes are published in the same gate hold as the formation change, so
                    // readers under the gate see both together.
                    world.ChangeFormation(request.TrainId, request.Change, actor, OwnerNow());
                    PublishRegisteredPhysicalRoutes();
                }

                await SaveObservedWorldAsync().ConfigureAwait(false);
            }
            finally
            {
                worldObservation.Release();
            }

            // The returned snapshot is captured after the save, under the gate.
            lock (gate)
            {
                return new PhysicalFormationResult(true, FormationSnapshot(request), null);
            }
        }
        catch (InvalidDataException error)
        {
            // A second InvalidDataException while building the snapshot leaves it null. The first
            // error's message is still returned, and mutation is released by the finally below.
            lock (gate)
            {
                PhysicalFormationSnapshot? snapshot = null;
                try
                {
                    snapshot = FormationSnapshot(request);
                }
                catch (InvalidDataException)
                {
                }

                return new PhysicalFormationResult(false, snapshot, error.Message);
            }
        }
        finally
        {
            mutation.Release();
        }
    }

    private PhysicalFormationSnapshot? FormationSnapshot(PhysicalFormationRequest request)
    {
        // The current edit refusal is passed to the capture, so a snapshot shows whether edits are
        // allowed right now.
        return world.CaptureFormation(SessionId, request.TrainId, request.Page, request.Search, FormationEditRefusal());
    }

    private string? FormationEditRefusal()
    {
        // Checks run in a fixed order: released, then control active or ending, then an unfinished
        // reset, then the hardware preparation refusal. The first match wins.
        if (released)
        {
            return "native_physical_startup_released";
        }

        if (controlActive || controlEnding)
        {
            return "native_physical_control_active";
        }

        // The reset task is read once into a local, so the null check and IsCompleted look at the
        // same task.
        Task? reset = resetTask;
        if (reset is not null && !reset.IsCompleted)
        {
            return "device_reset_in_progress";
        }

        return hardware.CapturePhysicalPreparationRefusal(lease, powerAdmission);
    }

    private static bool IsFoundLeg(PhysicalAutomaticRun run, int index)
    {
        // An index past the end of FoundLegs counts as not found rather than throwing.
        return index < run.FoundLegs.Length && run.FoundLegs[index] is not null;
    }
}
