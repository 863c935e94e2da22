/*
 * Validates baggage-work commands for the simulation's operations protocol, covering action names,
 * size limits, capacity plans, check plans and which fields each action may carry. ValidCommand
 * first rejects any command carrying fields that belong to other job kinds, then narrows by
 * action, calling ValidPlan, ValidCheck, CheckNumber and EmptySelection as each action requires.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
namespace RenvaTor.Runtime.Contracts;
public sealed record SimulationBaggageItem(SimulationBaggageCheck Check,string Stage,Guid? RollingStockId);
public sealed record SimulationBaggageLocation(SimulationConductorEquipment Equipment,Guid? TrainId,Guid? CutId,int? ServiceLegIndex,ImmutableArray<SimulationPassengerTrackSpan> Footprint,int LoadedPieces,Guid? ReservedConductorJobId,bool HandlingOpen);
public sealed record SimulationBaggagePlan(ImmutableArray<SimulationBaggageCapacity> Capacity);
public static class SimulationBaggageProtocol
{
 public const int MaximumUnits=32,MaximumChecks=16,MaximumPieces=10000,MaximumEvents=192,MaximumTextLength=240,MaximumCheckNumberLength=64;
 public const string Create="create-baggage-work",Claim="claim-baggage-work",Release="release-baggage-work",Issue="issue-baggage-check",
  Receive="receive-baggage",Tag="tag-baggage",BeginHandling="begin-baggage-handling",Load="load-baggage",Unload="unload-baggage",
  Secure="secure-baggage-equipment",Deliver="claim-checked-baggage";
 public static bool IsAction(string action)=>action is Create or Issue or Claim or Release or Receive or Tag or BeginHandling or Load or Unload or Secure or Deliver;
 public static bool Text(string? value)=>SimulationTicketBookProtocol.Text(value,false);
 /// <summary>
 /// Text runs first, so a null value fails before the Length access is reached.
 /// </summary>
 public static bool CheckNumber(string? value)=>Text(value)&&value!.Length<=MaximumCheckNumberLength;
 /// <summary>
 /// A plan needs 1 to 32 rows, each with a non-empty rolling stock id and a capacity of 1 to 10000.
 /// Ids must also be unique: two rows with the same id give a Distinct count of 1 against a length
 /// of 2, so the plan fails.
 /// </summary>
 public static bool ValidPlan(SimulationBaggagePlan? plan)=>plan is not null && !plan.Capacity.IsDefaultOrEmpty && plan.Capacity.Length<=MaximumUnits && plan.Capacity.All(row=>row is not null&&row.RollingStockId!=Guid.Empty&&row.MaximumPieces is>=1 and <=MaximumPieces)&&plan.Capacity.Select(row=>row.RollingStockId).Distinct().Count()==plan.Capacity.Length;
 public static bool ValidCheck(SimulationBaggageCheckPlan? plan)=>plan is not null&&plan.TicketBookId!=Guid.Empty&&plan.TicketId!=Guid.Empty&&CheckNumber(plan.CheckNumber)&&plan.Pieces is>=1 and<=MaximumPieces&&Text(plan.Description);
 /// <summary>
 /// True as soon as any one baggage-specific field is set.
 /// </summary>
 public static bool HasFields(SimulationOperationsCommand c)=>c.BaggageJobId is not null||c.BaggageAssignmentGeneration is not null||c.BaggagePlan is not null||c.BaggageCheckPlan is not null||c.BaggageCheckId is not null||c.BaggageRollingStockId is not null||c.BaggageEvidence is not null||c.BaggagePresentedCheckNumber is not null;
 public static bool ValidCommand(SimulationOperationsCommand? c)
 {
  // Common gate: ExpectedRevision must lie between 1 and long.MaxValue exclusive. The session,
  // job, conductor job and baggage job ids must be present and non-empty, and the three job ids
  // must be pairwise distinct. Every field owned by other job kinds must be null.
  if(c is null||!IsAction(c.Action)||c.SessionId==Guid.Empty||c.ExpectedRevision is <1 or long.MaxValue||c.JobId==Guid.Empty||c.ConductorJobId is null||c.ConductorJobId==Guid.Empty||c.BaggageJobId is null||c.BaggageJobId==Guid.Empty||c.BaggageJobId==c.JobId||c.BaggageJobId==c.ConductorJobId||c.ConductorJobId==c.JobId||c.ScheduleId is not null||c.TrainId is not null||c.Text is not null||c.NpcPersonaId is not null||c.NpcEra is not null||c.DispatcherRequestId is not null||c.FreightPlan is not null||c.FreightExecution is not null||c.YardmasterJobId is not null||c.YardmasterAssignmentGeneration is not null||c.YardmasterPlan is not null||c.InspectionId is not null||c.EngineerAssignmentGeneration is not null||c.HostlerPlan is not null||c.HostlerAssignmentGeneration is not null||c.HostlerRollingStockId is not null||c.HostlerService is not null||c.PassengerPlan is not null||c.PassengerGroupId is not null||c.PassengerAllocations is not null||c.PassengerCutId is not null||c.StationJobId is not null||c.StationAssignmentGeneration is not null||c.StationPlan is not null||c.StationReport is not null||c.TicketBookId is not null||c.TicketPlan is not null||c.TicketGroupId is not null||c.TicketId is not null||c.TicketCollectionEvidence is not null||c.TicketReconciliation is not null)
   return false;
  // Create carries only a valid capacity plan, with no generations, check plan or selection
  // fields.
  if(c.Action==Create)
   return ValidPlan(c.BaggagePlan)&&c.BaggageAssignmentGeneration is null&&c.BaggageCheckPlan is null&&c.TicketAssignmentGeneration is null&&EmptySelection(c);
  // Every action other than Create must not carry a capacity plan.
  if(c.BaggagePlan is not null)
   return false;
  // Issue is checked against the ticket assignment generation, from 0 to int.MaxValue minus one,
  // rather than the baggage generation.
  if(c.Action==Issue)
   return ValidCheck(c.BaggageCheckPlan)&&c.TicketAssignmentGeneration is >=0 and<int.MaxValue&&c.BaggageAssignmentGeneration is null&&EmptySelection(c);
  // Every remaining action needs a baggage generation from 0 to long.MaxValue minus one, and must
  // not carry a check plan or ticket generation.
  if(c.BaggageCheckPlan is not null||c.TicketAssignmentGeneration is not null||c.BaggageAssignmentGeneration is null or <0 or long.MaxValue)
   return false;
  if(c.Action is Claim or Release)
   return EmptySelection(c);
  // Every action past Claim and Release must supply evidence text.
  if(!Text(c.BaggageEvidence))
  return false;
  // BeginHandling and Secure target a rolling stock unit and never a check.
  if(c.Action is BeginHandling or Secure)
   return c.BaggageRollingStockId is Guid gid&&gid!=Guid.Empty&&c.BaggageCheckId is null&&c.BaggagePresentedCheckNumber is null;
  if(c.BaggageCheckId is not Guid id||id==Guid.Empty)
   return false;
  if(c.Action==Load)
   return c.BaggageRollingStockId is Guid rid&&rid!=Guid.Empty&&c.BaggagePresentedCheckNumber is null;
  // This covers Receive, Tag, Unload and Deliver, none of which may name rolling stock. Tag and
  // Deliver must present a valid check number, while Receive and Unload must not present one.
  return c.BaggageRollingStockId is null&&(c.Action is Tag or Deliver?CheckNumber(c.BaggagePresentedCheckNumber):c.BaggagePresentedCheckNumber is null);
 }
 static bool EmptySelection(SimulationOperationsCommand c)=>c.BaggageCheckId is null&&c.BaggageRollingStockId is null&&c.BaggageEvidence is null&&c.BaggagePresentedCheckNumber is null;
}
