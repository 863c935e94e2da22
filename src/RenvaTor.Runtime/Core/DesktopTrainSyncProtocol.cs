/*
 * Encodes and decodes the desktop Train sync messages with one shared set of JSON options. Write
 * and StateBytes run the same shape checks as ReadBatch and ReadState, so a batch or state that
 * reading would reject is never encoded either. Reading goes through Deserialize, which turns each
 * parser failure into the single invalid-data error, and then validates the result. Receipts get
 * their own lighter check. ReadRefusal never throws on bad JSON and answers null instead.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The wire and storage form of desktop Train sync: a batch of Train changes, one Train's state,
/// and the cloud's receipt or refusal for a batch. Everything is JSON in camelCase. Reading a
/// batch or a state checks its shape and throws <see cref="InvalidDataException"/>
/// ("desktop_train_sync_invalid") for anything that does not hold together.
/// </summary>
internal static class DesktopTrainSyncProtocol
{
    /// <summary>
    /// These limits are enforced by the checks below: a batch over 4096 changes, a name over 512
    /// characters or more than 512 members makes the whole batch or state invalid.
    /// </summary>
    internal const int MaximumTrainsPerBatch = 4096;
    internal const int MaximumNameLength = 512;
    internal const int MaximumMembers = 512;

    /// <summary>
    /// MaxDepth 16 makes deeper nesting fail with a JsonException, which Deserialize then turns
    /// into the invalid-data error.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };

    internal static byte[] Write(DesktopTrainSyncBatch batch)
    {
        Validate(batch);
        return JsonSerializer.SerializeToUtf8Bytes(batch, Json);
    }

    internal static DesktopTrainSyncBatch ReadBatch(ReadOnlySpan<byte> bytes)
    {
        var batch = Deserialize<DesktopTrainSyncBatch>(bytes);
        Validate(batch);
        return batch;
    }

    internal static byte[] StateBytes(DesktopTrainSyncState state)
    {
        Validate(state);
        return JsonSerializer.SerializeToUtf8Bytes(state, Json);
    }

    internal static DesktopTrainSyncState ReadState(ReadOnlySpan<byte> bytes)
    {
        var state = Deserialize<DesktopTrainSyncState>(bytes);
        Validate(state);
        return state;
    }

    /// <summary>The cloud's account of an accepted batch; a receipt that does not read is a protocol error.</summary>
    internal static DesktopTrainSyncReceipt ReadReceipt(ReadOnlySpan<byte> bytes)
    {
        var receipt = Deserialize<DesktopTrainSyncReceipt>(bytes);
        // A receipt needs an operation id and a Trains array. Each row needs a non-empty train id,
        // a revision of at least 1 and a non-empty outcome word. Rows are not checked for
        // duplicate train ids.
        if (receipt.OperationId == Guid.Empty || receipt.Trains.IsDefault
            || receipt.Trains.Any(row => row is null || row.TrainId == Guid.Empty || row.Revision < 1 || string.IsNullOrEmpty(row.Outcome)))
        {
            throw Invalid();
        }
        // Emptied may come back as a default array, for example when the field is absent. It is
        // replaced with an empty one so callers can enumerate it without checking IsDefault first.
        return receipt with { Emptied = receipt.Emptied.IsDefault ? [] : receipt.Emptied };
    }

    /// <summary>The refusal a cloud answer names, or null when the body carries none.</summary>
    internal static DesktopTrainSyncRefusal? ReadRefusal(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // The span is copied because JsonDocument.Parse takes memory, not a span. The document
            // is disposed when the block ends.
            using var document = JsonDocument.Parse(bytes.ToArray());
            var root = document.RootElement;
            // Only an object with a string reason of 1 to 128 characters counts as a refusal. A
            // 200-character reason, an empty one or a numeric one all give null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("reason", out var reason) || reason.ValueKind != JsonValueKind.String
                || reason.GetString() is not { Length: > 0 and <= 128 } text)
            {
                return null;
            }
            string? error = root.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
            // The error text is optional and capped: a 5000-character message keeps its first 4000
            // characters, and a non-string error becomes null.
            return new DesktopTrainSyncRefusal(text, error is { Length: > 4000 } ? error[..4000] : error);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> bytes) where T : class
    {
        try
        {
            // A body that is the JSON literal null deserializes to null and is rejected the same
            // way as malformed input.
            return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw Invalid();
        }
        catch (JsonException)
        {
            throw Invalid();
        }
        catch (NotSupportedException)
        {
            throw Invalid();
        }
    }

    private static void Validate(DesktopTrainSyncBatch batch)
    {
        if (batch is null || batch.OperationId == Guid.Empty || batch.Trains.IsDefault
            || batch.Trains.Length > MaximumTrainsPerBatch
            || batch.Trains.Select(change => change?.TrainId).Distinct().Count() != batch.Trains.Length)
        {
            throw Invalid();
        }
        foreach (var change in batch.Trains)
        {
            if (change is null || change.TrainId == Guid.Empty || change.Revision < 1)
            {
                throw Invalid();
            }
            // A removal may name the train it was absorbed into or leave AbsorbedInto null. It may
            // never name an empty id or the removed train itself.
            if (change.Removed)
            {
                // A removal carries no state.
                if (change.Name is not null || change.NameOrigin is not null || change.LeftBy is not null
                    || change.IsSet || change.Members is not null || change.Placement is not null
                    || change.AbsorbedInto == Guid.Empty || change.AbsorbedInto == change.TrainId)
                {
                    throw Invalid();
                }
                continue;
            }
            // A change that is not a removal must carry Members and cannot claim to be absorbed
            // into another train.
            if (change.AbsorbedInto is not null || change.Members is null)
            {
                throw Invalid();
            }
            ValidateFields(change.Name, change.NameOrigin, change.LeftBy, change.Members.Value, change.Placement);
        }
    }

    private static void Validate(DesktopTrainSyncState state)
    {
        if (state is null || state.TrainId == Guid.Empty)
        {
            throw Invalid();
        }
        ValidateFields(state.Name, state.NameOrigin, state.LeftBy, state.Members, state.Placement);
    }

    private static void ValidateFields(string? name, string? nameOrigin, Guid? leftBy,
        ImmutableArray<DesktopTrainSyncMember> members, DesktopTrainSyncPlacement? placement)
    {
        // The name may be empty but not null, and the origin must be 1 to 64 characters. LeftBy
        // may be null but not an empty id. Rolling stock ids must be non-empty and unique within
        // the members.
        if (name is null || name.Length > MaximumNameLength || string.IsNullOrEmpty(nameOrigin) || nameOrigin.Length > 64
            || leftBy == Guid.Empty || members.IsDefault || members.Length > MaximumMembers
            || members.Any(member => member is null || member.RollingStockId == Guid.Empty)
            || members.Select(member => member.RollingStockId).Distinct().Count() != members.Length)
        {
            throw Invalid();
        }
        // Placement is optional. When it is given, both arrays must be set, every block and edge
        // id must be non-empty and both ends of each span must be finite numbers. No order between
        // FromMm and ToMm is required.
        if (placement is not null
            && (placement.BlockIds.IsDefault || placement.Footprint.IsDefault
                || placement.BlockIds.Any(id => id == Guid.Empty)
                || placement.Footprint.Any(span => span is null || span.EdgeId == Guid.Empty
                    || !double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm))))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Every failure carries the same message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException Invalid() => new("desktop_train_sync_invalid");
}
