/*
 * Checks a serialized scheduler state document against the exact field layout its schema version
 * allows, then deserializes it and passes the result to the runtime history check for one layout.
 * Read walks the parsed JsonDocument from the top down. For the root, each run and each nested
 * section, it builds the list of field names that version permits, and Shape then requires the
 * object to hold exactly those names. Each small helper checks one value kind and throws the same
 * InvalidDataException on any mismatch. Strict deserialization runs only after the whole tree has
 * passed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core.Organizations;
/// <summary>Strictly presentation-binds scheduler history.</summary>
internal static class OrganizationSimulationScheduleStateReader
{
    /// <summary>
    /// Web defaults give camelCase names. Case-insensitive matching is turned off, quoted numbers
    /// are refused and unknown members fail deserialization, so the typed pass is as strict as the
    /// manual walk.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new(JsonSerializerDefaults.Web)
    {PropertyNameCaseInsensitive=false,NumberHandling=JsonNumberHandling.Strict,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=8};
    internal static OrganizationSimulationScheduleState Read(string json,Guid layoutId)
    {
        // The size cap counts UTF-8 bytes, not characters: 128 * 1024 = 131072 bytes, so 131072
        // ASCII characters pass but fewer multi-byte characters may not. The try covers everything
        // after this, so parser and serializer JsonExceptions become the same
        // InvalidDataException.
        if(json==null||Encoding.UTF8.GetByteCount(json)>128*1024)throw Invalid();try
        {using JsonDocument doc=JsonDocument.Parse(json,new(){MaxDepth=8});var rootValue=doc.RootElement;
        // The version has to be read before any shape is known, because every later field list
        // depends on it.
        if(rootValue.ValueKind!=JsonValueKind.Object||!rootValue.TryGetProperty("schemaVersion",out _)) throw Invalid();
        // Integer rejects fractional and out-of-range values, so GetInt32 cannot throw here.
        Integer(rootValue,"schemaVersion");var version=rootValue.GetProperty("schemaVersion").GetInt32();
        // Each optional section below is gated on the version that allows it.
        if(version is< 1 or> 15) throw Invalid();
        // A section found in a document older than its gate is never added to the shape list, so
        // the root Shape call rejects it as an unknown field. An empty queued array is rejected,
        // so leaving the field out is the only way to express no queued entries.
        var shape=new[]{"schemaVersion","layoutId","runs"};if(version>=7&&rootValue.TryGetProperty("queued",out var queuedValue))
        {shape=[.. shape,"queued"];if(!(queuedValue.ValueKind==JsonValueKind.Array&&queuedValue.GetArrayLength() is>0 and<=64))throw Invalid();
        foreach(var value in queuedValue.EnumerateArray()){Shape(value,"scheduleId","speedStep");Identity(value,"scheduleId");Integer(value,"speedStep");}}
        // retrying holds 1 to 4096 entries, and each entry must have exactly the eight listed
        // fields.
        if(version>=13&&rootValue.TryGetProperty("retrying",out var retryingValue))
        {shape=[.. shape,"retrying"];if(!(retryingValue.ValueKind==JsonValueKind.Array&&retryingValue.GetArrayLength() is>0 and<=4096))throw Invalid();
        foreach(var value in retryingValue.EnumerateArray())
        {Shape(value,"scheduleId","trainId","speedStep","windowMs","remainingWindowMs","attempts","remainingRetryTicks","lastRefusal");Identity(value,"scheduleId");
        // trainId may be JSON null; any other value must pass Identity.
        var target=value.GetProperty("trainId");if(target.ValueKind!=JsonValueKind.Null)Identity(value,"trainId");Integer(value,"speedStep");
        // Window and attempt counts are 64-bit, while the retry tick count must fit in 32 bits.
        LongInteger(value,"windowMs");LongInteger(value,"remainingWindowMs");LongInteger(value,"attempts");Integer(value,"remainingRetryTicks");
        if(value.GetProperty("lastRefusal").ValueKind!=JsonValueKind.String)throw Invalid();}}
        // The root shape is checked only after the optional sections have been appended to the
        // list. runs may be empty but holds at most 128 entries.
        Shape(rootValue,shape);Identity(rootValue,"layoutId");var runs=rootValue.GetProperty("runs");if(runs.ValueKind!=JsonValueKind.Array||runs.GetArrayLength()>128)throw Invalid();
        // The shape list is rebuilt for each run. Field order does not matter, because Shape only
        // tests membership.
        foreach(var run in runs.EnumerateArray())
        {shape=["runId","scheduleId","trainId","sourceSha256","legIndex","legCount","stage","remainingDelayMs","speedStep","reason"];
        // TryGetProperty throws on non-objects, hence the object guard. A non-object run skips
        // every section and is then rejected by the later Shape call on the run.
        if(version>=4&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("startRetry",out var retryValue))
        {shape=[.. shape,"startRetry"];Shape(retryValue,"windowMs","remainingWindowMs","attempts","remainingRetryTicks","lastRefusal","geometrySha256","placementSha256");
        LongInteger(retryValue,"windowMs");LongInteger(retryValue,"remainingWindowMs");LongInteger(retryValue,"attempts");Integer(retryValue,"remainingRetryTicks");
        foreach(var name in new[]{"lastRefusal","geometrySha256","placementSha256"})
        {var value=retryValue.GetProperty(name);if(value.ValueKind!=JsonValueKind.String)throw Invalid();}}
        // Lap counters are 64-bit; the restart and cooldown counters must fit in 32 bits.
        if(version>=5&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("cycle",out var cycleValue))
        {shape=[.. shape,"cycle"];Shape(cycleValue,"plannedLaps","completedLaps","currentLap","remainingRestarts","firstRetainedOccurrence","restartCooldownTicks");
        foreach(var name in new[]{"plannedLaps","completedLaps","currentLap","firstRetainedOccurrence"})LongInteger(cycleValue,name);
        Integer(cycleValue,"remainingRestarts");Integer(cycleValue,"restartCooldownTicks");}
        if(version>=7&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("window",out var windowValue))
        {shape=[.. shape,"window"];
        // From version 8 the window may carry pointToPoint, and only the literal true is accepted,
        // so false can only be expressed by leaving the field out.
        if(version>=8&&windowValue.ValueKind==JsonValueKind.Object&&windowValue.TryGetProperty("pointToPoint",out var pointValue))
        {Shape(windowValue,"firstLegIndex","lastLegIndex","pointToPoint");if(pointValue.ValueKind!=JsonValueKind.True)throw Invalid();}
        else Shape(windowValue,"firstLegIndex","lastLegIndex");
        // These run after either shape branch.
        Integer(windowValue,"firstLegIndex");Integer(windowValue,"lastLegIndex");}
        if(version>=9&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("runTo",out var runToValue))
        {shape=[.. shape,"runTo"];
        // Versions 12 and later require the reversal fields; older documents carry only the three
        // block ids.
        if(version>=12)
        {var fields=new[]{"startBlockId","destinationBlockId","endBlockId","reversesAtEnd","reversals"};
        var fixedTemplate=version>=14&&runToValue.ValueKind==JsonValueKind.Object&&runToValue.TryGetProperty("templateScheduleId",out _);
        if(fixedTemplate)fields=[.. fields,"templateScheduleId"];
        // The stop point is validated before the runTo Shape call, because its name has to be in
        // fields first.
        if(version>=15&&runToValue.ValueKind==JsonValueKind.Object&&runToValue.TryGetProperty("stopPoint",out var stopValue))
        {fields=[.. fields,"stopPoint"];
        // boundaryNumber and boundaryCount come as a pair. A lone boundaryCount fails the
        // two-field shape, and a lone boundaryNumber fails the four-field shape.
        var stopFields=stopValue.ValueKind==JsonValueKind.Object&&stopValue.TryGetProperty("boundaryNumber",out _)
            ?new[]{"referenceMarkerId","trainPoint","boundaryNumber","boundaryCount"}:new[]{"referenceMarkerId","trainPoint"};
        Shape(stopValue,stopFields);Identity(stopValue,"referenceMarkerId");
        if(stopValue.GetProperty("trainPoint").ValueKind!=JsonValueKind.String)throw Invalid();
        if(stopFields.Length==4)
        {Integer(stopValue,"boundaryNumber");
        // boundaryCount must be a JSON string, not a number.
        if(stopValue.GetProperty("boundaryCount").ValueKind!=JsonValueKind.String)throw Invalid();}}
        Shape(runToValue,fields);
        if(fixedTemplate)Identity(runToValue,"templateScheduleId");Boolean(runToValue,"reversesAtEnd");Integer(runToValue,"reversals");}
        else Shape(runToValue,"startBlockId","destinationBlockId","endBlockId");
        // The three block ids are checked in both the old and the new runTo form.
        Identity(runToValue,"startBlockId");Identity(runToValue,"destinationBlockId");Identity(runToValue,"endBlockId");}
        if(version>=10&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("successor",out var successorValue))
        {shape=[.. shape,"successor"];Shape(successorValue,"stage","linkId","scheduleId","runId","remainingDelayMs","reason");
        var stage=successorValue.GetProperty("stage");var reason=successorValue.GetProperty("reason").ValueKind;
        // stage must be a string; reason may be a string or null.
        if(stage.ValueKind!=JsonValueKind.String||reason is not(JsonValueKind.String or JsonValueKind.Null))throw Invalid();
        // Each link, schedule and run reference is either null or a valid identifier.
        foreach(var name in new[]{"linkId","scheduleId","runId"})
        {var value=successorValue.GetProperty(name);if(value.ValueKind!=JsonValueKind.Null)Identity(successorValue,name);}
        Integer(successorValue,"remainingDelayMs");}
        // linkIndexes must hold 1 to 64 entries, each a non-negative 32-bit integer.
        if(version>=11&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("path",out var pathValue))
        {shape=[.. shape,"path"];Shape(pathValue,"startMemberId","linkIndexes");Identity(pathValue,"startMemberId");
        var links=pathValue.GetProperty("linkIndexes");if(links.ValueKind!=JsonValueKind.Array||links.GetArrayLength() is<1 or>64)throw Invalid();
        foreach(var value in links.EnumerateArray())if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out var bit)||bit<0)throw Invalid();}
        if(version>=6&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("shuttle",out var shuttleValue))
        {shape=[.. shape,"shuttle"];Shape(shuttleValue,"plannedTrips","completedTrips","currentTrip","remainingRestarts","reversed","firstRetainedOccurrence","restartCooldownTicks");
        foreach(var name in new[]{"plannedTrips","completedTrips","currentTrip","firstRetainedOccurrence"})LongInteger(shuttleValue,name);
        Integer(shuttleValue,"remainingRestarts");Integer(shuttleValue,"restartCooldownTicks");Boolean(shuttleValue,"reversed");}
        // traversal is tested last, so shape already holds every other section when the run shape
        // is checked here. The else after this block performs the same run check when traversal is
        // absent.
        if(version>=2&&run.ValueKind==JsonValueKind.Object&&run.TryGetProperty("traversal",out var traversalValue))
        {var documentFields=shape;shape=[.. documentFields,"traversal"];Shape(run,shape);Shape(traversalValue,"movement","firstRetainedLegIndex");
        Integer(traversalValue,"firstRetainedLegIndex");var movementValue=traversalValue.GetProperty("movement");
        var movementFields=new[]{"startEdgeId","startOffsetMm","startAlongEdge","startBlockId","forward","headLegIndex","headSpanIndex","headOffsetMm"};
        // cycle and shuttle are appended before the marker test because the single movement Shape
        // call happens in the marker branch or in its else.
        if(version>=5&&movementValue.ValueKind==JsonValueKind.Object&&movementValue.TryGetProperty("cycle",out var movementCycle))
        {movementFields=[.. movementFields,"cycle"];Shape(movementCycle,"geometrySha256","headOccurrence","objectiveOccurrence");
        LongInteger(movementCycle,"headOccurrence");LongInteger(movementCycle,"objectiveOccurrence");
        if(movementCycle.GetProperty("geometrySha256").ValueKind!=JsonValueKind.String)throw Invalid();}
        if(version>=6&&movementValue.ValueKind==JsonValueKind.Object&&movementValue.TryGetProperty("shuttle",out var movementShuttle))
        {movementFields=[.. movementFields,"shuttle"];Shape(movementShuttle,"geometrySha256","initialForward","currentTrip","reversed","entryEdgeId","entryOffsetMm","entryAlongEdge","entryBlockId","entryTravelIndex","entrySpanIndex","headOccurrence","objectiveOccurrence");
        foreach(var name in new[]{"currentTrip","headOccurrence","objectiveOccurrence"})LongInteger(movementShuttle,name);
        foreach(var name in new[]{"initialForward","reversed","entryAlongEdge"})Boolean(movementShuttle,name);
        // Entry offsets go through Distance, so fractional millimetres are allowed but negative or
        // non-finite ones are not.
        Identity(movementShuttle,"entryEdgeId");Identity(movementShuttle,"entryBlockId");Distance(movementShuttle,"entryOffsetMm");
        Integer(movementShuttle,"entryTravelIndex");Integer(movementShuttle,"entrySpanIndex");
        if(movementShuttle.GetProperty("geometrySha256").ValueKind!=JsonValueKind.String)throw Invalid();}
        // Only in this branch is the completed movement field list checked, marker included.
        if(version>=3&&movementValue.ValueKind==JsonValueKind.Object&&movementValue.TryGetProperty("marker",out var markerValue))
        {movementFields=[.. movementFields,"marker"];Shape(movementValue,movementFields);
        Shape(markerValue,"geometrySha256","objectiveLegIndex","targetBindingId");Integer(markerValue,"objectiveLegIndex");
        if(markerValue.GetProperty("geometrySha256").ValueKind!=JsonValueKind.String)throw Invalid();
        // targetBindingId may be null; any other value must pass Identity.
        var target=markerValue.GetProperty("targetBindingId");if(target.ValueKind!=JsonValueKind.Null)Identity(markerValue,"targetBindingId");}
        else Shape(movementValue,movementFields);Identity(movementValue,"startEdgeId");Identity(movementValue,"startBlockId");
        // These checks run whether or not a marker was present.
        Integer(movementValue,"headLegIndex");Integer(movementValue,"headSpanIndex");Distance(movementValue,"startOffsetMm");
        Distance(movementValue,"headOffsetMm");foreach(var name in new[]{"startAlongEdge","forward"})
        {var value=movementValue.GetProperty(name).ValueKind;if(value is not(JsonValueKind.True or JsonValueKind.False))throw Invalid();}}
        else Shape(run,shape);Identity(run,"runId");Identity(run,"scheduleId");Identity(run,"trainId");Integer(run,"legIndex");
        // The run's own fields are checked last, after whichever run Shape call ran above.
        Integer(run,"legCount");Integer(run,"remainingDelayMs");Integer(run,"speedStep");
        var source=run.GetProperty("sourceSha256");
        // reason may be null but stage and sourceSha256 must be strings.
        if(source.ValueKind!=JsonValueKind.String||run.GetProperty("stage").ValueKind!=JsonValueKind.String||run.GetProperty("reason").ValueKind is not(JsonValueKind.String or JsonValueKind.Null))throw Invalid();}
        // The typed pass runs on the already validated root, so its unmapped-member rule acts as a
        // second check on the same tree.
        var state=JsonSerializer.Deserialize<OrganizationSimulationScheduleState>(doc.RootElement,StrictJson);
        // ValidateHistory receives the caller's layout id. Only JsonException is translated;
        // InvalidDataExceptions thrown inside the try and any other exception pass through
        // unchanged.
        if(state==null)throw Invalid();OrganizationSimulationScheduleRuntime.ValidateHistory(state,layoutId);return state;}catch(JsonException){throw Invalid();}
    }
    /// <summary>
    /// Rejects non-objects, unknown names and duplicate keys, which JsonDocument keeps. The final
    /// count check makes every listed field required: with fields {a, b}, the object {"a":1} leaves
    /// found at 1, which is not 2, so it throws.
    /// </summary>
    private static void Shape(JsonElement value,params string[] fields)
    {if(value.ValueKind!=JsonValueKind.Object)throw Invalid();var found=new HashSet<string>(StringComparer.Ordinal);
    foreach(var property in value.EnumerateObject())if(!fields.Contains(property.Name,StringComparer.Ordinal)||!found.Add(property.Name))throw Invalid();if(found.Count!=fields.Length)throw Invalid();}
    private static void Boolean(JsonElement owner,string name){var value=owner.GetProperty(name).ValueKind;if(value is not(JsonValueKind.True or JsonValueKind.False))throw Invalid();}
    /// <summary>
    /// Negative values pass; 1.5 or 2147483648 fail TryGetInt32 and are rejected.
    /// </summary>
    private static void Integer(JsonElement owner,string name)
    {var value=owner.GetProperty(name);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt32(out _))throw Invalid();}
    private static void LongInteger(JsonElement owner,string name)
    {var value=owner.GetProperty(name);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetInt64(out _))throw Invalid();}
    /// <summary>
    /// The value must be a string that parses as a Guid other than Guid.Empty; a JSON null fails
    /// the string check.
    /// </summary>
    private static void Identity(JsonElement owner,string name)
    {var value=owner.GetProperty(name);if(value.ValueKind!=JsonValueKind.String||!value.TryGetGuid(out var id)||id==Guid.Empty)throw Invalid();}
    /// <summary>
    /// Accepts any finite number of zero or more, fractions included.
    /// </summary>
    private static void Distance(JsonElement owner,string name)
    {var value=owner.GetProperty(name);if(value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out var distance)||!double.IsFinite(distance)||distance<0)throw Invalid();}
    /// <summary>
    /// Every rejection uses one code, so callers cannot tell which field failed.
    /// </summary>
    private static InvalidDataException Invalid()=>new("simulation_schedule_state_invalid");
}
