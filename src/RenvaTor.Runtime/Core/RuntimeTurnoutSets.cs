/*
 * Parses the saved turnout-set JSON into an immutable catalog keyed by set id, and rejects the
 * whole artifact if any part of it is malformed. Read checks the manifest first, then each set
 * row, then each turnout point in that row. TryGuid and Clean are its field helpers, and every
 * rejection goes through Invalid. A null source gives the Absent catalog rather than an error.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One membership of a set: a turnout and the position the set asks for, either Normal or Reverse.
/// </summary>
internal sealed record RuntimeTurnoutSetPoint(TurnoutIdentity Point, TurnoutPosition Position);

/// <summary>One saved turnout set, strictly read and reference-checked.</summary>
/// <param name="Id">Stable set identity, unique within the catalog.</param>
/// <param name="Name">Operator-visible name, cleaned of control characters.</param>
/// <param name="Turnouts">The distinct turnout → position memberships, in stored order.</param>
internal sealed record RuntimeTurnoutSet(Guid Id, string Name,
    ImmutableArray<RuntimeTurnoutSetPoint> Turnouts);

/// <summary>Reads and validates the runtime turnout-set artifact.</summary>
internal static class RuntimeTurnoutSetReader
{
    internal const string ArtifactPath = "layout/turnout-sets.json";
    internal const int SchemaVersion = 1;
    internal const int MaximumSets = 1024;
    internal const int MaximumTurnoutsPerSet = 4_096;
    internal const int MaximumNameLength = 512;

    internal static RuntimeTurnoutSetCatalog Read(ReadOnlyMemory<byte>? source)
    {
        // A present but empty artifact still fails, because the manifest and set checks below
        // require a well-formed shape.
        if (!source.HasValue) return RuntimeTurnoutSetCatalog.Absent;
        JsonElement root;
        // Only JsonException and InvalidDataException are rewrapped as the shape reason, with the
        // original kept as the inner exception; any other exception propagates unchanged.
        try { root = RuntimeDefinitionJson.Parse(source.Value, 16 * 1024 * 1024); }
        catch (Exception e) when (e is JsonException or InvalidDataException) { throw Invalid("shape", e); }
        // setCount must equal the real array length, so a truncated or padded array fails; the
        // schema version must be exactly 1.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("manifest", out JsonElement manifest) ||
            manifest.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("turnoutSets", out JsonElement sets) ||
            sets.ValueKind != JsonValueKind.Array || sets.GetArrayLength() > MaximumSets ||
            !manifest.TryGetProperty("schemaVersion", out JsonElement schemaElement) ||
            !schemaElement.TryGetInt32(out int schemaVersion) || schemaVersion != SchemaVersion ||
            !manifest.TryGetProperty("setCount", out JsonElement countElement) ||
            !countElement.TryGetInt32(out int count) || count != sets.GetArrayLength())
            throw Invalid("manifest");
        var builder = ImmutableDictionary.CreateBuilder<Guid, RuntimeTurnoutSet>();
        foreach (JsonElement row in sets.EnumerateArray())
        {
            // Set ids must be canonical, non-empty and unique. The name is cleaned before its
            // length is checked, so a name made only of control characters and spaces becomes
            // empty and is rejected.
            if (row.ValueKind != JsonValueKind.Object || !TryGuid(row, "id", out Guid setId) ||
                setId == Guid.Empty || builder.ContainsKey(setId) ||
                !row.TryGetProperty("name", out JsonElement nameElement) ||
                nameElement.ValueKind != JsonValueKind.String ||
                Clean(nameElement.GetString()) is not { Length: > 0 and <= MaximumNameLength } name ||
                !row.TryGetProperty("turnouts", out JsonElement points) ||
                points.ValueKind != JsonValueKind.Array)
                throw Invalid("set");
            // A set must hold between 1 and 4,096 turnouts.
            if (points.GetArrayLength() is > MaximumTurnoutsPerSet or 0) throw Invalid("set");
            // Capacity equals the array length, which MoveToImmutable needs. Each point is either
            // added or throws, so the counts always match.
            var turnouts = ImmutableArray.CreateBuilder<RuntimeTurnoutSetPoint>(
                points.GetArrayLength());
            var seen = new HashSet<TurnoutIdentity>();
            foreach (JsonElement point in points.EnumerateArray())
            {
                if (point.ValueKind != JsonValueKind.Object ||
                    !TryGuid(point, "turnoutId", out Guid turnoutId) || turnoutId == Guid.Empty ||
                    !point.TryGetProperty("position", out JsonElement positionElement) ||
                    positionElement.ValueKind != JsonValueKind.String ||
                    positionElement.GetString() is not { } positionText)
                    throw Invalid("turnout");
                // The match is exact and case-sensitive. "closed", for example, maps to Unknown
                // and is rejected below.
                TurnoutPosition position = positionText switch
                {
                    "Closed" => TurnoutPosition.Normal,
                    "Thrown" => TurnoutPosition.Reverse,
                    _ => TurnoutPosition.Unknown,
                };
                // Sub-index 1 matches the identities that RuntimeTurnoutDefinitions builds.
                TurnoutIdentity identity = new(turnoutId, 1);
                // Repeating a turnout within one set fails even when the position is the same; the
                // same turnout may still appear in other sets.
                if (position == TurnoutPosition.Unknown || !seen.Add(identity)) throw Invalid("turnout");
                turnouts.Add(new RuntimeTurnoutSetPoint(identity, position));
            }
            builder.Add(setId, new RuntimeTurnoutSet(setId, name, turnouts.MoveToImmutable()));
        }
        return new RuntimeTurnoutSetCatalog(true, builder.ToImmutable());
    }

    private static bool TryGuid(JsonElement row, string name, out Guid value)
    {
        value = Guid.Empty;
        // The round trip rejects uppercase text: "D" formatting is lowercase, so the parsed value
        // no longer equals the input.
        return row.TryGetProperty(name, out JsonElement element) &&
            element.ValueKind == JsonValueKind.String && element.GetString() is { } text &&
            Guid.TryParseExact(text, "D", out value) && text == value.ToString("D");
    }

    /// <summary>
    /// Every control character becomes a space before trimming, so "Yard\tLead" reads as "Yard
    /// Lead".
    /// </summary>
    private static string? Clean(string? value) => value is null ? null :
        new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();

    /// <summary>
    /// The reason follows a fixed prefix, for example "turnout_sets_invalid:set".
    /// </summary>
    private static InvalidDataException Invalid(string reason, Exception? inner = null) =>
        new("turnout_sets_invalid:" + reason, inner);
}
