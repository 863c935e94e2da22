/*
 * Checks station-cargo commands and secured service-cut commands, and decides whether a later
 * operations snapshot confirms one of them. CanonicalCommand rebuilds the command with only the
 * fields its action uses and compares it with the original. MatchesAcknowledgement uses that check
 * plus session and revision gates, then sends secure-cut commands to MatchesSecureCut and all
 * other accepted actions to MatchesCargo. Both find the conductor row by conductor and engineer
 * job, require its parent job on the same train, run IsValid against the new snapshot and inspect
 * the row's last event. When a previous snapshot is supplied, both also require exactly one
 * appended event with the earlier events unchanged.
 */
namespace RenvaTor.Presentation.Accounts;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

/// <summary>Acceptance/render checks for a mechanically secured service cut and for station-cargo observations already bound to the canonical client consist.</summary>
public static partial class PhysicalStationCargoValidation {
    static bool Same<T>(T left, T right) => SimulationMixedConductorValidation.Same(left, right);

    /// <summary>Whether the action is a station-cargo command or the secured service-cut command.</summary>
    public static bool IsPhysicalStationCargoAction(string action) => SimulationStationCargoProtocol.IsAction(action)
        || action == "secure-conductor-service-cut";

    /// <summary>The exact command copy; only the fields of its own action are carried.</summary>
    public static bool CanonicalCommand(SimulationOperationsCommand? command) {
        // A null command or an action outside this set is rejected before any copy is built.
        if (command is null || !IsPhysicalStationCargoAction(command.Action)) return false;
        if (command.Action == "secure-conductor-service-cut") {
            // The six positional slots are passed as null and only ServiceCutId is copied, so
            // equality holds only when the command carries no cargo field or other extra value.
            var cut = new SimulationOperationsCommand(command.SessionId, command.ExpectedRevision,
                command.Action, command.JobId, null, null, null, null, null, null, command.ConductorJobId) { ServiceCutId = command.ServiceCutId };
            return command == cut && SimulationStationCargoProtocol.ValidSecureCut(command);
        }
        // Cargo actions copy the nine cargo fields but not ServiceCutId, so a cargo command that
        // also names a cut fails the comparison.
        var expected = new SimulationOperationsCommand(command.SessionId, command.ExpectedRevision, command.Action,
            command.JobId, null, null, null, null, null, null, command.ConductorJobId) {
            CargoJobId = command.CargoJobId,
            CargoAssignmentGeneration = command.CargoAssignmentGeneration,
            CargoPlan = command.CargoPlan,
            CargoConsignmentId = command.CargoConsignmentId,
            CargoRollingStockId = command.CargoRollingStockId,
            CargoHandledPieces = command.CargoHandledPieces,
            CargoEvidence = command.CargoEvidence,
            CargoPresentedReference = command.CargoPresentedReference,
            CargoRecipient = command.CargoRecipient,
        };
        return command == expected && SimulationStationCargoProtocol.ValidCommand(command);
    }

