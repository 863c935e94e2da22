/*
 * Reads, checks and writes the stored composition of model trains for one layout as a JSON object
 * held under a key in a larger operational-data object. ReadField finds the key and hands the text
 * to Read. Read parses it twice: once as a JsonDocument to reject repeated property names, then
 * into the record using strict serializer options. Validate then enforces the structural rules,
 * and Write serializes back with the same options so empty pair and removal lists are omitted.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Durable native model-train composition for one native layout. A train is an ordered,
/// non-overlapping partition of the native locomotive fleet: array order is front-to-back
/// and each member carries its exact car gap.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed partial record NativeCompositionState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeComposedTrain> Trains,
    [property: JsonRequired] ImmutableArray<NativeRetiredTrain> Retired)
{
    internal const string PhysicalKey = "nativeComposition";
    internal const string SimulationKey = "nativeTrainComposition";
    internal const int CurrentSchemaVersion = 4;
    internal const int EnginelessSchemaVersion = 3;
    internal const int PowerOrderSchemaVersion = 4;
    internal const int MaximumTrains = 256;
    internal const int MaximumBytes = 128 * 1024;
    internal const int MaximumNameLength = 128;
    internal const int MaximumPairBlocks = 64;

    /// <summary>
    /// Web defaults give camelCase names, but matching stays case-sensitive, quoted numbers are
    /// refused, unknown members throw, and nesting is capped at 8 levels, the same cap Read uses
    /// for its JsonDocument pass.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipEmptyLists } },
    };

    /// <summary>
    /// Only the top-level state is touched: Pairs and Removed are written only when they hold at
    /// least one row, so a state without them serializes without those properties.
    /// </summary>
    private static void SkipEmptyLists(JsonTypeInfo info)
    {
        if (info.Type != typeof(NativeCompositionState)) return;
        foreach (var property in info.Properties)
        {
            if (property.PropertyType == typeof(ImmutableArray<NativeCouplingPair>)) property.ShouldSerialize = (_, value) => value is ImmutableArray<NativeCouplingPair> pairs && !pairs.IsDefaultOrEmpty;
            else if (property.PropertyType == typeof(ImmutableArray<NativeDesktopTrainRemoval>)) property.ShouldSerialize = (_, value) => value is ImmutableArray<NativeDesktopTrainRemoval> removed && !removed.IsDefaultOrEmpty;
        }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<NativeCouplingPair> Pairs { get; init; } = ImmutableArray<NativeCouplingPair>.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<NativeDesktopTrainRemoval> Removed { get; init; } = ImmutableArray<NativeDesktopTrainRemoval>.Empty;

    /// <summary>
    /// A fresh state starts at revision 1 and at the engineless schema, because it has no trains
    /// that would need the newer fields.
    /// </summary>
    internal static NativeCompositionState Empty(Guid layoutId) => new(EnginelessSchemaVersion, layoutId, 1, ImmutableArray<NativeComposedTrain>.Empty, ImmutableArray<NativeRetiredTrain>.Empty);
    /// <summary>
    /// Schema 4 is needed as soon as any train has a unit with cars ahead, a lead locomotive, or a
    /// non-session virtual address other than 0. For example, one train whose units all have 0 cars
    /// ahead, with no lead and address 0, yields 3, while giving that train a lead yields 4.
    /// </summary>
    internal static int SchemaFor(IEnumerable<NativeComposedTrain> trains) => trains.Any(train => (!train.Units.IsDefault && train.Units.Any(unit => unit?.CarsAhead > 0)) || train.Lead is not null || (!train.SessionOnly && train.VirtualAddress is not 0)) ? CurrentSchemaVersion : EnginelessSchemaVersion;
    internal bool IsEmpty => Trains.IsEmpty && Retired.IsEmpty && Pairs.IsDefaultOrEmpty && Removed.IsDefaultOrEmpty;

    /// <summary>
    /// A default Pairs array is treated as having no pairs. Otherwise the first pair that names the
    /// train wins.
    /// </summary>
    internal NativeCouplingPair? PairOf(Guid trainId) => Pairs.IsDefault ? null : Pairs.FirstOrDefault(pair => pair.Names(trainId));

    internal static NativeCompositionState ReadField(JsonObject data, string key, Guid layoutId)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Keys are matched ordinally, so a key that differs only in case would otherwise be
        // skipped silently and read as empty. Such a key is refused instead.
        if (data.Any(row => row.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !row.Key.Equals(key, StringComparison.Ordinal))) throw Invalid();
        // A missing key means no composition has been stored yet, and this returns an empty state
        // rather than failing. A key present with a JSON null value is refused on the next lines.
        if (!data.TryGetPropertyValue(key, out var node)) return Empty(layoutId);
        var json = node?.ToJsonString();
        if (json is null) throw Invalid();
        return Read(json, layoutId);
    }

    internal static NativeCompositionState ReadField(string operationalDataJson, string key, Guid layoutId)
        => ReadField(JsonNode.Parse(operationalDataJson) as JsonObject ?? throw Invalid(), key, layoutId);

    internal static NativeCompositionState Read(string json, Guid layoutId)
    {
        // The 128 KiB limit is measured in UTF-8 bytes, not characters.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw Invalid();
        try
        {
            // This first pass exists only so CheckProperties can refuse any object, at any depth,
            // that repeats a property name.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            CheckProperties(document.RootElement);
            var state = JsonSerializer.Deserialize<NativeCompositionState>(json, Json) ?? throw Invalid();
            Validate(state, layoutId);
            return state;
        }
        catch (JsonException error) { throw new InvalidDataException("native_composition_state_invalid", error); }
    }

    internal JsonNode Write() => JsonSerializer.SerializeToNode(this, Json)!;

    /// <summary>
    /// Checks a state against its layout: a known schema no older than its fields need, a positive
    /// revision, at most MaximumTrains trains with distinct ids (a session's own train named; a starting train's row
    /// carries no name, its roster name stays), and each locomotive in at most one train. Pairs must name two
    /// different live trains, and removals only trains that are gone.
    /// </summary>
    internal static void Validate(NativeCompositionState state, Guid layoutId)
    {
        if (state is null || layoutId == Guid.Empty || state.LayoutId != layoutId || state.Revision <= 0 ||
            state.SchemaVersion < 1 || state.SchemaVersion > CurrentSchemaVersion ||
            state.Trains.IsDefault || state.Retired.IsDefault || state.Trains.Length > MaximumTrains ||
            state.Retired.Length > MaximumTrains) throw Invalid();
        if (state.Trains.Any(train => train is null) || state.Retired.Any(row => row is null)) throw Invalid();
        // A state may declare a newer schema than its contents need, but not an older one.
        if (state.SchemaVersion < SchemaFor(state.Trains)) throw Invalid();
        foreach (var train in state.Trains)
        {
            // A session-only train needs a non-blank name. Any other train needs only a non-null
            // name, which may be empty. A lead, when set, must be one of the train's own units,
            // and a missing Body is allowed.
            if (train.TrainId == Guid.Empty || train.ConsistId == Guid.Empty || (train.SessionOnly ? string.IsNullOrWhiteSpace(train.Name) : train.Name is null) ||
                train.Name.Length > MaximumNameLength || train.VirtualAddress < 0 || !ValidUnits(train.Units) ||
                !(train.Body.IsDefault || ValidBody(train.Body)) ||
                train.Lead is { } lead && !train.Units.Any(unit => unit.LocomotiveId == lead)) throw Invalid();
        }
        // Collecting ids into a set makes duplicates show up as a count smaller than the number of
        // trains.
        var live = state.Trains.Select(train => train.TrainId).ToHashSet();
        if (live.Count != state.Trains.Length || state.Retired.Any(row => row.TrainId == Guid.Empty || row.ConsistId == Guid.Empty || live.Contains(row.TrainId)) ||
            state.Retired.Select(row => row.TrainId).Distinct().Count() != state.Retired.Length) throw Invalid();
        // ValidUnits already forbids repeats within a train, so this check catches a locomotive
        // that appears in two different trains.
        var locomotives = state.Trains.SelectMany(train => train.Units).Select(unit => unit.LocomotiveId).ToArray();
        if (locomotives.Distinct().Count() != locomotives.Length) throw Invalid();
        if (!state.Pairs.IsDefault && state.Pairs.Any(pair => pair is null || pair.PrimaryTrainId == pair.SecondaryTrainId ||
                !live.Contains(pair.PrimaryTrainId) || !live.Contains(pair.SecondaryTrainId) ||
                pair.WayBlockIds.IsDefault || pair.WayBlockIds.Length > MaximumPairBlocks)) throw Invalid();
        if (!state.Removed.IsDefault && state.Removed.Any(row => row is null || row.TrainId == Guid.Empty || live.Contains(row.TrainId))) throw Invalid();
    }

    /// <summary>
    /// Cars ahead must never decrease from front to back. For example, 0, 2, 5 passes, but 0, 3, 1
    /// fails at the third unit.
    /// </summary>
    private static bool ValidUnits(ImmutableArray<NativeCompositionUnit> units)
    => !units.IsDefault && units.Length <= 4096 && units.All(unit => unit is not null && unit.LocomotiveId != Guid.Empty && unit.CarsAhead >= 0) && units.Select(unit => unit.LocomotiveId).Distinct().Count() == units.Length && units.Zip(units.Skip(1)).All(pair => pair.Second.CarsAhead >= pair.First.CarsAhead);
    /// <summary>
    /// A span may run in either direction, since FromMm can exceed ToMm. Its endpoints must be
    /// finite and non-negative, and it must not have zero length.
    /// </summary>
    private static bool ValidBody(ImmutableArray<NativeSimulationTrackSpan> body) => body.Length <= MaximumTrains && body.All(span => span is not null && span.EdgeId != Guid.Empty && double.IsFinite(span.FromMm) && double.IsFinite(span.ToMm) && span.FromMm >= 0 && span.ToMm >= 0 && span.FromMm != span.ToMm);
    /// <summary>
    /// Recursion depth is bounded because the document was already parsed with MaxDepth 8.
    /// </summary>
    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var child in element.EnumerateObject()) { if (!names.Add(child.Name)) throw Invalid(); CheckProperties(child.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var child in element.EnumerateArray()) CheckProperties(child);
    }
    private static InvalidDataException Invalid() => new("native_composition_state_invalid");
}

internal sealed record NativeCompositionTrain(Guid TrainId, Guid ConsistId, string Name, int VirtualAddress, ImmutableArray<NativeCompositionUnit> Units)
{
    internal Guid? Lead { get; init; }
    /// <summary>
    /// The first unit is the front of the train, and a default or empty unit list has no front
    /// locomotive.
    /// </summary>
    internal Guid? FrontLocomotive => Units.IsDefaultOrEmpty ? null : Units[0].LocomotiveId;
}
