/*
 * Defines records for ground-work events, per-order progress and protection, and static checks for
 * ground-work operations commands. ValidCommand first rejects a command that lacks the shared ids
 * or carries fields belonging to other protocols, then checks only the fields the chosen action
 * needs. Enable takes a role; every other action takes an assignment generation; order actions add
 * an order id and either an execution or evidence text.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationGroundEvent(long Sequence, Guid SessionId, long Tick, string Kind, Guid OperatorId, long AssignmentGeneration, Guid? OrderId, string? Evidence, long? CompletedMoveSequence, SimulationConductorFreightExecution? Execution, ImmutableArray<SimulationConductorEquipment> Equipment);
public sealed record SimulationGroundOrderProgress(Guid OrderId, string Stage, ImmutableArray<SimulationConductorEquipment> Equipment, string? SetupEvidence, long? CompletedMoveSequence, string? CompletionEvidence);
public sealed record SimulationGroundProtection(Guid OrderId, Guid TrainId, Guid OwnerOperatorId, long AppliedSequence, ImmutableArray<Guid> EquipmentIds);
public static class SimulationGroundProtocol
{
    /// <summary>
    /// Of these limits, only MaximumTextLength is used here, by Text.
    /// </summary>
    public const int MaximumOrders = 32, MaximumEvents = 256, MaximumEquipment = 1024, MaximumTextLength = 240;
    public const string Enable = "enable-ground-work", Claim = "claim-ground-work", Release = "release-ground-work", Protect = "protect-ground-order", Prepare = "prepare-ground-order", Execute = "execute-ground-order", Clear = "clear-ground-order", Accept = "accept-ground-order", Cancel = "cancel-ground-order";
    /// <summary>
    /// True only for the nine action constants; null gives false.
    /// </summary>
    public static bool IsAction(string? action) => action is Enable or Clear or Claim or Release or Accept or Cancel or Protect or Prepare or Execute;
    /// <summary>
    /// True when any of the six ground-specific command fields is non-null.
    /// </summary>
    public static bool HasFields(SimulationOperationsCommand command) => command.GroundJobId is not null || command.GroundAssignmentGeneration is not null || command.GroundRole is not null || command.GroundOrderId is not null || command.GroundEvidence is not null || command.GroundExecution is not null;
    /// <summary>
    /// Accepts 1 to 240 characters with no leading or trailing whitespace, control characters or
    /// surrogates; null, "", " a" and any text containing an emoji all fail.
    /// </summary>
    public static bool Text(string? value) => value is { Length: > 0 and <= MaximumTextLength } && value == value.Trim() && !value.Any(char.IsControl) && !value.Any(char.IsSurrogate);
    public static bool ValidCommand(SimulationOperationsCommand c)
    {
        // The job, conductor job and ground job ids must be non-empty and pairwise distinct, and
        // ExpectedRevision must lie in 1 to long.MaxValue - 1. Any field owned by another protocol
        // makes the command invalid.
        if (!IsAction(c.Action) || c.SessionId == Guid.Empty || c.ExpectedRevision is < 1 or long.MaxValue || c.JobId == Guid.Empty || c.ConductorJobId is not Guid conductor || conductor == Guid.Empty || conductor == c.JobId || c.GroundJobId is not Guid ground || ground == Guid.Empty || ground == conductor || ground == c.JobId || c.ScheduleId is not null || c.TrainId is not null || c.Text is not null || c.NpcPersonaId is not null || c.NpcEra is not null || c.DispatcherRequestId is not null || c.FreightPlan is not null || c.FreightExecution is not null || c.YardmasterJobId is not null || c.YardmasterAssignmentGeneration is not null || c.YardmasterPlan is not null || c.InspectionId is not null || c.EngineerAssignmentGeneration is not null || c.HostlerPlan is not null || c.HostlerAssignmentGeneration is not null || c.HostlerRollingStockId is not null || c.HostlerService is not null || c.PassengerPlan is not null || c.PassengerGroupId is not null || c.PassengerAllocations is not null || c.PassengerCutId is not null || c.StationJobId is not null || c.StationAssignmentGeneration is not null || c.StationPlan is not null || c.StationReport is not null || c.ServiceCutId is not null || SimulationStationCargoProtocol.HasFields(c) || SimulationTicketBookProtocol.HasFields(c) || SimulationBaggageProtocol.HasFields(c)) return false;
        if (c.Action == Enable) return c.GroundRole is "Switchman" or "Brakeman" && c.GroundAssignmentGeneration is null && c.GroundOrderId is null && c.GroundEvidence is null && c.GroundExecution is null;
        // Past Enable, a role is forbidden and the generation must lie in 0 to long.MaxValue - 1.
        if (c.GroundRole is not null || c.GroundAssignmentGeneration is not (>= 0 and < long.MaxValue)) return false;
        if (c.Action is Claim or Release) return c.GroundOrderId is null && c.GroundEvidence is null && c.GroundExecution is null;
        // Protect, Prepare, Execute, Clear, Accept and Cancel all require a non-empty order id.
        if (c.GroundOrderId is not Guid order || order == Guid.Empty) return false;
        // The execution must name the same order, carry both revisions in 1 to long.MaxValue - 1
        // and be confirmed; a cut length, if given, must be positive and finite.
        if (c.Action is Protect or Execute)
            return c.GroundEvidence is null && c.GroundExecution is { } e && e.OrderId == order &&
                e.ExpectedFreightRevision is >= 1 and < long.MaxValue && e.ExpectedFormationRevision is >= 1 and < long.MaxValue &&
                e.Confirmed && e.CutLengthMm is null or (> 0 and not double.NaN and not double.PositiveInfinity);
        // Accept must carry no evidence, while Prepare, Clear and Cancel need evidence that passes
        // Text.
        return c.GroundExecution is null && (c.Action == Accept ? c.GroundEvidence is null : Text(c.GroundEvidence));
    }
}