    /// <summary>Station-cargo and service-equipment claims must be valid for the parent job and stay within the confirmed state.</summary>
    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent,
        PhysicalOperationsSnapshot? state = null) {
        // A row with neither claim has nothing to check and passes even without a snapshot.
        if (child.StationCargo is null && child.ServiceEquipment is null) return true;
        // Without a snapshot, the session id and completed tick reach the cargo check as null.
        if (child.StationCargo is not null
            && !SimulationStationCargoValidation.IsValid(child, parent, state?.OperatingSessionId, state?.CompletedTick))
            return false;
        // Service-equipment validation runs whichever claim is present, always in physical-work
        // mode.
        if (!SimulationServiceEquipmentValidation.IsValid(child, parent, physicalWork: true)) return false;
        // The status and tick limits below apply only when both a snapshot and a cargo claim
        // exist.
        if (state is null || child.StationCargo is not { } row) return true;
        // Station claims never become executable after an ended or recovered service is surfaced.
        if (state.Status is "ended" or "recovery"
            && (row.AssignedOperatorId is not null || !row.AllowedActions.IsDefaultOrEmpty)) return false;
        // Only events of the snapshot's own session are bounded by CompletedTick. For example,
        // with CompletedTick 40, an event of this session at tick 41 fails, while an event from
        // another session at tick 900 passes.
        return !row.Events.IsDefault && row.Events.All(entry => entry.SessionId != state.OperatingSessionId ||
            entry.Tick <= state.CompletedTick);
    }

    /// <summary>Accepts only the next confirmed projection with the unchanged authoritative job and no lost service-cut claim.</summary>
    public static bool MatchesAcknowledgement(PhysicalOperationsSnapshot state, SimulationOperationsCommand? command,
        Guid? actor, PhysicalOperationsSnapshot? previous = null) {
        // A null actor is allowed and later means the event's own operator, but Guid.Empty is
        // refused. Both revisions must strictly pass the expected one: with expected 7, Revision 8
        // and SavedRevision 8 pass, while a SavedRevision of 7 fails.
        if (command is null || !CanonicalCommand(command) || !PhysicalOperationsProtocol.ValidCommand(command)
            || actor == Guid.Empty || state.OperatingSessionId != command.SessionId || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision || operations.SavedRevision <= command.ExpectedRevision) return false;
        if (command.Action == "secure-conductor-service-cut")
            return MatchesSecureCut(state, command, actor, previous);
        return MatchesCargo(state, command, actor, previous);
    }

    static bool MatchesSecureCut(PhysicalOperationsSnapshot state, SimulationOperationsCommand command,
        Guid? actor, PhysicalOperationsSnapshot? previous) {
        // The row needs service equipment and at least one event. When an actor is given, it must
        // be the row's assigned operator.
        if (state.Operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId
                && row.EngineerJobId == command.JobId) is not { ServiceEquipment: { } equipment, Events: { IsDefaultOrEmpty: false } } job
            || state.Operations.Jobs.FirstOrDefault(parent => parent.JobId == command.JobId) is not { } parent
            || parent.TrainId != job.TrainId
            || (actor is not null && job.AssignedOperatorId != actor) || !IsValid(job, parent, state)) return false;
        // A command without ServiceCutId finds no target and is rejected.
        var target = equipment.ParkedCuts.FirstOrDefault(row => command.ServiceCutId is { } cutId && row.CutId == cutId);
        // The last event is taken as the securing event for this command.
        var secured = job.Events[^1];
        var actorId = actor ?? secured.OperatorId;
        // The target cut must now be secured and have none of its cars still listed as unsecured.
        // The event must name that cut in "D" format, carry no allocations, and match the actor,
        // session and assignment generation.
        if (target is null || !target.SecuredForPickup || target.CarIds.Any(equipment.UnsecuredUnitIds.Contains)
            || secured.Kind != "service-cut-secured" || secured.Text != command.ServiceCutId?.ToString("D")
            || secured.Allocations is not null || secured.OperatorId != actorId
            || secured.SessionId != command.SessionId || secured.AssignmentGeneration != job.AssignmentGeneration
            || (secured.SessionId == state.OperatingSessionId && secured.Tick > state.CompletedTick)) return false;
        // Without a previous snapshot, the checks on the current state alone decide.
        if (previous?.Operations is not { } previousOperations) return true;
        // If the command names no conductor job, no old row matches and the result is false.
        var old = previousOperations.ConductorJobs.FirstOrDefault(row => command.ConductorJobId is { } id && row.ConductorJobId == id);
        // Everything except the securing step must be unchanged. The cut must have been unsecured
        // before, and only its flag may flip while already secured cuts stay secured. The
        // unsecured set must equal the old set minus the cut's cars: for old {A,B,C} and cut cars
        // {B,C}, the new set must be exactly {A}. A previously parked passenger portion must
        // remain and differ only by this cut.
        return old is not null && old.ConductorJobId == job.ConductorJobId && old.EngineerJobId == job.EngineerJobId
            && old.TrainId == job.TrainId && old.ConsistSha256 == job.ConsistSha256
            && old.AssignmentGeneration == job.AssignmentGeneration && old.AssignedOperatorId == job.AssignedOperatorId
            && old.Stage == job.Stage && SimulationGroundValidation.SameRetained(old, job)
            && SimulationServiceEquipmentValidation.SameLocationIdentity(old, job)
            && Same(old.Freight, job.Freight)
            && old.Events.Length + 1 == job.Events.Length
            && SimulationMixedConductorValidation.SameEvents(old.Events, job.Events.Take(old.Events.Length))
            && SimulationStationCargoValidation.SameWork(old, job)
            && SimulationMixedConductorValidation.PassengerPreserved(old, job, false)
            && old.ServiceEquipment is { } before
            && before.ParkedCuts.Any(row => row.CutId == target.CutId && !row.SecuredForPickup)
            && Same(before.ParkedCuts.Select(row => row with { SecuredForPickup = row.CutId == target.CutId
                || row.SecuredForPickup }).ToArray(), equipment.ParkedCuts.ToArray())
            && new HashSet<Guid>(before.UnsecuredUnitIds.Except(target.CarIds)).SetEquals(equipment.UnsecuredUnitIds)
            && (old.Passenger is not { } oldParked
                || job.Passenger is { } newParked
                && SimulationPassengerCoachValidation.SameParked(oldParked, newParked, null, target.CutId)
                && SimulationPassengerCoachValidation.SameSecurity(oldParked, newParked, null, target.CarIds)
                && SimulationPassengerCoachValidation.SameCoachIdentity(oldParked, newParked));
    }

    /// <summary>
    /// A confirmed station-cargo step: the command's conductor row under its engineer job and train
    /// still carries the cargo job the command named, passes IsValid, and ends with an event of
    /// this session by the acting operator (a null actor takes the event's own); against a previous
    /// snapshot exactly one cargo event was appended and the earlier ones are unchanged.
    /// </summary>
    static bool MatchesCargo(PhysicalOperationsSnapshot state, SimulationOperationsCommand command,
        Guid? actor, PhysicalOperationsSnapshot? previous) {
        // Operations was already checked non-null in MatchesAcknowledgement. The cargo job id is
        // compared only when the command names one.
        if (state.Operations!.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId
                && row.EngineerJobId == command.JobId) is not { StationCargo: { Events.IsDefaultOrEmpty: false } work } job
            || state.Operations.Jobs.FirstOrDefault(parent => parent.JobId == command.JobId) is not { } parent
            || parent.TrainId != job.TrainId
            || command.CargoJobId is { } cargoJobId && work.CargoJobId != cargoJobId
            || !IsValid(job, parent, state)) return false;
        var last = work.Events[^1];
        // The operator is compared only when an actor is given. The event must come from the
        // command's session and not lie past the completed tick.
        if (last.SessionId != command.SessionId || actor is { } operatorId && last.OperatorId != operatorId
            || last.SessionId == state.OperatingSessionId && last.Tick > state.CompletedTick) return false;
        if (previous?.Operations is not { } previousOperations) return true;
        // A missing old cargo claim counts as zero events, so the first cargo step must produce
        // exactly one event. Unlike MatchesSecureCut, the earlier events are compared with
        // SequenceEqual.
        var old = previousOperations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == job.ConductorJobId);
        return old is not null && old.EngineerJobId == job.EngineerJobId && old.TrainId == job.TrainId
            && (old.StationCargo?.Events ?? ImmutableArray<SimulationStationCargoEvent>.Empty) is var before
            && !before.IsDefault && before.Length + 1 == work.Events.Length
            && before.SequenceEqual(work.Events.Take(before.Length));
    }
}
