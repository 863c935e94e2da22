/*
 * A composed train's stored JSON form: six required constructor properties, unknown members
 * refused on read, and optional properties left out on write when null or default, falling back to
 * their initializers when read back without them.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeComposedTrain(
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] Guid ConsistId,
    [property: JsonRequired] bool SessionOnly,
    [property: JsonRequired] string Name,
    [property: JsonRequired] int VirtualAddress,
    [property: JsonRequired] ImmutableArray<NativeCompositionUnit> Units)
{
    /// <summary>
    /// Left out only when it holds the enum's zero value; a missing value reads back as
    /// LegacyGenerated.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TrainNameOrigin NameOrigin { get; init; } = TrainNameOrigin.LegacyGenerated;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? LeftBy { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsSet { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Lead { get; init; }

    /// <summary>
    /// An Empty array is not default(ImmutableArray), so an empty body is still written, as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<NativeSimulationTrackSpan> Body { get; init; } =
        ImmutableArray<NativeSimulationTrackSpan>.Empty;
}
