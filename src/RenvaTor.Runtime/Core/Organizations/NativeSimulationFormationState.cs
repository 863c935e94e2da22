/*
 * Loads and checks a saved train formation state for one layout, and any bad input ends in an
 * InvalidDataException. Read caps the input size and parses it once as a JsonDocument to reject
 * repeated property names at any depth. It then deserializes with strict options and passes the
 * result to Validate. Validate checks the header fields, the train and car ids and the size
 * limits. It also re-serializes the state to enforce the byte cap.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

// Formation records cannot preserve duplicate/unknown JSON members through config
// upgrades. Their historical schema is deliberately all-required and fail-closed.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationFormationState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrainFormation> Trains)
{
    /// <summary>
    /// Names must match exactly, since case-insensitive matching is off. Numbers written as strings
    /// are rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    internal const int CurrentSchemaVersion = 1, MaximumBytes = 512 * 1024, MaximumTrains = 128, MaximumTotalCars = 4096;

    internal static NativeSimulationFormationState Read(string json, Guid layoutId)
    {
        // The cap counts UTF-8 bytes, not chars, so 300,000 two-byte chars (600,000 bytes) are
        // rejected.
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes)
            throw new InvalidDataException("simulation_formation_state_invalid");
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            // The duplicate check runs on the parsed tree before deserializing, so a repeated name
            // inside any train object stops the read before a record is built.
            RejectDuplicateProperties(document.RootElement);
            var state = JsonSerializer.Deserialize<NativeSimulationFormationState>(json, Json)
                ?? throw new InvalidDataException("simulation_formation_state_invalid");
            Validate(state, layoutId);
            return state;
        }
        catch (JsonException exception)
        {
            // Parse and deserialize failures are rewrapped, so callers only handle
            // InvalidDataException.
            throw new InvalidDataException("simulation_formation_state_invalid", exception);
        }
    }

    internal static void Validate(NativeSimulationFormationState state, Guid layoutId)
    {
        // Revision must lie from 1 to long.MaxValue - 1. IsDefault catches an array that was never
        // initialized.
        if (state.SchemaVersion != CurrentSchemaVersion || layoutId == Guid.Empty || state.LayoutId != layoutId || state.Revision is < 1 or >= long.MaxValue ||
            state.Trains.IsDefault || state.Trains.Length > MaximumTrains)
            throw new InvalidDataException("simulation_formation_state_invalid");
        var trainIds = new HashSet<Guid>();
        var carIds = new HashSet<Guid>();
        foreach (var train in state.Trains)
        {
            // A second train with the same id fails because Add returns false. LengthMm must be
            // above 0 and at most 1,000,000.
            if (train is null || train.TrainId == Guid.Empty || !trainIds.Add(train.TrainId) || train.CarIds.IsDefault ||
                train.CarIds.Length > 512 || !double.IsFinite(train.LengthMm) || train.LengthMm is <= 0 or > 1_000_000)
                throw new InvalidDataException("simulation_formation_state_invalid");
            // The car id set is shared across trains, so each car may belong to only one train.
            foreach (var carId in train.CarIds)
                if (carId == Guid.Empty || !carIds.Add(carId)) throw new InvalidDataException("simulation_formation_state_invalid");
        }
        // 128 trains of 512 cars could reach 65,536 cars, so the 4096 total binds first. This
        // check reports a distinct capacity error.
        if (carIds.Count > MaximumTotalCars ||
            JsonSerializer.SerializeToUtf8Bytes(state, Json).Length > MaximumBytes)
            throw new InvalidDataException("simulation_formation_capacity_exceeded");
    }

    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind is JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                // The comparison is ordinal, so "trainId" and "TrainId" count as different names
                // here.
                if (!names.Add(property.Name)) throw new InvalidDataException("simulation_formation_state_invalid");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind is JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationFreightCut(
    [property: JsonRequired] Guid CutId,
    [property: JsonRequired] Guid SourceTrainId,
    [property: JsonRequired] ImmutableArray<Guid> CarIds,
    [property: JsonRequired] double LengthMm,
    [property: JsonRequired] Guid CurrentBlockId,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrackSpan> Footprint)
{
    /// <summary>
    /// Unlike the required members, IsSet may be absent. It is then false, and false is left out
    /// when writing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsSet { get; init; }
}
