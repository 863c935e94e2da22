using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Unknown JSON members fail. Step must be present, though it may be null, and is always written.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSignalSpeedBound(
    [property: JsonRequired, JsonIgnore(Condition = JsonIgnoreCondition.Never)] int? Step,
    [property: JsonRequired] bool PrepareToStopAtNextSignal,
    [property: JsonRequired] bool ThroughTurnout,
    decimal? MaximumSpeedMph = null);
