/*
 * Checks a conductor job's station cargo by replaying its event log from a fresh plan and
 * requiring the result to match the stored items, handling windows, claim owner and generation,
 * throwing InvalidState on any difference. Small helpers read the same cargo state to tell whether
 * it is finished, whether a stop is done and how many events remain. The validator shares the
 * `lookup` and `jobs` members to keep the cargo job id from colliding with any work id held by
 * this or another conductor job.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalOperatingConductor
{
 /// <summary>
 /// Finished means every item is handed off and no handling window is left open.
 /// </summary>
 private static bool CargoFinished(OrganizationStationCargoState cargo) => cargo.Items.All(item=>item.Stage=="handed-off")&&cargo.Handling.All(window=>!window.Open);
 /// <summary>True while cargo plus handling still can take a step.</summary>
 private static bool CargoTripPending(OrganizationConductorJobState state)=>state.StationCargo is {} s&&(s.Handling.Any(window=>window.Open)||s.Items.Any(item=>item.Stage!="unloaded"&&item.Stage!="handed-off"));
 /// <summary>
 /// A stop is done when no window is open there, items starting there are at least loaded, and
 /// items ending there are unloaded or handed off; a job with no station cargo counts as done at
 /// every stop.
 /// </summary>
 private static bool CargoStopDone(OrganizationConductorJobState state,int stop)=>state.StationCargo is not {} cargo||(!cargo.Handling.Any(window=>window.Open&&window.LegIndex==stop)&&cargo.Items.All(item=>(item.Consignment.OriginLegIndex!=stop||item.Stage is "loaded" or "unloaded" or "handed-off")&&(item.Consignment.DestinationLegIndex!=stop||item.Stage is "unloaded" or "handed-off")));
 /// <summary>
 /// Each stage has a fixed weight, and each open window and a constant 2 are added. For example,
 /// one planned item, one loaded item and one open window give 9+4+1+2=16.
 /// </summary>
 private static int RemainingCargoEvents(OrganizationStationCargoState state)=>state.Items.Sum(item=>item.Stage switch{"planned"=>9,"received"=>8,"tagged"=>7,"loaded"=>4,"unloaded"=>1,_=>0})+state.Handling.Count(window=>window.Open)+2;
 /// <summary>
 /// Static checks on ids, plan, capacity and sizes come first. Then each event is replayed in
 /// order, and the final replay must equal the stored state exactly.
 /// </summary>
 private void ValidateStationCargo(OrganizationConductorJobState conductor)
 {
  var cargo=conductor.StationCargo;
  if(cargo is null)return;
  var service=ServiceState(conductor);
  var context=lookup(conductor.EngineerJobId);
  // The cargo job id must not collide with baggage, station, ticket book or other jobs' ids. Every
  // capacity unit must be a non-locomotive car in the equipment or in a parked cut. The generation
  // must stay below long.MaxValue, handling windows may not outnumber capacity entries, and there
  // may be 1 to 192 events and at most 16 service stops.
  if(cargo.CargoJobId==Guid.Empty||OccupiedWorkIdExceptCargo(cargo.CargoJobId,conductor)||(conductor.Passenger?.Baggage?.BaggageJobId)==cargo.CargoJobId||Stations(conductor.Passenger).Any(station=>station.StationJobId==cargo.CargoJobId)||TicketBooks(conductor.Passenger).Any(book=>book.TicketBookId==cargo.CargoJobId)||cargo.Items.IsDefaultOrEmpty||cargo.Items.Any(item=>item is null||item.Consignment is null)||!SimulationStationCargoProtocol.ValidPlan(new SimulationStationCargoPlan(cargo.Capacity,cargo.Items.Select(item=>item.Consignment).ToImmutableArray()))||cargo.Capacity.Any(capacity=>!conductor.Equipment.Any(car=>!car.IsLocomotive&&car.RollingStockId==capacity.RollingStockId)&&!service.ParkedCuts.Any(cut=>cut.CarIds.Contains(capacity.RollingStockId)))||cargo.AssignmentGeneration is < 0 or long.MaxValue||cargo.Handling.IsDefault||cargo.Handling.Length>cargo.Capacity.Length||cargo.Handling.Any(window=>window is null)||cargo.Events.IsDefaultOrEmpty||cargo.Events.Length>192||!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(conductor)||ServiceStops(conductor).Length>16)throw InvalidState();
  var itinerary=context?.Plan;
  // A stored item already handed off is rejected outright, as is a finished cargo below.
  if(itinerary is null||cargo.Items.Any(item=>item.Stage=="handed-off"))throw InvalidState();
  // The replay starts every consignment at "planned" with no rolling stock, in stored item order.
  var replay=cargo.Items.Select(item=>new SimulationStationCargoProgress(item.Consignment,"planned",null)).ToList();
  var handling=new Dictionary<Guid,SimulationBaggageHandling>();
  // These track the latest claim. A release clears only `assigned`, so `owner` still names the
  // last claimant when compared at the end.
  var owner=(Guid?)null;var claimSession=(Guid?)null;var generation=0L;var assigned=false;var stops=ServiceStops(conductor);
  foreach(var(entry,index)in cargo.Events.Select((entry,index)=>(entry,index)))
  {
   // Owner-gated events must come from the current claim's operator, session and generation.
   void RequireStationCargoClaim(ref long current){if(!assigned||owner!=entry.OperatorId||claimSession!=entry.SessionId||current!=entry.AssignmentGeneration)throw InvalidState();}
   // Cargo is handled only at a stop the passenger service makes.
   void BoardStationCargo(int leg){if(!stops.Contains(leg))throw InvalidState();}
   // Sequences must run 1, 2, 3… without gaps, and only the first event may create the work.
   // Create, claim and release events must carry no consignment, unit, leg, pieces, evidence,
   // reference or recipient.
   if(entry is null||entry.Sequence!=index+1||entry.SessionId==Guid.Empty||entry.OperatorId==Guid.Empty||entry.Tick<0||entry.AssignmentGeneration<0||!SimulationStationCargoProtocol.IsAction(entry.Kind)||entry.Kind=="create-station-cargo-work"!=(index==0)||(entry.Kind is "create-station-cargo-work" or "claim-station-cargo-work" or "release-station-cargo-work"?entry.ConsignmentId is not null||entry.RollingStockId is not null||entry.LegIndex is not null||entry.HandledPieces is not null||entry.Evidence is not null||entry.PresentedReference is not null||entry.Recipient is not null:false))throw InvalidState();
   switch(entry.Kind)
   {
    case "create-station-cargo-work":if(entry.AssignmentGeneration!=0)throw InvalidState();break;
    // Each claim must raise the generation by exactly one: create at 0, then claims at 1, 2 and so
    // on. A claim is accepted even while another is held and replaces its owner.
    case "claim-station-cargo-work":if(entry.AssignmentGeneration!=generation+1)throw InvalidState();generation=entry.AssignmentGeneration;owner=entry.OperatorId;claimSession=entry.SessionId;assigned=true;break;
    case "release-station-cargo-work":RequireStationCargoClaim(ref generation);assigned=false;break;
    case "begin-station-cargo-handling":
    case "secure-station-cargo-equipment":RequireStationCargoClaim(ref generation);
     // Window events name a capacity unit at a service stop with evidence text and no consignment
     // fields.
     if(entry.RollingStockId is not{} unit||cargo.Capacity.All(capacity=>capacity.RollingStockId!=unit)||entry.LegIndex is not{} leg||!stops.Contains(leg)||entry.ConsignmentId is not null||entry.HandledPieces is not null||entry.PresentedReference is not null||entry.Recipient is not null||!SimulationStationCargoProtocol.Text(entry.Evidence))throw InvalidState();
     BoardStationCargo(leg);var opening=entry.Kind=="begin-station-cargo-handling";
     var actual=handling.GetValueOrDefault(unit);
     // Opening needs no open window on that unit. Closing needs the unit's open window at this
     // same leg.
     if(opening?actual?.Open==true:actual is null||!actual.Open||actual.LegIndex!=leg)throw InvalidState();
     // A window cannot close while something on that unit is still loaded for this leg, so
     // unloading has to come first.
     if(!opening&&replay.Any(item=>item.Stage=="loaded"&&item.RollingStockId==unit&&item.Consignment.DestinationLegIndex==leg))throw InvalidState();
     handling[unit]=new(unit,leg,opening);break;
    default:
     RequireStationCargoClaim(ref generation);
     if(entry.ConsignmentId is not{} id||!SimulationStationCargoProtocol.Text(entry.Evidence))throw InvalidState();
     var row=replay.SingleOrDefault(row=>row.Consignment.ConsignmentId==id)??throw InvalidState();
     // Stages advance one step per event: planned, received, tagged, loaded, unloaded, handed-off.
     var requiredStage=entry.Kind switch{"receive-station-cargo"=>"planned","tag-station-cargo"=>"received","load-station-cargo"=>"tagged","unload-station-cargo"=>"loaded","handoff-station-cargo"=>"unloaded",_=>throw InvalidState()};
     var result=entry.Kind switch{"receive-station-cargo"=>"received","tag-station-cargo"=>"tagged","load-station-cargo"=>"loaded","unload-station-cargo"=>"unloaded",_=>"handed-off"};
     // Unload and handoff happen at the destination leg; the other steps happen at the origin leg.
     var positionLeg=entry.Kind is "unload-station-cargo" or "handoff-station-cargo"?row.Consignment.DestinationLegIndex:row.Consignment.OriginLegIndex;
     // Pieces must match the consignment. A reference is presented only on tag and handoff, and a
     // recipient only on handoff.
     if(row.Stage!=requiredStage||entry.LegIndex!=positionLeg||entry.HandledPieces!=row.Consignment.Pieces||(entry.Kind is "tag-station-cargo" or "handoff-station-cargo"?entry.PresentedReference!=row.Consignment.Reference:entry.PresentedReference is not null)||(entry.Kind=="handoff-station-cargo"?entry.Recipient!=row.Consignment.Recipient:entry.Recipient is not null))throw InvalidState();
     // Load picks a capacity unit. Every other step must repeat the row's current unit, which is
     // null before loading.
     if(entry.Kind=="load-station-cargo"){if(entry.RollingStockId is not{} loadUnit||cargo.Capacity.All(mm=>mm.RollingStockId!=loadUnit))throw InvalidState();}else if(entry.RollingStockId!=row.RollingStockId)throw InvalidState();
     if(entry.Kind is "load-station-cargo" or "unload-station-cargo")
     {
      BoardStationCargo(positionLeg);
      // Loading and unloading need the unit's window open at that leg.
      if(entry.RollingStockId is not{} cargoUnit||!handling.TryGetValue(cargoUnit,out var window)||!window.Open||window.LegIndex!=positionLeg)throw InvalidState();
     }
     // The row is replaced with its new stage and unit. For receive and tag the unit stays null.
     replay[replay.IndexOf(row)]=row with{Stage=result,RollingStockId=entry.RollingStockId};
     break;
   }
   // After each event, loaded pieces per unit must fit its MaximumPieces. For example, loads of 6
   // and 5 on a unit of 10 give 11 and throw.
   foreach(var unit in cargo.Capacity)if(replay.Where(item=>item.Stage=="loaded"&&item.RollingStockId==unit.RollingStockId).Sum(item=>item.Consignment.Pieces)>unit.MaximumPieces)throw InvalidState();
  }
  // Stored handling windows must equal the replayed ones ordered by rolling stock id.
  if(owner!=cargo.LastAssignedOperatorId||generation!=cargo.AssignmentGeneration||!replay.SequenceEqual(cargo.Items)||!handling.Values.OrderBy(window=>window.RollingStockId).SequenceEqual(cargo.Handling))throw InvalidState();
  if(CargoFinished(cargo))throw InvalidState();
 }
 /// <summary>
 /// The conductor's own job is left out of the scan because its cargo id would match itself. Its
 /// baggage, station and ticket book ids are compared in the validator instead.
 /// </summary>
 private bool OccupiedWorkIdExceptCargo(Guid cargoJobId,OrganizationConductorJobState conductor)=>cargoJobId==conductor.ConductorJobId||cargoJobId==conductor.EngineerJobId||(lookup(cargoJobId)!=null&&cargoJobId!=conductor.EngineerJobId)||jobs.Where(entry=>entry.Key!=conductor.ConductorJobId).Any(entry=>OccupiesOperatingWork(entry.Value.State,cargoJobId));
 /// <summary>
 /// Every work id a conductor job holds: its own and its engineer's, its ground work, station
 /// cargo and baggage, and each of its station and ticket book jobs.
 /// </summary>
 private static bool OccupiesOperatingWork(OrganizationConductorJobState state,Guid id)=>state.ConductorJobId==id||state.EngineerJobId==id||state.GroundWork?.GroundJobId==id||state.StationCargo?.CargoJobId==id||state.Passenger?.Baggage?.BaggageJobId==id||Stations(state.Passenger).Any(station=>station.StationJobId==id)||TicketBooks(state.Passenger).Any(book=>book.TicketBookId==id);
}
