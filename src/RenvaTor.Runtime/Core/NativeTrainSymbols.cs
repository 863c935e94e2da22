/*
 * Reads and writes a per-save map from train ID to display symbol, kept under the
 * "nativeTrainSymbols" property of an operational JSON object. The string overloads parse the text
 * and hand the object to the JsonObject overloads, and the string Write also serializes with
 * AccountProtocol.Json and enforces a UTF-8 byte limit. Reading and writing hold the same rules:
 * schema version 1, at most 4096 rows, no empty GUIDs, and symbols that are already normalized and
 * valid under TrainSymbolProtocol. Any breach throws InvalidDataException carrying InvalidState.
 * With applies a single edit to an immutable map.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Canonical native automation display symbols.</summary>
internal static class NativeTrainSymbols
{
    internal const string InvalidState = "native_train_symbols_state_invalid";

    // Reads only the closed boundary. Unknown IDs are inert cache residue for this save, but malformed or disallowed data is hard local corruption.
    internal static ImmutableDictionary<Guid, string> Read(JsonObject data, IReadOnlySet<Guid> known)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(known);
        // A key that differs only in case, such as "NativeTrainSymbols", is rejected instead of
        // ignored. This keeps a case variant from sitting beside the canonical property or
        // standing in for it.
        if (data.Any(row => row.Key.Equals("nativeTrainSymbols", StringComparison.OrdinalIgnoreCase) &&
            row.Key != "nativeTrainSymbols"))
        {
            throw new InvalidDataException(InvalidState);
        }
        if (!data.TryGetPropertyValue("nativeTrainSymbols", out var value)) { return ImmutableDictionary<Guid, string>.Empty; }
        // The root must hold exactly these two properties, so any extra property raises Count to 3
        // and fails.
        if (value is not JsonObject root || root.Count != 2 || root["schemaVersion"] is not JsonValue schema ||
            !schema.TryGetValue<int>(out var schemaValue) || schemaValue != 1 ||
            root["symbols"] is not JsonArray rows || rows.Count > 4096)
        {
            throw new InvalidDataException(InvalidState);
        }
        var builder = ImmutableDictionary.CreateBuilder<Guid, string>();
        var ids = new HashSet<Guid>();
        foreach (var node in rows)
        {
            // A row needs exactly two properties. Its trainId must be a non-empty GUID in the
            // hyphenated "D" form and must not repeat in the array, and ids.Add catches duplicates
            // even for unknown IDs. Its symbol must already equal its normalized form.
            if (node is not JsonObject row || row.Count != 2 || row["trainId"] is not JsonValue idValue ||
                !idValue.TryGetValue<string>(out var text) || !Guid.TryParseExact(text, "D", out var id) ||
                id == Guid.Empty || !ids.Add(id) || row["symbol"] is not JsonValue symbolValue ||
                !symbolValue.TryGetValue<string>(out var symbol) ||
                TrainSymbolProtocol.Normalize(symbol) != symbol ||
                !TrainSymbolProtocol.IsValid(symbol))
            {
                throw new InvalidDataException(InvalidState);
            }
            // Rows for IDs outside known are still validated in full, but they are left out of the
            // result.
            if (known.Contains(id)) { builder[id] = symbol; }
        }
        return builder.ToImmutable();
    }

    // An empty inventory removes the state. A non-empty inventory always writes an explicit governed array.
    internal static void Write(JsonObject data, IReadOnlyDictionary<Guid, string> symbols)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(symbols);
        // An empty map removes the property entirely, and Read treats a missing property as an
        // empty map.
        if (symbols.Count == 0) { data.Remove("nativeTrainSymbols"); return; }
        if (symbols.Count > 4096) { throw new InvalidDataException(InvalidState); }
        var rows = new JsonArray();
        // Ordering by key gives identical JSON for equal maps, whatever the source dictionary's
        // enumeration order.
        foreach (var (id, symbol) in symbols.OrderBy(pair => pair.Key))
        {
            if (id == Guid.Empty || TrainSymbolProtocol.Normalize(symbol) != symbol ||
                !TrainSymbolProtocol.IsValid(symbol))
            {
                throw new InvalidDataException(InvalidState);
            }
            rows.Add(new JsonObject { ["trainId"] = id.ToString("D"), ["symbol"] = symbol });
        }
        data["nativeTrainSymbols"] = new JsonObject { ["schemaVersion"] = 1, ["symbols"] = rows };
    }

    // Persistence envelopes are JSON text and are checked against the byte limit before they are returned.
    internal static string Write(string operationalData, IReadOnlyDictionary<Guid, string> symbols, int maximumBytes)
    {
        if (JsonNode.Parse(operationalData) is not JsonObject operation) { throw new InvalidDataException(InvalidState); }
        Write(operation, symbols);
        var text = operation.ToJsonString(AccountProtocol.Json);
        // The capacity breach uses its own error code, separate from corruption. The caller gets
        // no text back, and its input string is left unchanged.
        if (Encoding.UTF8.GetByteCount(text) > maximumBytes) { throw new InvalidDataException("native_train_symbols_state_capacity"); }
        return text;
    }

    internal static ImmutableDictionary<Guid, string> Read(string operationalData, IReadOnlySet<Guid> known)
    {
        JsonObject operation;
        // Text whose root is valid JSON but not an object, such as an array, fails here. Malformed
        // text raises JsonException, which the catch turns into the same InvalidState error.
        try { operation = JsonNode.Parse(operationalData) as JsonObject ?? throw new InvalidDataException(InvalidState); }
        catch (System.Text.Json.JsonException) { throw new InvalidDataException(InvalidState); }
        return Read(operation, known);
    }

    /// <summary>
    /// The map is immutable, so the edited map is returned and the argument stays as it was. A null
    /// symbol removes the train's entry.
    /// </summary>
    internal static ImmutableDictionary<Guid, string> With(ImmutableDictionary<Guid, string> symbols, Guid trainId, string? symbol) =>
        symbol is null ? symbols.Remove(trainId) : symbols.SetItem(trainId, symbol);
}
