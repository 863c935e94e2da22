/*
 * Loads and checks saved inspection state for one layout. Read screens the raw JSON for size,
 * duplicate keys and missing car or event fields, deserializes it strictly and then calls
 * Validate. Validate calls Project, which replays every event from all work items in global
 * sequence order. The replay rebuilds work, findings and protections and throws
 * InvalidDataException on any broken rule. Validate then reserves room for the events and bytes
 * that unfinished work could still add, and throws a capacity error if that would exceed the
 * limits.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationInspectionState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeSimulationInspectionWork> Work)
{
    /// <summary>
    /// Web defaults give camelCase names, matched case-sensitively here; numbers must be JSON
    /// numbers, unknown members are rejected, and depth is capped at 12, the same as the
    /// JsonDocument parse in Read.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=false,NumberHandling=JsonNumberHandling.Strict,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=12};
    /// <summary>
    /// Ceiling for the UTF-8 size of the raw input and for the serialized state plus the growth
    /// reserved in Validate.
    /// </summary>
    internal const int MaximumBytes=131072;
    /// <summary>
    /// The document pass runs before deserializing: every car and event must carry all listed
    /// fields, though an explicit null passes and is judged later in Project. A missing work,
    /// equipment or events property (KeyNotFoundException) or a non-array
    /// (InvalidOperationException) is rewrapped under the same code. An InvalidDataException raised
    /// inside the try is not matched by the filter and escapes unchanged.
    /// </summary>
    internal static NativeSimulationInspectionState Read(string json,Guid layoutId){if(string.IsNullOrWhiteSpace(json)||System.Text.Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw Invalid();try{using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=12});CheckProperties(document.RootElement);foreach(var work in document.RootElement.GetProperty("work").EnumerateArray()){foreach(var car in work.GetProperty("equipment").EnumerateArray())Required(car,"rollingStockId","name","roadName","roadNumber","rollingStockType","isLocomotive","declaredPosition");foreach(var entry in work.GetProperty("events").EnumerateArray())Required(entry,"eventId","sequence","inspectionId","sessionId","tick","operatorId","assignmentGeneration","kind","carId","focus","outcome","severity","text","findingId");}if(JsonSerializer.Deserialize<NativeSimulationInspectionState>(json,Json) is not {} state)throw Invalid();Validate(state,layoutId);return state;}catch(Exception exception)when(exception is JsonException or KeyNotFoundException or InvalidOperationException){throw new InvalidDataException("simulation_inspection_state_invalid",exception);}}
    /// <summary>
    /// For each work still checking, unobserved non-locomotive cars drive the reserve; for example,
    /// 3 such cars with 1 observed reserve 2*4400+4500=13300 bytes and 2*2+3=7 units.
    /// </summary>
    internal static void Validate(NativeSimulationInspectionState state,Guid layoutId){var (works,findings,protections)=Project(state,layoutId);long cost=0,units=0;foreach(var work in works.Where(row=>row.Status=="checking")){var cars=work.Equipment.Count(car=>!car.IsLocomotive&&!work.Events.Any(entry=>entry.Kind=="observe"&&entry.CarId is {} id&&id==car.RollingStockId));cost+=cars*4400L+4500;units+=cars*2L+3;}
        // An open finding reserves 8000 bytes and 2 units, a resolution-recorded one 4000 and 1,
        // and a cleared one nothing.
        foreach(var finding in findings.Where(row=>row.Status!="cleared")){cost+=finding.Status=="open"?8000:4000;units+=finding.Status=="open"?2:1;}
        // Revision-1 equals the event count, because sequences start at 2 and Revision must equal
        // the last one; for example, Revision 10 with 7 reserved units gives 16, within 512.
        if(state.Work.Length>32||findings.Length>128||state.Revision-1+units>512||JsonSerializer.SerializeToUtf8Bytes(state,Json).Length+cost>MaximumBytes)throw Capacity();}
    internal static (ImmutableArray<SimulationInspectionWork> Work,ImmutableArray<SimulationInspectionFinding> Findings,ImmutableArray<SimulationInspectionProtection> Protections)Project(NativeSimulationInspectionState state,Guid layoutId){if(state.SchemaVersion!=1||layoutId==Guid.Empty||state.LayoutId!=layoutId||state.Work.IsDefault)throw Invalid();
        var works=new Dictionary<Guid,SimulationInspectionWork>();var findings=new Dictionary<Guid,SimulationInspectionFinding>();var flags=new Dictionary<Guid,SimulationInspectionProtection>();var event_ids=new HashSet<Guid>();var expected=1L;
        // Each work starts as checking at generation 0, with no claimant and no events; its events
        // are added back during replay. Inspection ids and car ids must be unique, each train
        // needs a non-locomotive car, and every event must carry its work's inspection id.
        foreach(var work in state.Work){if(work is null||work.InspectionId==Guid.Empty||work.TrainId==Guid.Empty||work.Equipment is not {IsDefaultOrEmpty:false} equipment||equipment.Length>512||work.Events is not {IsDefaultOrEmpty:false}||work.Events.Any(entry=>entry is null||entry.InspectionId!=work.InspectionId)||work.Equipment.Any(car=>car is null||car.RollingStockId==Guid.Empty||car.Name is null||car.RoadName is null||car.RoadNumber is null||car.RollingStockType is null)||work.Equipment.Select(car=>car.RollingStockId).Distinct().Count()!=work.Equipment.Length||!work.Equipment.Any(car=>!car.IsLocomotive)||!works.TryAdd(work.InspectionId,new(work.InspectionId,work.TrainId,"checking",work.Equipment,null,null,0,null,null,true,false,null,ImmutableArray<string>.Empty,ImmutableArray<SimulationInspectionEvent>.Empty)))throw Invalid();}
        // Events from all works are replayed together by Sequence, which must run 2, 3, 4 and so
        // on with no gaps or repeats. ValidCommand receives the prior sequence and the generation
        // before the event: null for create and one less for claim.
        foreach(var entry in state.Work.SelectMany(work=>work.Events).OrderBy(entry=>entry.Sequence))
        {if(entry is null||!works.TryGetValue(entry.InspectionId,out var work)||!event_ids.Add(entry.EventId)||entry.EventId==Guid.Empty||entry.Sequence!=++expected||entry.Tick<0||entry.SessionId==Guid.Empty||entry.OperatorId==Guid.Empty||entry.AssignmentGeneration<0||!SimulationInspectionProtocol.ValidCommand(new(entry.SessionId,entry.Sequence-1,entry.Kind,work.TrainId,work.InspectionId,entry.Kind=="create"?null:entry.Kind=="claim"?entry.AssignmentGeneration-1:entry.AssignmentGeneration,entry.CarId,entry.Focus,entry.Outcome,entry.Severity,entry.Text,entry.FindingId,true))||work.Status=="completed")throw Invalid();
            // Create must open its work at generation 0. Claim raises the generation by exactly
            // one and records the operator. Other kinds must match the current generation and,
            // except release-protection, come from the last claimant; for example, after two
            // claims a focus tagged generation 1 fails.
            if(entry.Kind=="create"){if(work.Events.Length!=0||entry.AssignmentGeneration!=0)throw Invalid();}else{if(work.Events.Length==0||work.Events[0].Kind!="create")throw Invalid();if(entry.Kind=="claim"){if(entry.AssignmentGeneration!=work.AssignmentGeneration+1)throw Invalid();work=work with{AssignmentGeneration=entry.AssignmentGeneration,LastAssignedOperatorId=entry.OperatorId};}else if(entry.AssignmentGeneration!=work.AssignmentGeneration||work.LastAssignedOperatorId is null||(entry.Kind!="release-protection"&&work.LastAssignedOperatorId!=entry.OperatorId))throw Invalid();}
            switch(entry.Kind){
                // Only one protection per inspection is allowed; it belongs to the acting operator
                // and covers every car id in the train.
                case"protect":if(!flags.TryAdd(work.InspectionId,new(work.InspectionId,work.TrainId,entry.OperatorId,work.Equipment.Select(car=>car.RollingStockId).ToImmutableArray(),entry.Sequence)))throw Invalid();break;
                // Release is exempt from the claimant check but must come from the protection's
                // owner, so a former claimant can still release at the current generation.
                case"release-protection":if(!flags.Remove(work.InspectionId,out var flag)||flag.OwnerOperatorId!=entry.OperatorId)throw Invalid();break;
                // Focus requires a protection owned by the acting operator and must name a
                // non-locomotive car of this train.
                case"focus":RequireProtected(work,entry,flags);if(!work.Equipment.Any(car=>car.RollingStockId==entry.CarId!.Value&&!car.IsLocomotive))throw Invalid();work=work with{FocusCarId=entry.CarId,Focus=entry.Focus};break;
                // An observation must match the current focus car and focus, and a defect opens a
                // finding whose id must be new.
                case"observe":RequireProtected(work,entry,flags);if(work.FocusCarId!=entry.CarId||work.Focus!=entry.Focus)throw Invalid();if(entry.Outcome=="defect"&&!findings.TryAdd(entry.FindingId!.Value,new(entry.FindingId!.Value,work.InspectionId,entry.CarId!.Value,entry.Focus,entry.Severity,entry.Text,"open",entry.Sequence,null,null,null,null)))throw Invalid();break;
                // A resolution may be recorded again and wipes any earlier reinspection. Reinspect
                // needs a recorded resolution; a clear outcome clears the finding, and any other
                // outcome reopens it.
                case"record-resolution":case"reinspect":RequireProtected(work,entry,flags);if(!findings.TryGetValue(entry.FindingId!.Value,out var finding)||finding.Status=="cleared"||!work.Equipment.Any(car=>car.RollingStockId==finding.RollingStockId&&!car.IsLocomotive))throw Invalid();if(entry.Kind=="record-resolution")findings[finding.FindingId]=finding with{Status="resolution-recorded",ResolutionReport=entry.Text,ResolutionSequence=entry.Sequence,ReinspectionReport=null,ReinspectionSequence=null};else{if(finding.Status!="resolution-recorded")throw Invalid();findings[finding.FindingId]=finding with{Status=entry.Outcome=="clear"?"cleared":"open",ReinspectionReport=entry.Text,ReinspectionSequence=entry.Sequence};}break;
                // Completion needs the protection released and an earlier observe for every
                // non-locomotive car; after it, every later event for this work is rejected.
                case"complete":if(flags.ContainsKey(work.InspectionId)||work.Equipment.Any(car=>!car.IsLocomotive&&!work.Events.Any(row=>row.Kind=="observe"&&row.CarId is {} id&&id==car.RollingStockId)))throw Invalid();work=work with{Status="completed"};break;}
                // The work is stored back with this event appended, so the create-first rule and
                // the observe checks see it.
                works[work.InspectionId]=work with{Events=work.Events.Add(entry)};}
        // Revision must equal the last sequence. Works come back in input order, findings by
        // report sequence and protections by applied sequence.
        return state.Revision!=expected||works.Values.Any(work=>work.Events.Length==0)?throw Invalid():(state.Work.Select(work=>works[work.InspectionId]).ToImmutableArray(),findings.Values.OrderBy(row=>row.ReportSequence).ToImmutableArray(),flags.Values.OrderBy(row=>row.AppliedSequence).ToImmutableArray());}
    private static void RequireProtected(SimulationInspectionWork work,SimulationInspectionEvent entry,Dictionary<Guid,SimulationInspectionProtection> flags){if(!flags.TryGetValue(work.InspectionId,out var flag)||flag.OwnerOperatorId!=entry.OperatorId)throw Invalid();}
    private static InvalidDataException Invalid()=>new("simulation_inspection_state_invalid");private static InvalidDataException Capacity()=>new("simulation_inspection_capacity_exceeded");
    /// <summary>
    /// Only the presence of each name is checked, not its value or type.
    /// </summary>
    private static void Required(JsonElement row,params string[] names){if(row.ValueKind!=JsonValueKind.Object||names.Any(name=>!row.TryGetProperty(name,out _)))throw Invalid();}
    /// <summary>
    /// Duplicate keys are rejected at every depth; names compare ordinally, so keys differing only
    /// in case both pass.
    /// </summary>
    private static void CheckProperties(JsonElement element){if(element.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var property in element.EnumerateObject()){if(!names.Add(property.Name))throw Invalid();CheckProperties(property.Value);}}else if(element.ValueKind==JsonValueKind.Array)foreach(var value in element.EnumerateArray())CheckProperties(value);}
}
