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
    decimal? MaximumSpeedMph = null)
{
    /// <summary>
    /// Step is null, 0 or 2 through 128 (a step of 1 is not a speed), and a speed cap, when set, is
    /// not negative.
    /// </summary>
    internal bool IsValid => Step is null or 0 or (>= 2 and <= 128) && MaximumSpeedMph is null or >= 0m;
}
