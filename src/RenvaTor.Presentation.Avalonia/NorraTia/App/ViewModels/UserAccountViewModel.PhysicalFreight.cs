/*
 * Sends two kinds of conductor commands to the physical-operations API: freight actions and
 * passenger actions. Each method first gates on the current control scope, Engineer and Conductor.
 * It then builds a request, sets a busy flag and status message, and waits up to ten seconds for
 * the client's reply. Back on the UI dispatcher, the reply is checked against the runtime
 * instance, the user and the snapshots held before sending; a mismatch becomes an
 * "account_payload_invalid" failure. Accepted operations and freight snapshots are then applied
 * and a status message is set. Freight replies are handled on a background task, while passenger
 * replies are awaited inline.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel
{
    public async Task SendPhysicalConductorFreightAsync(string action, bool frontConfirmed = false)
    {
        // Failing this gate faults the returned task with an exception, unlike the checks just
        // below, which return silently without sending or setting any message.
        if (!CanUsePhysicalFreight)
            throw new InvalidOperationException("Only the associated Conductor who has begun crew work may authorize a release.");
        var scope = ControlScope();
        if (scope is null || PhysicalEngineer is null || PhysicalConductor is null) return;
        // Executing while cut legs at this stop still await verification is refused locally with a
        // message; nothing is sent and the busy flag is not touched.
        if (action == "execute-conductor-order" && conductorCutLegsAwaitingVerificationAtStop.Count > 0)
        {
            physicalConductorFreightMessage = "Leave the train as verified and click Move train ahead to couple before the next instruction.";
            NotifyState();
            return;
        }
        // Withdraw sends no orders. Execute and return send progress entries with no completed
        // move sequence. Without a transfer kind these are pickup or setout entries, with one they
        // are transfer source or target entries. Every rolling stock id must be found in some cut,
        // so an entry with no rolling stock passes that test. Entries are sorted by sequence, so
        // pending sequences 3 and 1 go out as [1, 3]. Any other action sends the drafted orders as
        // they stand.
        SimulationConductorFreightOrder[] orders =
        action == "withdraw-conductor-order"
            ? System.Array.Empty<SimulationConductorFreightOrder>()
            : (action == "execute-conductor-order" || action == "return-conductor-stop")
                ? (conductorFreight.Progress
                    .Where(progress => progress.CompletedMoveSequence is null
                        && (conductorTransferKind is null
                            ? progress.Order.Action is SimulationConductorPickupInstruction or SimulationConductorSetoutInstruction
                            : progress.Order.Action is SimulationConductorTransferSourceAction or SimulationConductorTransferTargetAction)
                            && progress.Order.RollingStock.All(equipment =>
                                conductorFreight.Cuts.Any(cut => cut.CarIds.Contains(equipment.Id))))
                        .OrderBy(progress => progress.Order.Sequence)
                        .Select(progress => progress.Order)
                        .ToArray())
                : physicalConductorFreightOrders.ToArray();
        // Every move, couple and verification flag is reset and visible pickup legs are cleared,
        // so results from an earlier move cannot count toward this one.
        if (action == "execute-conductor-order")
        {
            var types = conductorFreight.Cuts.Select(cut => cut.EquipmentTypeName).Where(type => !string.IsNullOrWhiteSpace(type)).ToHashSet();
            var ids = conductorFreight.Cuts.SelectMany(cut => cut.CarIds).ToHashSet();
            physicalConductorMoveCompleted = false;
            physicalConductorMoveStarted = false;
            physicalConductorCoupleMoveCompleted = false;
            physicalConductorCoupleMoveStarted = false;
            physicalConductorMovePassedVerification = false;
            physicalConductorMoveAlignmentPassed = false;
            physicalConductorCutVerificationComplete = false;
            physicalConductorCoupleSetupVerified = false;
            visibleConductorPickupLegs.Clear();
            physicalConductorCutVerificationSummary = string.Empty;
            conductorMovementAccount = operationsAccount;
            // Each expected car has zero numeric fields, and every car carries the same first and
            // second type names taken from the set's enumeration order, not its own cut's type.
            physicalConductorExpectedEquipment = ids.Select(id => new SimulationConductorEquipment(id.ToString(), 0, "", 0, 0, 0, 0, "", "", types.FirstOrDefault() ?? "", types.Skip(1).FirstOrDefault() ?? "", new(0, 0, 0, 0))).ToArray();
            // The baseline keeps the scope, the Conductor snapshot, the observed equipment of just
            // the cut cars, the transfer kind and the runtime id as they were before the send.
            physicalConductorMovementBaseline = new(scope, PhysicalConductor.Snapshot,
                operationsAccount.ActiveObservation.Snapshot.Equipment
                    .Where(equipment => ids.Contains(equipment.Equipment.RollingStockId))
                    .ToArray(), conductorTransferKind,
                operationsAccount.ActiveObservation.RuntimeInstanceId);
        }
        // A front confirmation is stamped with the runtime id, both presence revisions and the
        // Conductor's controls at this moment; a successful reply clears the confirmed flag again.
        if (frontConfirmed)
        {
            physicalConductorFrontConfirmed = true;
            physicalConductorFreightFrontConfirmedRuntime = operationsAccount.ActiveObservation.RuntimeInstanceId;
            physicalConductorFreightFrontConfirmedEngineer = PhysicalEngineer.Snapshot.PresenceRevision;
            physicalConductorFreightFrontConfirmedCrew = PhysicalConductor.Snapshot.PresenceRevision;
            physicalConductorFreightFrontConfirmedCrewControls = PhysicalConductor.Snapshot.Controls;
        }
        if (action == "execute-conductor-order")
        {
            physicalConductorMoveCompleted = false;
            physicalConductorMoveVerified = false;
        }
        // Save and withdraw send the drafted car ids, other actions send the drafted order
        // sequences. The equipment move request goes only with execute, and the withdrawn orders
        // go into the outcome only for withdraw. The carry-forward rule is used when the drafted
        // cars differ from the transfer source cars, or when a carried car's saved order no longer
        // lists it. Otherwise every car is accepted.
        var intent = new PhysicalConductorFreightRequest(
            scope, PhysicalEngineer.JobId, PhysicalConductor.ConductorJobId, action,
            conductorFreight.Revision,
            orders, action is "save-conductor-orders" or "withdraw-conductor-order"
                ? physicalConductorCarIds.ToArray()
                : physicalConductorFreightOrders.Select(order => order.Sequence).ToArray(),
            string.Empty, operationsAccount.ActiveObservation.RuntimeInstanceId,
            PhysicalConductorFreightOutcome.Capture(
                conductorFreight, physicalConductorFreightExpectation,
                action, action is "withdraw-conductor-order" ? orders : null),
            action == "execute-conductor-order" ? conductorEquipmentMoveRequest : null,
            ExpectedCoupleFromConductorFreight(),
            conductorTransferKind,
            SelectedConductorTransferTrackTarget(),
            SelectedConductorTransferCarReceptacleTargets(),
            SelectedConductorTransferCargoAssignments(),
            !physicalConductorCarIds.SetEquals(conductorTransferSourceCarIds)
                || physicalConductorCarIds.Any(id =>
                    conductorTransferSourceTemporaryCarryForward.TryGetValue(id, out var moveSequence)
                    && client.User.Snapshot.Payload.Control_Simulation_Physical_Conductor_Freight_Orders?.Any(order =>
                           order.Sequence == moveSequence && order.RollingStock.Any(equipment => equipment.Id == id)) is not true)
                    ? physicalConductorTransferTemporaryCarryForward
                    : (id, reversed) => true,
            SelectedConductorTransferTemporaryDrop: (id, clear, junction) =>
                conductorTransferSourceTemporaryCarryForward.TryGetValue(id, out var moveSequence)
                && client.User.Snapshot.Payload.Control_Simulation_Physical_Conductor_Freight_Orders?.FirstOrDefault(order => order.Sequence == moveSequence)
                    is { } carrier
                && (clear
                    ? carrier.TemporaryDrops?.Any(drop =>
                          drop.RollingStockId == id && drop.SegmentIndex == 0
                          && Math.Abs(drop.StartPercent - junction) <= 0.0005 && drop.EndPercent >= 1 - 0.0005) == true
                    : carrier.TemporaryDrops?.Any(drop =>
                          drop.RollingStockId == id && drop.SegmentIndex == 0
                          && Math.Abs(drop.EndPercent - junction) <= 0.0005) == true));
        // These values are captured before sending so the reply can later be matched against the
        // state it was requested from.
        var previous = physicalOperations;
        var previousFreight = physicalConductorFreight;
        var host = observation.RuntimeInstanceId;
        var actor = observation.Snapshot.UserId;
        physicalConductorFreightBusy = true;
        physicalConductorFreightMessage = action == "remove-conductor-compensation" ? "Applying reviewed withdrawal…" : "Sending conductor instructions…";
        NotifyState();
        // The method returns once the request has started; the reply is handled on a background
        // task that nothing awaits, so callers cannot observe the outcome.
        var request = client.SendPhysicalConductorFreightAsync("/api/v1/organization-files/physical-operations/freight/command", intent, stop.Token);
        _ = Task.Run(async () =>
        {
            // A timeout or any exception from the request leaves this offline failure in place.
            var result = new PhysicalConductorFreightResult(false, null, null, "account_offline");
            try { result = await request.WaitAsync(TimeSpan.FromSeconds(10)); }
            catch { }
            await UiDispatch.PostTracked(() =>
            {
                // While stopping, nothing is applied, the busy flag stays set and no message is
                // written.
                if (IsStopping) { result = new PhysicalConductorFreightResult(false, null, null, "account_view_closed"); return; }
                ApplyCurrent();
                physicalConductorFreightBusy = false;
                var current = ControlScope();
                // The reply is rejected if the runtime changed, the scope vanished or differs,
                // either job changed, or the payload does not match the intent. The replacement
                // carries no operations or freight, so nothing below is applied.
                if (intent is not null && (host != observation.RuntimeInstanceId
                    || current is null || !PhysicalFreightValidation.SameScope(current, intent.Startup)
                    || PhysicalEngineer?.JobId != intent.EngineerJobId
                    || PhysicalConductor?.ConductorJobId != intent.ConductorJobId
                    || !PhysicalConductorFreightValidation.Matches(
                        result, intent, actor, previous, previousFreight)))
                    result = new PhysicalConductorFreightResult(false, null, null, "account_payload_invalid");
                if (result.Operations is { } operations)
                {
                    ApplyPhysicalOperations(operations, host);
                    physicalOperationsObserved = true;
                }
                if (result.Freight is { } freight)
                {
                    // Freight is taken on success, when none is held, or when the revision is not
                    // older. Holding revision 7, a failed reply at revision 6 is ignored and one
                    // at 7 is kept. The general freight view is updated only for the same train or
                    // when empty.
                    if (result.Success || physicalConductorFreight is null || freight.Freight.Revision >= physicalConductorFreight.Freight.Revision)
                    {
                        physicalConductorFreight = freight;
                        physicalConductorFreightHost = host;
                        if (physicalFreight is null || physicalFreight.Freight.TrainId == freight.Freight.TrainId)
                        {
                            physicalFreight = freight;
                            physicalFreightHost = host;
                            CapturePhysicalFreightControlFacts();
                        }
                    }
                }
                // Success clears the front and work confirmations, so the next instruction needs
                // fresh confirmation.
                if (result.Success)
                {
                    physicalConductorFrontConfirmed = false;
                    physicalConductorWorkConfirmed = false;
                    // A checked save leaves the pickup/setout pair live for
                    // additional conductors.
                    if (action == "save-conductor-orders") LoadPhysicalConductorOrderDraft();
                }
                // Any successful action without its own case, including finish, gets the
                // switching-finished message.
                physicalConductorFreightMessage = result.Success
                    ? action switch
                    {
                        "save-conductor-orders" => "Ordered freight instructions saved.",
                        "begin-conductor-switching" => PhysicalConductorOriginWork ? "Origin work begun before departure." : "Stop work begun.",
                        "execute-conductor-order" => "The actual freight move and completion receipt are saved. Review the changed consist.",
                        "return-conductor-stop" => PhysicalConductorOriginWork ? "Return to the original placement, then finish switching." : "Return to the itinerary stop, then finish switching.",
                        "approach-conductor-cut" => "Approach is permitted toward the next cars to pick up. Reverse crawl only; pickup still needs stopped Conductor confirmation.",
                        _ => PhysicalConductorOriginWork ? "Origin switching finished. The Engineer can depart when the route permits." : "Switching finished. The Engineer can continue when the route permits."
                    }
                    : PhysicalConductorFreightReason(result.ErrorMessage);
                NotifyState();
            });
        });
    }

    /// <summary>
    /// Runs a passenger action: the request is built and started on the UI dispatcher, then the
    /// reply is awaited here and applied back on the dispatcher.
    /// </summary>
    public async Task SendPhysicalOperationsAsync(string action)
    {
        PhysicalOperationsRequest? intent = null;
        PhysicalOperationsSnapshot? previous = null;
        Guid? host = null;
        Guid? actor = null;
        Task<PhysicalOperationsResult>? request = null;
        // The locals above carry the request and its captured context out of this posted callback;
        // if any gate fails, the request stays null.
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping) return;
            ApplyCurrent();
            // Each action must pass its own permission property; unknown actions are never
            // permitted.
            var permitted = action switch
            {
                "save-conductor-passengers" => MaySavePhysicalPassengerPlan,
                "board-conductor-passengers" => MayBoardPhysicalPassengerGroup,
                "alight-conductor-passengers" => MayAlightPhysicalPassengerGroup,
                "clear-conductor-platform" => MayClearPhysicalPassengerPlatform,
                "secure-conductor-platform-for-switching" => MaySecurePhysicalPassengerPlatform,
                "allocate-conductor-passengers" => MaySavePhysicalPassengerAllocation,
                "secure-conductor-parked-coaches" => MaySecureParkedPhysicalPassengerCoaches,
                _ => false,
            };
            // The client must also implement the physical-operations interface; a failed gate
            // returns without a message or busy flag.
            if (!permitted || client is not IPhysicalOperationsClient physicalClient || ControlScope() is not { } scope
                || PhysicalEngineer is null || PhysicalConductor is null || physicalOperations is null) return;

            var plan = action == "save-conductor-passengers" ? PhysicalPassengerDraftPlan() : null;
            // The plan goes only with save, the group id only with board, alight or allocate, the
            // allocations only with allocate, and the parked cut only with secure-parked. A
            // missing operating session id throws here.
            intent = new PhysicalOperationsRequest(scope, physicalOperations.Revision, null,
                new SimulationOperationsCommand(physicalOperations.OperatingSessionId!.Value,
                    physicalOperations.Operations.Revision, action, PhysicalEngineer.JobId,
                    ConductorJobId: PhysicalConductor.ConductorJobId)
                {
                    PassengerPlan = plan,
                    PassengerGroupId = action is "board-conductor-passengers" or "alight-conductor-passengers"
                        or "allocate-conductor-passengers" ? physicalPassengerGroup.Id : null,
                    PassengerAllocations = action == "allocate-conductor-passengers" ? PhysicalPassengerAllocationDraft : null,
                    PassengerCutId = action == "secure-conductor-parked-coaches" ? SelectedPhysicalPassengerParkedCut.CutId : null,
                });
            previous = physicalOperations;
            host = observation.RuntimeInstanceId;
            actor = observation.Snapshot.UserId;
            physicalOperationsBusy = true;
            physicalPassengerMessage = "";
            NotifyState();
            request = physicalClient.SendPhysicalOperationsAsync("/api/v1/organization-files/physical-operations/command", intent, stop.Token);
        });
        // A null request means stopping, a failed gate or a permission refusal, so there is
        // nothing to await.
        if (request is null) return;
        PhysicalOperationsResult result = new(false, null, "account_offline");
        // As with freight, a timeout or exception keeps the offline failure.
        try { result = await request.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch { }
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping) { result = new(false, null, "account_view_closed"); return; }
            ApplyCurrent();
            physicalOperationsBusy = false;
            // A reply from another runtime instance or one that fails the payload match becomes an
            // invalid-payload failure carrying no operations.
            if (intent is not null && (host != observation.RuntimeInstanceId
                || !PhysicalOperationsValidation.Matches(
                    result, intent, "/api/v1/organization-files/physical-operations/command",
                    actor, previous)))
                result = new(false, null, "account_payload_invalid");
            if (result.Operations is { } operations) { ApplyPhysicalOperations(operations, host); physicalOperationsObserved = true; }
            // The draft is reloaded only if capacity and groups still equal what was sent, so
            // edits made while the request was in flight are kept.
            if (result.Success && intent?.Command?.PassengerPlan is { } savedPassengerPlan
                && physicalPassengerCapacityDraft.SequenceEqual(savedPassengerPlan.Capacity)
                && physicalPassengerGroupDraft.SequenceEqual(savedPassengerPlan.Groups))
                LoadPhysicalPassengerDraft();
            if (result.Success && intent?.Command is { Action: "allocate-conductor-passengers" } savedPassenger)
                AcceptPhysicalPassengerAllocation(savedPassenger);
            // The default message covers clear-conductor-platform, the only permitted action
            // without its own case.
            physicalPassengerMessage = result.Success ? action switch
            {
                "save-conductor-passengers" => "Passenger manifest saved. Review the updated briefing before service. Nobody boarded and the train was not moved.",
                "board-conductor-passengers" => "Selected group's boarding confirmation saved.",
                "alight-conductor-passengers" => "Selected group's alighting confirmation saved.",
                "secure-conductor-platform-for-switching" => "Your passengers and platform secure confirmation is saved for switching. This is your report, not a door command or sensor reading. Final platform clearance is still required after returning and completing stop work.",
                "allocate-conductor-passengers" => PhysicalPassengerWork?.Groups
                    .FirstOrDefault(row => row.Group.GroupId == intent?.Command?.PassengerGroupId) is { } assigned
                    ? $"Named coach assignments saved for {assigned.Group.Name}: {string.Join(", ", assigned.Allocations.Select(row => $"{PhysicalPassengerEquipmentName(row.RollingStockId)} {row.Count}"))}. Nobody boarded and the train was not moved."
                    : "Named coach assignments for this party are saved. Nobody boarded and the train was not moved.",
                "secure-conductor-parked-coaches" => PhysicalPassengerWork?.ParkedCuts
                    .FirstOrDefault(cut => cut.CutId == intent?.Command?.PassengerCutId) is { } parked
                    ? $"Selected parked coaches are confirmed secure for coupling at {PhysicalPassengerStopName(parked.LegIndex)}: {string.Join(", ", parked.CarIds.Select(PhysicalPassengerEquipmentName))}. Use the actual pickup instruction to rejoin."
                    : "Selected parked coaches are confirmed secure for coupling. Use the actual pickup instruction to rejoin.",
                _ => "Your doors closed and platform clear confirmation is saved. This is your report, not a door command or sensor reading. Departure still requires crew readiness and route and signal authority."
            } : ExplainPhysicalPassenger(result.ErrorMessage);
            // Both the general state and the passenger state are announced, since passenger views
            // read separate notifications.
            NotifyState(); NotifyPhysicalPassengerState();
        });
    }
}
