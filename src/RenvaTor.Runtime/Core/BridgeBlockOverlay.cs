/*
 * Turns a node's configuration JSON into an immutable overlay that records a status, a lowercase
 * hex SHA-256 of the UTF-8 source, the governed JSON subtree and typed fields read from it. Read
 * checks the size limit, hashes the bytes, checks nesting depth, parses, extracts the governed
 * section and hands it to Project, which runs the typed readers. Input rejected by these checks
 * becomes an Invalid overlay carrying a reason code, not an exception; only an empty node id
 * throws. Owned sensors and train-id sensor references draw on one shared row budget passed by
 * reference.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable fail-closed projection of a block-governed configuration overlay.
/// </summary>
internal sealed class BridgeBlockOverlay
{
    /// <summary>
    /// 16 MiB, or 16,777,216, compared with both the UTF-16 length and the UTF-8 byte count of the
    /// source.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;
    internal const int MaximumDepth = 64;
    internal const int MaximumTypedRows = 65_536;
    /// <summary>
    /// No byte-order mark, and invalid input such as an unpaired surrogate throws
    /// EncoderFallbackException, which Read maps to the invalid reason.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private const string InvalidReason = "bridge_block_overlay_invalid";
    /// <summary>
    /// Read tells this reason apart from the invalid one by comparing the exception message with
    /// it.
    /// </summary>
    private const string LimitReason = "bridge_block_overlay_limit";

    internal Guid NodeId { get; }
    internal BridgeBlockOverlayStatus Status { get; }
    internal string? Reason { get; }
    internal string SourceSha256 { get; }
    internal JsonElement? Data { get; }
    /// <summary>
    /// These are set only in Project's object initializer, so Absent and Invalid overlays leave
    /// them null and OwnedSensors empty.
    /// </summary>
    internal double? LengthMm { get; private init; }
    internal bool? IsDarkTerritory { get; private init; }
    internal bool? TrainTracking { get; private init; }
    internal bool? CriticalSection { get; private init; }
    internal uint? SourceBlockUid { get; private init; }
    internal Guid? ReleaseContactId { get; private init; }
    internal ImmutableArray<BridgeOwnedSensor> OwnedSensors { get; private init; } = ImmutableArray<BridgeOwnedSensor>.Empty;
    internal BridgeTrainIdZone? TrainIdZone { get; private init; }

    private BridgeBlockOverlay(Guid nodeId, BridgeBlockOverlayStatus status, string? reason,
        string sourceSha256, JsonElement? data)
    {
        NodeId = nodeId;
        Status = status;
        Reason = reason;
        SourceSha256 = sourceSha256;
        Data = data;
    }

    /// <summary>
    /// An authored overlay without a valid node identity is malformed rather than contextually skipped.
    /// </summary>
    internal static BridgeBlockOverlay Read(Guid nodeId, string? nodeConfigJson)
    {
        // An empty identity throws instead of returning an Invalid overlay.
        if (nodeId == Guid.Empty) throw new InvalidDataException("bridge_block_identity_invalid");
        var json = nodeConfigJson ?? string.Empty;
        // Stays empty when the size limit rejects the source before hashing.
        var sourceHash = string.Empty;
        JsonElement? data = null;
        byte[]? rawSnapshot = null;
        try
        {
            // EncoderFallbackException is an ArgumentException; its general argument path must not
            // later disguise a malformed/oversized source as an ordinary Prepare input failure.
            if (json.Length > MaximumBytes || Utf8.GetByteCount(json) > MaximumBytes)
                return new(nodeId, BridgeBlockOverlayStatus.Invalid, LimitReason, sourceHash, null);
            // The hash covers the exact bytes before the whitespace test, so an Absent overlay
            // still carries a source hash; null input has become an empty string, so null and
            // whitespace are treated alike.
            rawSnapshot = Utf8.GetBytes(json);
            sourceHash = Convert.ToHexStringLower(SHA256.HashData(rawSnapshot));
            if (string.IsNullOrWhiteSpace(json))
                return new(nodeId, BridgeBlockOverlayStatus.Absent, null, sourceHash, null);
            // Depth is checked on the raw bytes before the full parse.
            RequireDepth(rawSnapshot);
            var document = RuntimeDefinitionJson.Parse(rawSnapshot, MaximumBytes);
            if (document.ValueKind != JsonValueKind.Object) throw Invalid();
            var kind = BlockGovernedConfiguration.Governed(document, out var governed);
            if (kind == BlockGovernedConfigurationKind.Absent)
                return new(nodeId, BridgeBlockOverlayStatus.Absent, null, sourceHash, null);
            if (kind == BlockGovernedConfigurationKind.Invalid) throw Invalid();
            // Clone detaches the governed subtree from the parsed document before the source
            // buffer is zeroed in the finally block.
            data = governed.Clone();
            return Project(nodeId, sourceHash, data.Value);
        }
        catch (InvalidDataException exception)
        {
            // If Project threw, data is already set, so an Invalid overlay can still carry the
            // governed JSON.
            return new(nodeId, BridgeBlockOverlayStatus.Invalid,
                exception.Message == LimitReason ? LimitReason : InvalidReason, sourceHash, data);
        }
        catch (Exception exception) when (exception is JsonException or EncoderFallbackException or OverflowException)
        {
            return new(nodeId, BridgeBlockOverlayStatus.Invalid, InvalidReason, sourceHash, data);
        }
        finally
        {
            // Runs on every path once the buffer exists, including early returns and exceptions.
            if (rawSnapshot is not null) CryptographicOperations.ZeroMemory(rawSnapshot);
        }
    }

    private static BridgeBlockOverlay Project(Guid nodeId, string hash, JsonElement data)
    {
        // One budget of 65,536 rows across both arrays: 65,000 owned sensors leave 536, so 600
        // train-id sensor references fail with the limit reason.
        var remainingRows = MaximumTypedRows;
        var sensors = ReadOwnedSensors(Field(data, "ownedSensors"), ref remainingRows);
        // A missing or null trainIdZone leaves TrainIdZone null; a non-object fails.
        var trainIdJson = ReadObject(Field(data, "trainIdZone"));
        var trainId = trainIdJson is null ? null : new BridgeTrainIdZone(
            ReadReferences(Field(trainIdJson.Value, "sensorIds"), ref remainingRows),
            ReadInteger(Field(trainIdJson.Value, "detectionAddress"), int.MaxValue));
        // Only isDarkTerritory is read from rules; without rules the flag stays null.
        var rules = ReadObject(Field(data, "rules"));
        // Any reader failure propagates to Read, which turns it into an Invalid overlay.
        return new(nodeId, BridgeBlockOverlayStatus.Present, null, hash, data)
        {
            OwnedSensors = sensors,
            TrainIdZone = trainId,
            LengthMm = ReadLengthMm(data),
            IsDarkTerritory = rules is null ? null : ReadFlag(Field(rules.Value, "isDarkTerritory")),
            TrainTracking = ReadFlag(Field(data, "trainTracking")),
            CriticalSection = ReadFlag(Field(data, "criticalSection")),
            SourceBlockUid = ReadSourceUid(Field(data, "sourceBlockUid")),
            ReleaseContactId = ReadOptionalIdentity(Field(data, "releaseContactId"))
        };
    }

    private static InvalidDataException Invalid() => new(InvalidReason);
    private static JsonElement Field(JsonElement data, string name) => RuntimeDefinitionJson.Field(data, name);
    private static bool Missing(JsonElement value) => value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

    /// <summary>
    /// The root container has depth 0, so containers may open at depths 0 through 63 and the 65th
    /// nested level raises the limit reason; the reader's own MaxDepth of 65 lets this check fire
    /// first.
    /// </summary>
    private static void RequireDepth(ReadOnlySpan<byte> bytes)
    {
        var reader = new Utf8JsonReader(bytes,
            new JsonReaderOptions { MaxDepth = MaximumDepth + 1 });
        while (reader.Read())
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray &&
                reader.CurrentDepth >= MaximumDepth)
                throw new InvalidDataException(LimitReason);
    }

    /// <summary>
    /// Missing or JSON null gives null; any other non-object kind is invalid.
    /// </summary>
    private static JsonElement? ReadObject(JsonElement value)
    {
        if (Missing(value)) return null;
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        return value;
    }

    /// <summary>
    /// A missing array costs nothing; otherwise its length is charged against the shared budget,
    /// and a length above what remains is a limit failure.
    /// </summary>
    private static int ArrayCount(JsonElement value, ref int remaining)
    {
        if (Missing(value)) return 0;
        if (value.ValueKind != JsonValueKind.Array) throw Invalid();
        var count = value.GetArrayLength();
        if (count > remaining) throw new InvalidDataException(LimitReason);
        remaining -= count;
        return count;
    }

    /// <summary>
    /// Every element must be a non-empty GUID string; duplicates are not rejected.
    /// </summary>
    private static ImmutableArray<Guid> ReadReferences(JsonElement value, ref int remaining)
    {
        var count = ArrayCount(value, ref remaining);
        if (count == 0) return ImmutableArray<Guid>.Empty;
        var builder = ImmutableArray.CreateBuilder<Guid>(count);
        foreach (var reference in value.EnumerateArray()) builder.Add(ReadIdentity(reference));
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Each element must be an object; name and kind are optional strings, board and value optional
    /// non-negative integers, and input is capped at 16.
    /// </summary>
    private static ImmutableArray<BridgeOwnedSensor> ReadOwnedSensors(JsonElement value, ref int remaining)
    {
        var count = ArrayCount(value, ref remaining);
        if (count == 0) return ImmutableArray<BridgeOwnedSensor>.Empty;
        var builder = ImmutableArray.CreateBuilder<BridgeOwnedSensor>(count);
        foreach (var sensor in value.EnumerateArray())
        {
            if (sensor.ValueKind != JsonValueKind.Object) throw Invalid();
            builder.Add(new(ReadText(Field(sensor, "name")),
                ReadInteger(Field(sensor, "board")), ReadInteger(Field(sensor, "input"), 16),
                ReadInteger(Field(sensor, "value")), ReadText(Field(sensor, "kind"))));
        }

        return builder.MoveToImmutable();
    }

    private static string? ReadText(JsonElement value)
    {
        if (Missing(value)) return null;
        if (value.ValueKind != JsonValueKind.String) throw Invalid();
        return value.GetString();
    }

    /// <summary>
    /// Accepts only whole numbers from 0 to the maximum, so 1.5, -1 or an input of 17 are invalid,
    /// while missing or null gives null.
    /// </summary>
    private static int? ReadInteger(JsonElement value, int maximum = int.MaxValue)
    {
        if (Missing(value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number < 0 ||
            number > maximum) throw Invalid();
        return number;
    }

    /// <summary>
    /// Accepts the full unsigned 32-bit range, from 0 to 4,294,967,295.
    /// </summary>
    private static uint? ReadSourceUid(JsonElement value)
    {
        if (Missing(value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out var number)) throw Invalid();
        return number;
    }

    /// <summary>
    /// Both fields are only validated here and their values discarded; the returned length comes
    /// from RuntimeBlockLength.
    /// </summary>
    private static double? ReadLengthMm(JsonElement data)
    {
        ReadLength(Field(data, "lengthMm"));
        ReadLength(Field(data, "lengthCm"));
        return RuntimeBlockLength.Authored(data).Millimetres;
    }

    /// <summary>
    /// Zero is allowed; negative, non-finite and non-numeric values are invalid.
    /// </summary>
    private static double? ReadLength(JsonElement value)
    {
        if (Missing(value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) ||
            !double.IsFinite(number) || number < 0) throw Invalid();
        return number;
    }

    /// <summary>
    /// Only JSON true or false pass; the string "true" or the number 1 is invalid.
    /// </summary>
    private static bool? ReadFlag(JsonElement value) => Missing(value) ? null : value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw Invalid()
    };

    /// <summary>
    /// A GUID that parses but is all zeros is rejected like unparseable text.
    /// </summary>
    private static Guid ReadIdentity(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String || !Guid.TryParse(value.GetString(), out var identity) ||
            identity == Guid.Empty) throw Invalid();
        return identity;
    }

    /// <summary>
    /// Missing or null gives null, but a present value must pass the full identity check.
    /// </summary>
    private static Guid? ReadOptionalIdentity(JsonElement value) =>
        Missing(value) ? null : ReadIdentity(value);
}

/// <summary>
/// Optional train identification zone read from a block overlay.
/// </summary>
internal sealed record BridgeTrainIdZone(
    ImmutableArray<Guid> SensorIds, int? DetectionAddress);

/// <summary>
/// A block's physical occupancy observation together with its detectors and overlay.
/// </summary>
internal sealed record BridgeOccupancyObservation(
    Guid BlockId, BlockOccupancyState State, ImmutableArray<SensorAddress> Detectors,
    BridgeBlockOverlay Overlay)
{
    // Empty only with detectors and a known, unoccupied state stable for at least two ticks.
    internal bool PhysicalEmpty =>
        !Detectors.IsDefaultOrEmpty && State is { Known: true, Occupied: false, InputEpoch: not null, StableTicks: >= 2 };
}

/// <summary>
/// Row shape produced by ReadOwnedSensors, with every field nullable because each JSON property is
/// optional.
/// </summary>
internal sealed record BridgeOwnedSensor(
    string? Name, int? Board, int? Input, int? Value, string? Kind);
