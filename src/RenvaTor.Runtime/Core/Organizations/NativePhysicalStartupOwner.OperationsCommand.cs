using System.IO;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Applies one job command of the active session. Its crew duty is resolved before the
    /// action's piece runs and settled after it, accepted or not; a success bumps the revision
    /// and is saved, and a train the piece detached is stopped.
    /// </summary>
    internal async Task<PhysicalOperationsResult> CommandOperationsAsync(PhysicalOperationsRequest request, Guid actor,
        Func<string> authorization, CancellationToken cancellation = default)
    {
        var command = request.Command!;
        // Release and take-over withdraw the dispatcher's lease and wait for its work first.
        if (await PreparePhysicalDispatcherTakeoverAsync(request, actor).ConfigureAwait(false) is { } prepared)
            return OperationsRefused(prepared, actor);
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            Guid? stopTrain = null;
            lock (gate)
            {
                RequireAvailable(); RequireSource(); LoadPhysicalOperations();
                if (request.ExpectedRevision != operatingRevision || command.ExpectedRevision != operatingRevision)
                    return OperationsRefused("physical_operations_revision_changed", actor);
                if (operatingStatus != "active") return OperationsRefused("native_physical_operations_inactive", actor);
                if (command.SessionId != operatingSessionId) return OperationsRefused("simulation_session_changed", actor);
                if (authorization() is { } denied) return OperationsRefused(denied, actor);
                var refusal = AdmitPhysicalDuty(ResolvePhysicalDutyCommand(command, actor)) ??
                    PhysicalOperationsCommand(request, actor, out stopTrain);
                CommitPhysicalDutyCommand(refusal is null);
                if (refusal is not null) return OperationsRefused(refusal, actor);
                RefreshPassengerReservations(true);
                operatingRevision++;
                operatingDirty = true;
            }
            // Saved after the lock is released, as the start saves.
            await SaveOperationsAsync(cancellation).ConfigureAwait(false);
            if (stopTrain is { } train)
                await StopControlAsync(new PhysicalControlRequest(request.Startup, train),
                    "/api/v1/organization-files/physical-control/stop-train", actor).ConfigureAwait(false);
            return new PhysicalOperationsResult(true, OperationsSnapshot(actor), null);
        }
        catch (InvalidDataException error) { return OperationsRefused(error.Message, actor); }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Hands the command to its family's piece, in the order the protocol tests them; the
    /// engineer takes the plain job actions.
    /// </summary>
    private string? PhysicalOperationsCommand(PhysicalOperationsRequest request, Guid actor, out Guid? stopTrain)
    {
        var command = request.Command!;
        stopTrain = null;
        if (PhysicalGroundProtocol.IsCoordinatorAction(command.Action)) return PhysicalGroundCoordinatorCommand(command, actor);
        if (SimulationGroundProtocol.IsAction(command.Action)) return PhysicalGroundCommand(request, actor);
        if (PhysicalOperationsProtocol.IsConductorAction(command.Action))
        {
            var before = physicalConductors!.CaptureState();
            var conducted = physicalConductors.Command(command, actor);
            stopTrain = conducted.StopTrainId;
            if (!conducted.Success) return conducted.Reason;
            RevokeUnsafeParkedCoupling(before, physicalConductors.CaptureState());
            return null;
        }
        if (PhysicalOperationsProtocol.IsHostlerAction(command.Action)) return PhysicalHostlerCommand(command, actor, out stopTrain);
        if (PhysicalOperationsProtocol.IsYardmasterAction(command.Action)) return PhysicalYardmasterCommand(command, actor);
        if (command.Action == "take-over-dispatcher") return TakeOverPhysicalDispatcher(actor);
        if (command.Action is "assign-dispatcher" or "release-dispatcher") return StaffPhysicalDispatcher(command, actor);
        return PhysicalEngineerCommand(command, actor, out stopTrain);
    }

    /// <summary>
    /// A claim is judged by the assignment rules and held as the candidate tenure; an end waits
    /// for the commit; an observation of the principal's own assignment refuses once its duty ran
    /// out. Null admits the command.
    /// </summary>
    private string? AdmitPhysicalDuty(PhysicalDutyCommand? duty)
    {
        if (duty is null) return null;
        if (duty.Transition == "observe") return duty.Assigned ? ObservePhysicalDuty(duty) : null;
        if (duty.Transition == "claim")
        {
            var now = PhysicalDutyUtc();
            var operating = PhysicalOperatingTime(now);
            var status = PhysicalCrewStatus(duty.PrincipalId);
            NativeCrewDutyRulesResult decision;
            try
            {
                decision = physicalDutyRules!.EvaluateAssignment(status, operating, duty.PrincipalId, duty.Kind,
                    duty.Role, null, duty.TargetId);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
            {
                return NativeCrewDutyDefaults.Hook.Reason("context_invalid");
            }
            if (decision.Matched != true)
                return decision.Reason ?? NativeCrewDutyDefaults.Hook.Reason(decision.Matched is null ? "capture_required" : "denied");
            duty = duty with
            {
                Candidate = new OrganizationCrewDutyTenureState(Guid.NewGuid(), duty.PrincipalId, operatingSessionId!.Value,
                    duty.TargetId, duty.TrainId, duty.Generation, now, operating, null, null, "Active",
                    PhysicalDutySlot(decision, status, operating), null, null, physicalDutyRules.ActiveTenureReserveBytes)
                {
                    PrincipalKind = duty.Kind.ToString(), Role = duty.Role, TargetId = duty.TargetId, Era = duty.Era,
                },
            };
        }
        pendingPhysicalDuty = duty;
        return null;
    }
}
