/*
 * Reads and records the civil speed event history stored under "nativeCivilSpeedEvents" in the
 * operational data. Both directions run the same validation. Recording rewrites the whole
 * operational JSON and enforces a byte limit. It bumps the revision and marks a save only when the
 * text actually changed.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal ImmutableArray<NativePhysicalCivilEventState> ReadCivilSpeedEvents()
    {
        lock (gate)
        {
            using JsonDocument document = JsonDocument.Parse(operationalData);
            // A missing property means the history is empty.
            if (!document.RootElement.TryGetProperty("nativeCivilSpeedEvents",
                    out JsonElement element))
            {
                return [];
            }
            ImmutableArray<NativePhysicalCivilEventState> rows = JsonSerializer
                .Deserialize<ImmutableArray<NativePhysicalCivilEventState>>(
                    element,
                    AccountProtocol.Json);
            // Stored history is validated on every read, so a corrupt stored value throws instead
            // of being returned.
            ValidateCivilSpeedEvents(rows);
            return rows;
        }
    }

    internal void RecordCivilSpeedEvents(
        ImmutableArray<NativePhysicalCivilEventState> rows)
    {
        // Validation runs before the lock is taken and before the liveness check.
        ValidateCivilSpeedEvents(rows);
        lock (gate)
        {
            RequireLive();
            JsonObject next = JsonNode.Parse(operationalData)!.AsObject();
            next["nativeCivilSpeedEvents"] = JsonSerializer.SerializeToNode(
                rows,
                AccountProtocol.Json);
            string json = next.ToJsonString(AccountProtocol.Json);
            // The 8,388,608-byte limit applies to the whole operational JSON, not just this field.
            if (Encoding.UTF8.GetByteCount(json) > 8_388_608)
            {
                throw Invalid("civil_speed_event_history_capacity");
            }
            // Recording identical history leaves the revision and the save flag untouched.
            if (json == operationalData)
            {
                return;
            }
            operationalData = json;
            revision++;
            requiresSave = true;
        }
    }

    private static void ValidateCivilSpeedEvents(
        ImmutableArray<NativePhysicalCivilEventState> rows)
    {
        // Each row holds its main facts plus at most 127 additional events, so 128 observations
        // per row, with at most 500 rows.
        if (rows.IsDefault || rows.Length > 500 ||
            rows.Any(row => row is null || row.Facts is null ||
                row.AdditionalEvents.IsDefault ||
                row.AdditionalEvents.Length > 127 ||
                row.AdditionalEvents.Any(item => item is null)))
        {
            throw Invalid("civil_speed_event_history_invalid");
        }
        // Each train-and-block pair may have only one row.
        if (rows.Select(row => (row.Facts.TrainId, row.Facts.BlockId))
            .Distinct().Count() != rows.Length)
        {
            throw Invalid("civil_speed_event_history_invalid");
        }
        foreach (NativePhysicalCivilEventState row in rows)
        {
            // The main facts become the first observation, so they are checked together with the
            // additional events.
            ImmutableArray<NativeCivilOccupancyFacts> observations = row
                .AdditionalEvents.Insert(0, row.Facts);
            // A row passes only if all of these hold. The digest is null or 64 hex characters.
            // Every observation is an event with no refusal, the row's train and block, and
            // non-simulation speed. Event ids are unique. Times never decrease: times 5, 5, 7
            // pass, while 7 then 5 fails.
            if ((row.SourceDigest is null ||
                    row.SourceDigest is { Length: 64 } digest &&
                    digest.All(Uri.IsHexDigit)) &&
                !observations.Any(item =>
                    item.Refusal() is not null ||
                    item.Phase != NativeCivilOccupancyPhase.Event ||
                    item.TrainId != row.Facts.TrainId ||
                    item.BlockId != row.Facts.BlockId ||
                    item.SpeedProvenance ==
                        NativeCivilCurrentSpeedProvenance.Simulation) &&
                observations.Select(item => item.EventId).Distinct().Count() ==
                    observations.Length &&
                !observations.Zip(observations.Skip(1)).Any(pair =>
                    pair.Item1.EventAtUtc > pair.Item2.EventAtUtc))
            {
                continue;
            }
            throw Invalid("civil_speed_event_history_invalid");
        }
    }
}
