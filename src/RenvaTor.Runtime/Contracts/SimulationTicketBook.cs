/*
 * Checks ticket-book commands and their payloads with pure static predicates and holds no state.
 * ValidCommand checks in three stages: the session, revision and identifiers common to every
 * action; then that no field belonging to another command family is set; then the ticket fields
 * each action allows. Text, Money, ValidTariff, ValidPlan and ValidReconciliation are the building
 * blocks it calls for strings, amounts and nested payloads.
 */
using System;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;
/// <summary>
/// The payload of a create action, checked by ValidPlan: the station job id must be non-empty and
/// the tariff must pass ValidTariff.
/// </summary>
public sealed record SimulationTicketBookPlan(
    Guid StationJobId,
    SimulationTicketTariff Tariff);

public sealed record SimulationTicketBookEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    Guid OperatorId,
    long AssignmentGeneration,
    SimulationPassengerTicket Ticket,
    SimulationTicketReconciliation Reconciliation);

public static class SimulationTicketBookProtocol
{
    /// <summary>
    /// MaximumTextLength is the length cap that Text applies to every checked string.
    /// </summary>
    public const int MaximumBooks=16,
        MaximumTickets=16,
        MaximumEvents=64,
        MaximumTextLength=240;
    public const string Create="create-ticket-book",
        Claim="claim-ticket-book",
        Issue="issue-passenger-ticket",
        Collect="report-ticket-collection",
        Validate="validate-passenger-ticket",
        Reconcile="reconcile-ticket-book",
        Release="release-ticket-book";
    public const decimal MaximumFare=1000000m,
        MaximumTotal=160000000000m;
    public static bool IsAction(string action)
        =>action is Create or Claim or Issue or Collect or Validate
            or Reconcile or Release;
    /// <summary>
    /// Rejects null, strings over 240 characters, empty strings unless allowEmpty is set, and
    /// leading or trailing whitespace. Control characters and surrogate halves are also rejected,
    /// so no character outside the Basic Multilingual Plane can pass. For example, " A" fails
    /// because trimming changes it.
    /// </summary>
    public static bool Text(string value,bool allowEmpty=false)
        =>value is not null&&value.Length<=MaximumTextLength
           &&(allowEmpty||value.Length>0)&&value==value.Trim()
           &&!value.Any(char.IsControl)&&!value.Any(char.IsSurrogate);
    /// <summary>
    /// Allows at most four decimal places. For 1.23456, rounding gives 1.2346, which differs, so it
    /// fails. 1.50000 passes because decimal equality ignores trailing zeros. The default maximum
    /// equals MaximumTotal.
    /// </summary>
    public static bool Money(decimal amount,decimal maximum=160000000000m)
        =>amount>=0m&&amount<=maximum&&decimal.Round(amount,4)==amount;
    /// <summary>
    /// A null currency fails, because the null-conditional length is null and never equals 3. Only
    /// three ASCII capitals pass.
    /// </summary>
    public static bool ValidTariff(SimulationTicketTariff tariff)
        =>tariff is not null
        &&Money(tariff.FarePerPerson,MaximumFare)
        &&tariff.Currency?.Length==3&&tariff.Currency.All(c=>c>='A'&&c<='Z')
        &&tariff.NominalYear is >=1 and<=9999
        &&Text(tariff.FareBasis);
    public static bool ValidPlan(SimulationTicketBookPlan plan)
        =>plan is not null&&plan.StationJobId!=Guid.Empty
        &&ValidTariff(plan.Tariff);
    public static bool ValidReconciliation(SimulationTicketReconciliation value)
        =>value is not null&&Money(value.ReportedTotal)&&Text(value.Note,true);
    /// <summary>
    /// Returns true when at least one ticket-specific field is set, whatever the action.
    /// </summary>
    public static bool HasFields(SimulationOperationsCommand command)
        =>!(command.TicketBookId is null&&command.TicketAssignmentGeneration is null
        &&command.TicketPlan is null&&command.TicketGroupId is null
        &&command.TicketId is null&&command.TicketCollectionEvidence is null
        &&command.TicketReconciliation is null);
    public static bool ValidCommand(SimulationOperationsCommand command)
    {
        // ExpectedRevision must lie between 1 and long.MaxValue minus one.
        if(command is null||!IsAction(command.Action)||command.SessionId==Guid.Empty
           ||command.ExpectedRevision is<1 or long.MaxValue)return false;
        // The job, conductor job and ticket book ids must be non-empty and all different from one
        // another. Any field of another command family makes the command invalid.
        if(command.JobId==Guid.Empty||command.ConductorJobId is null
           ||command.ConductorJobId==Guid.Empty
           ||command.ConductorJobId==command.JobId
           ||command.TicketBookId is null||command.TicketBookId==Guid.Empty
           ||command.TicketBookId==command.JobId
           ||command.TicketBookId==command.ConductorJobId
           ||command.ScheduleId is not null||command.TrainId is not null
           ||command.Text is not null||command.NpcPersonaId is not null
           ||command.NpcEra is not null||command.DispatcherRequestId is not null
           ||command.FreightPlan is not null||command.FreightExecution is not null
           ||command.YardmasterJobId is not null
           ||command.YardmasterAssignmentGeneration is not null
           ||command.YardmasterPlan is not null
           ||command.InspectionId is not null
           ||command.EngineerAssignmentGeneration is not null
           ||command.HostlerPlan is not null
           ||command.HostlerAssignmentGeneration is not null
           ||command.HostlerRollingStockId is not null
           ||command.HostlerService is not null
           ||command.PassengerPlan is not null
           ||command.PassengerGroupId is not null
           ||command.StationJobId is not null
           ||command.StationAssignmentGeneration is not null
           ||command.StationPlan is not null||command.StationReport is not null)
            return false;
        // Create may carry only the plan and no assignment generation.
        if(command.Action==Create)
            return ValidPlan(command.TicketPlan)
                   &&command.TicketAssignmentGeneration is null
                   &&command.TicketGroupId is null&&command.TicketId is null
                   &&command.TicketCollectionEvidence is null
                   &&command.TicketReconciliation is null;
        // Every other action must not carry a plan and needs a generation from 0 to long.MaxValue
        // minus one. A null generation fails, because null never matches the range pattern.
        if(command.TicketPlan is not null||command.TicketAssignmentGeneration is not
           (>=0 and<long.MaxValue))return false;
        // Each action allows exactly its own ticket field. Claim and Release fall to the default
        // arm, so they carry only the book id and generation.
        return command.Action switch
        {
          Issue=>command.TicketGroupId is not null&&command.TicketGroupId!=Guid.Empty
                 &&command.TicketId is null
                 &&command.TicketCollectionEvidence is null
                 &&command.TicketReconciliation is null,
          Collect=>command.TicketId is not null&&command.TicketId!=Guid.Empty
                   &&command.TicketGroupId is null
                   &&Text(command.TicketCollectionEvidence)
                   &&command.TicketReconciliation is null,
          Validate=>command.TicketId is not null&&command.TicketId!=Guid.Empty
                    &&command.TicketGroupId is null
                    &&command.TicketCollectionEvidence is null
                    &&command.TicketReconciliation is null,
          Reconcile=>ValidReconciliation(command.TicketReconciliation)
                     &&command.TicketId is null&&command.TicketGroupId is null
                     &&command.TicketCollectionEvidence is null,
          _=>command.TicketId is null&&command.TicketGroupId is null
             &&command.TicketCollectionEvidence is null
             &&command.TicketReconciliation is null
        };
    }
}
