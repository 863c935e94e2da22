/*
 * Checks ground-coordinator staffing in physical operations snapshots. Valid checks a single
 * snapshot: each staffing row must belong to a conductor job with ground work, and any assignment
 * is checked by replaying its event log and comparing the result with the stored fields. Retains
 * compares two snapshots of the same operating session. Stored events may only be extended, and
 * identity or AssignmentRequired changes must come from an assign command on that job or, with no
 * command, from a higher generation. Matches combines both checks to confirm that a coordinator
 * command took effect.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using F = RenvaTor.Runtime.Contracts.PhysicalGroundProtocol;
namespace RenvaTor.Presentation.Accounts;
/// <summary>
/// A snapshot passes only with a non-default list of at most 128 non-null rows whose GroundJobId
/// values are distinct. The per-row lambda returns false for any row it cannot tie to a conductor
/// job's ground work, or whose candidates and reason fail the dispatcher staffing check; a row
/// without an assignment passes at that point.
/// </summary>
internal static class PhysicalGroundCoordinationValidation{internal static bool Valid(PhysicalOperationsSnapshot snapshot)=>!snapshot.GroundStaffing.IsDefault&&snapshot.GroundStaffing.Length<=128&&!snapshot.GroundStaffing.Any(row=>row==null)&&snapshot.GroundStaffing.Select(row=>row.GroundJobId).Distinct().Count()==snapshot.GroundStaffing.Length&&snapshot.GroundStaffing.All(row=>
 {
  // Generation must lie between 1 and long.MaxValue minus one, a pending order must be one of the
  // ground work's orders, and while Status is "active" every assignment must have
  // AssignmentRequired set. The replay then needs events numbered 1, 2, 3 and so on, with nonzero
  // ids, ticks not past CompletedTick within the operating session, and coordinator actions. An
  // assign raises the generation by one and switches persona, a release clears the assignment, and
  // any other action must name a known order for the current persona and generation.
  var child=snapshot.Operations?.ConductorJobs.FirstOrDefault(child=>child.GroundWork?.GroundJobId==row.GroundJobId);if(child?.GroundWork is not {} work||!UserAccountHttpTransport.ValidDispatcherStaffing(new(row.Candidates,null,row.Reason)))return false;var assignment=row.Assignment;if(assignment==null)return true;if(assignment.GroundJobId!=row.GroundJobId||assignment.PersonaId==Guid.Empty||assignment.TemplateId==Guid.Empty||assignment.Generation is<1 or long.MaxValue||!PhysicalOperationsProtocol.ValidText(assignment.Name)||!PhysicalOperationsProtocol.ValidText(assignment.Era)||(assignment.PendingOrderId is {} pending&&(pending==Guid.Empty||!work.Orders.Any(order=>order.OrderId==pending)))||(snapshot.Status=="active"&&!assignment.AssignmentRequired)||assignment.Events.IsDefaultOrEmpty||assignment.Events.Length>256)return false;var generation=0L;var person=Guid.Empty;Guid?current=null;var assigned=false;foreach(var item in assignment.Events.Select((entry,index)=>(entry,index)))
  {var op=item.entry;if(op?.Sequence!=item.index+1L||op.SessionId==Guid.Empty||op.Tick<0||(op.SessionId==snapshot.OperatingSessionId&&op.Tick>snapshot.CompletedTick)||op.PersonaId==Guid.Empty||op.RequestedByOperatorId==Guid.Empty||!F.IsCoordinatorAction(op.Action))return false;if(op.Action=="assign-ground-coordinator"){if(op.Generation!=generation+1||op.OrderId!=null)return false;generation=op.Generation;person=op.PersonaId;current=null;assigned=true;}else {if(op.Generation!=generation||op.PersonaId!=person)return false;if(op.Action=="release-ground-coordinator"){if(op.OrderId!=null)return false;current=null;assigned=false;}else {if(!assigned||op.OrderId is not {} order||!work.Orders.Any(item=>item.OrderId==order))return false;current=op.OrderId;}}}
  // The replayed state must equal the stored one; for example events assign, order-X, release
  // leave generation 1, no pending order and nothing assigned, which passes only when
  // AssignmentRequired is true (a release marks the row as needing assignment).
  return generation==assignment.Generation&&person==assignment.PersonaId&&current==assignment.PendingOrderId&&(assignment.AssignmentRequired||assigned);
  });internal static bool Retains(PhysicalOperationsSnapshot before,PhysicalOperationsSnapshot after,SimulationOperationsCommand? command){if(before is null||before.OperatingSessionId!=after.OperatingSessionId)return true;foreach(var old in before.GroundStaffing){var match=after.GroundStaffing.FirstOrDefault(row=>row.GroundJobId==old.GroundJobId);if(match is null)return false;var prior=old.Assignment;if(prior!=null){var assignment=match.Assignment;if(assignment is null||assignment.Events.Length<prior.Events.Length||!assignment.Events.Take(prior.Events.Length).SequenceEqual(prior.Events)||((command?.GroundJobId==old.GroundJobId)is not true&&command is not null&&!(assignment.Events.Length==prior.Events.Length&&assignment.PendingOrderId==prior.PendingOrderId))||((command?.GroundJobId==old.GroundJobId)is not true||command.Action!="assign-ground-coordinator")&&(command is not null||assignment.Generation<=prior.Generation)&&(assignment.PersonaId!=prior.PersonaId||assignment.TemplateId!=prior.TemplateId||assignment.Name!=prior.Name||assignment.Era!=prior.Era||assignment.Generation!=prior.Generation)||(prior.AssignmentRequired&&!assignment.AssignmentRequired&&((command?.GroundJobId==old.GroundJobId)is not true||command.Action!="assign-ground-coordinator")&&(command is not null||assignment.Generation<=prior.Generation)))return false;}}return true;}
  /// <summary>
  /// A confirmed coordinator step: a valid snapshot whose staffing row for the command's ground job
  /// ends with an event of this session and action, requested by the actor when one is given, and
  /// that keeps what the previous snapshot held.
  /// </summary>
  internal static bool Matches(PhysicalOperationsSnapshot value,PhysicalOperationsRequest? request,Guid? actor,PhysicalOperationsSnapshot? previous)
   =>request?.Command is {} command&&F.IsCoordinatorAction(command.Action)&&command.GroundJobId is {} groundJobId&&actor!=Guid.Empty&&Valid(value)
   &&value.GroundStaffing.FirstOrDefault(row=>row.GroundJobId==groundJobId) is {Assignment:{Events.IsDefaultOrEmpty:false} assignment}
   &&assignment.Events[^1] is var last&&last.SessionId==command.SessionId&&last.Action==command.Action
   &&(actor is null||last.RequestedByOperatorId==actor)&&(previous is null||Retains(previous,value,command));
}
