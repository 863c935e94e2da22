/*
 * Loads a JSON rules document describing turntable movement and answers move-planning and polling
 * questions from it. Load insists that every object has exactly its expected keys. It maps each of
 * the three allowed device kinds to a family row that gives a distance mode and a timing source,
 * records optional per-kind refusal codes, and reads the list-wait intervals. Any deviation throws
 * InvalidDataException. Plan runs a descriptor through ordered refusal checks, then computes
 * positions travelled, direction and duration. Admits and PlanUnder use the same loader on
 * caller-supplied JSON, leaving the embedded rules in Rules untouched.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

// Turntable movement math: these pinned mechanical primitives refuse
// rather than invent plans.
internal static class NativeTurntableMovementRules
{
    /// <summary>
    /// Size ceiling for a rules document; Load refuses empty or larger input before parsing.
    /// </summary>
    private const int MaximumBytes = 16_384;
    internal const string MoveTurntableAction = "MoveTurntable";
    internal const string KindUnknown = "turntable_kind_unknown";
    internal const string PositionsMissing = "turntable_positions_missing";
    internal const string TimingMissing = "turntable_timing_missing";
    internal const string TrackOutside = "turntable_track_outside";
    internal const string PositionCountMismatch = "turntable_position_count_mismatch";
    internal const string TimingUnreadable = "turntable_tc_timing_unreadable";

    /// <summary>
    /// Allowed values for a row's evidence field, compared case-sensitively by Cited.
    /// </summary>
    private static readonly string[] Evidence = ["SRE", "FIX", "RenvaTor", "Inference"];
    /// <summary>
    /// The only kinds a document may name; Load requires each to appear exactly once.
    /// </summary>
    private static readonly string[] Kinds = ["Turntable", "SegmentTurntable", "TransferTable"];
    /// <summary>
    /// Built from the embedded resource when the type initialises, so a malformed resource fails on
    /// first use of the class.
    /// </summary>
    private static readonly Loaded Rules = Load(Resource());

    internal static bool IsMoveTurntable(string action)
    {
        return action.Equals(MoveTurntableAction, StringComparison.OrdinalIgnoreCase);
    }
    // JSON-layer probe: true when the rules document loads, false when it
    // is refused.
    internal static bool Admits(string json)
    {
        // Only InvalidDataException and JsonException become false; any other exception
        // propagates.
        try { Load(System.Text.Encoding.UTF8.GetBytes(json)); return true; }
        catch (Exception ex) when (ex is InvalidDataException or JsonException) { return false; }
    }

    internal static string Citation => Rules.Citation;

    internal static int ListPollMs => Rules.PollMs;

    internal static string? Family(string kind)
    {
        // Null when the loaded rules do not list the kind; keys compare ordinally, so case must
        // match.
        return ImmutableDictionary.GetValueOrDefault(Rules.Families, kind);
    }
    internal static TurntableMovePlan Plan(MovableDeviceDescriptor descriptor, decimal from, int to)
    {
        return Plan(Rules, descriptor, from, to);
    }

    internal static TurntableMovePlan PlanUnder(string json, MovableDeviceDescriptor descriptor, decimal from, int to)
    {
        // Unlike Admits, a malformed document here throws rather than producing a refused plan.
        return Plan(Load(System.Text.Encoding.UTF8.GetBytes(json)), descriptor, from, to);
    }
    // firstCheckMs after issue, then every pollMs.
    internal static DateTimeOffset ListReadyAt(
        DateTimeOffset issuedAt, DateTimeOffset endsAt)
    {
        // Returns the first poll instant at or after endsAt. With firstCheckMs 500 and pollMs 200,
        // an end 450 ms past earliest gives ceil(2.25) = 3 polls, so issue + 1100 ms.
        var earliest = issuedAt.AddMilliseconds(Rules.FirstCheckMs);
        if (endsAt <= earliest)
            return earliest;
        var extraPolls = (long)Math.Ceiling(
            (endsAt - earliest).TotalMilliseconds / Rules.PollMs);
        return earliest.AddMilliseconds(extraPolls * Rules.PollMs);
    }

    private static TurntableMovePlan Plan(
        Loaded rules, MovableDeviceDescriptor descriptor,
        decimal from, int to)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Refusals are checked in this order: unknown kind, kind-level refusal, no positions,
        // descriptor timing refusal, count mismatch, out-of-range track, missing timing.
        if (!rules.Families.TryGetValue(descriptor.Kind, out var family))
            return TurntableMovePlan.Refused(KindUnknown);
        if (rules.KindRefusals.TryGetValue(descriptor.Kind, out var proven))
            return TurntableMovePlan.Refused(proven);
        // Cannot miss, because Load only admits a kind whose family has a row.
        var row = rules.Rows[family];
        var count = descriptor.Positions.Length;
        if (count <= 0)
            return TurntableMovePlan.Refused(PositionsMissing);
        // The descriptor's timing refusal precedes the position count check.
        if (descriptor.TcTimingRefusal is { } timingRefusal)
            return TurntableMovePlan.Refused(timingRefusal);
        // Checked only when the descriptor reports a physical count.
        if (descriptor.TcPositionCount is { } physicalCount
            && physicalCount != count)
            return TurntableMovePlan.Refused(PositionCountMismatch);
        // Persistent positions are zero-based: a three-position turntable
        // serialises as 0, 1, or 2.
        if (to < 0 || to >= count || from < 0 || from >= count)
            return TurntableMovePlan.Refused(TrackOutside);
        // Load admits only "stepTimeMs", so loaded rules always take StepTimeMs; a zero or
        // negative value then refuses below.
        var timing = row.PerPosition == "stepTimeMs" ? descriptor.StepTimeMs : 0;
        if (timing <= 0)
            return TurntableMovePlan.Refused(TimingMissing);
        // From is decimal, so delta and the travel derived from it may be fractional.
        var delta = to - from;
        decimal positions;
        int way;
        if (row.Distance == "shorterWayRound")
        {
            // An equal split goes the way of the raw difference.
            var clockwise = ((delta % count) + count) % count;
            var anticlockwise = count - clockwise;
            // After the range check this only happens when from equals to.
            if (clockwise == 0)
            {
                positions = 0;
                way = 0;
            }
            else if (clockwise < anticlockwise)
            {
                positions = clockwise;
                way = 1;
            }
            else if (anticlockwise < clockwise)
            {
                positions = anticlockwise;
                way = -1;
            }
            else
            {
                // With 4 positions, 0 to 2 gives way 1 and 2 to 0 gives way -1, each 2 positions.
                positions = clockwise;
                way = to > from ? 1 : -1;
            }
        }
        else
        {
            // Straight travel is the raw distance; Math.Sign gives 0 when from equals to.
            positions = Math.Abs(delta);
            way = Math.Sign(delta);
        }
        // Rounded up to whole milliseconds: 2.5 positions at 333 ms is 832.5, giving 833.
        var duration = (long)Math.Ceiling(positions * timing);
        // A null refusal marks a plannable move.
        return new TurntableMovePlan(null, family, positions, way, duration);
    }

    private static Loaded Load(byte[] json)
    {
        if (json.Length is <= 0 or > MaximumBytes)
            throw Invalid();
        using var document = JsonDocument.Parse(json,
            new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (!Exactly(root, "version", "name", "citation", "kinds",
                "families", "listWait")
            || Field(root, "version") is not { ValueKind: JsonValueKind.Number } versionValue
            || !versionValue.TryGetInt32(out var version)
            || version != 1
            || Text(root, "name", 256) is null
            || Text(root, "citation", 2048) is not string rootCitation
            || Field(root, "kinds") is not { ValueKind: JsonValueKind.Array } kindsNode
            || Field(root, "families") is not { ValueKind: JsonValueKind.Array } rowsNode)
            throw Invalid();
        // Families are read before kinds so that each kind's family can be checked against them.
        var rows = new Dictionary<string, FamilyRow>(StringComparer.Ordinal);
        foreach (var item in rowsNode.EnumerateArray())
        {
            // A family name must be non-blank, at most 32 characters and only lowercase ASCII
            // letters; a repeat fails TryAdd and throws.
            var family = Exactly(item,
                    "family", "distance", "perPosition", "evidence", "citation")
                ? Text(item, "family", 32) : null;
            if (family is null || !family.All(char.IsAsciiLetterLower)
                || !rows.TryAdd(family, new FamilyRow(
                    Text(item, "distance", 32) is "shorterWayRound" or "straight"
                        ? Text(item, "distance", 32)! : throw Invalid(),
                    Text(item, "perPosition", 32) == "stepTimeMs"
                        ? "stepTimeMs" : throw Invalid())) || !Cited(item))
                throw Invalid();
        }
        var families = new Dictionary<string, string>(StringComparer.Ordinal);
        var refusals = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in kindsNode.EnumerateArray())
        {
            var kind = Exactly(item,
                    "kind", "family", "refusal", "evidence", "citation")
                ? Text(item, "kind", 32) : null;
            var family = Text(item, "family", 32);
            // Each kind must come from Kinds, appear once, point at a known family and carry valid
            // evidence and citation.
            if (kind is null || !Kinds.Contains(kind) || families.ContainsKey(kind)
                || family is null || !rows.ContainsKey(family) || !Cited(item))
                throw Invalid();
            families.Add(kind, family);
            if (Field(item, "refusal") is { } refusalValue)
            {
                // An explicit null refusal leaves the kind plannable; its family is already
                // recorded.
                if (refusalValue.ValueKind == JsonValueKind.Null) continue;
                if (refusalValue.ValueKind != JsonValueKind.String) throw Invalid();
                // Only lowercase ASCII letters and underscores under the
                // turntable_ prefix are admitted as a refusal reason.
                var refusal = Text(item, "refusal", 64);
                // Text also rejects an empty value or one longer than 64 characters.
                if (refusal is null || !refusal.StartsWith("turntable_", StringComparison.Ordinal)
                    || !refusal.All(c => char.IsAsciiLetterLower(c) || c == '_'))
                    throw Invalid();
                refusals.Add(kind, refusal);
            }
        }
        // Together with the membership and duplicate checks, this requires every kind in Kinds to
        // be present.
        if (families.Count != Kinds.Length)
            throw Invalid();
        var wait = Field(root, "listWait") ?? throw Invalid();
        // firstCheckMs must be 0 to 60000 and pollMs 1 to 60000; pollMs of at least 1 keeps
        // ListReadyAt from dividing by zero.
        if (!Exactly(wait, "firstCheckMs", "pollMs",
                "evidence", "citation")
            || Field(wait, "firstCheckMs") is not { ValueKind: JsonValueKind.Number }
                firstValue || !firstValue.TryGetInt32(out var first)
            || first is < 0 or > 60_000
            || Field(wait, "pollMs") is not { ValueKind: JsonValueKind.Number } pollValue
            || !pollValue.TryGetInt32(out var poll)
            || poll is < 1 or > 60_000 || !Cited(wait))
            throw Invalid();
        return new Loaded(families.ToImmutableDictionary(StringComparer.Ordinal),
            refusals.ToImmutableDictionary(StringComparer.Ordinal),
            rows.ToImmutableDictionary(StringComparer.Ordinal), first, poll,
            rootCitation);
    }

    private static bool Cited(JsonElement row)
    {
        // Evidence must exactly match an Evidence entry, and citation must be non-blank text of at
        // most 2048 characters.
        return Text(row, "evidence", 16) is { } evidence
            && Evidence.Contains(evidence)
            && Text(row, "citation", 2048) is not null;
    }

    private static JsonElement? Field(JsonElement value, string name)
    {
        // Null for a non-object or an absent property; a property holding JSON null returns an
        // element of kind Null, not null.
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out var field) ? field : null;
    }

    private static string? Text(JsonElement value, string name, int maximum)
    {
        // Null for a missing, non-string, empty, whitespace-only or over-long value.
        return Field(value, name) is { ValueKind: JsonValueKind.String } field
            && field.GetString() is { Length: > 0 } text
            && text.Length <= maximum && !string.IsNullOrWhiteSpace(text)
            ? text : null;
    }

    private static bool Exactly(JsonElement value, params string[] names)
    {
        // Names are sorted before comparing, so order is free, but a missing, extra or repeated
        // property fails.
        return value.ValueKind == JsonValueKind.Object
            && value.EnumerateObject().Select(property => property.Name)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(names.Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    private static byte[] Resource()
    {
        var assembly = typeof(NativeTurntableMovementRules).Assembly;
        // Single throws unless exactly one resource name ends with the suffix.
        var resource = assembly.GetManifestResourceNames()
            .Single(name => name.EndsWith(
                ".Rules.NativeTurntableMovementRules.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw Invalid();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static InvalidDataException Invalid()
    {
        // Every structural failure carries this one message code.
        return new InvalidDataException("native_turntable_movement_rules_invalid");
    }

    private sealed record FamilyRow(string Distance, string PerPosition);

    /// <summary>
    /// Validated rules: kind to family, kind to refusal, family to row, and the list-wait timings
    /// with the root citation.
    /// </summary>
    private sealed record Loaded(
        ImmutableDictionary<string, string> Families,
        ImmutableDictionary<string, string> KindRefusals,
        ImmutableDictionary<string, FamilyRow> Rows, int FirstCheckMs,
        int PollMs, string Citation);
}
