/*
 * Validates a JSON artifact of divisions, subdivisions and node assignments against one
 * organization and layout definition, then answers per-node lookups of rulebook and method codes.
 * Read parses the bytes under a size cap, requires every object to carry exactly its expected
 * fields, and builds the tables in dependency order: divisions, then subdivisions that reference
 * them, then assignments that reference both and the layout's nodes. Validation and parse failures
 * surface as InvalidDataException, and a SHA-256 of the raw input is kept. Resolve picks each code
 * independently by subdivision, division, layout and region precedence.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class OperatingTerritoryCatalog
{
    internal const string ArtifactPath = "native/operating-territories.json";
    /// <summary>
    /// Cap of 4,194,304 bytes handed to the parser.
    /// </summary>
    internal const int MaximumBytes = 4 * 1024 * 1024;
    private readonly FrozenDictionary<Guid, Division> divisions;
    private readonly FrozenDictionary<Guid, Subdivision> subdivisions;
    private readonly FrozenDictionary<Guid, Assignment> assignments;
    /// <summary>
    /// Union of the definition's node ids and block ids; only these may be assigned or resolved.
    /// </summary>
    private readonly FrozenSet<Guid> nodes;
    private readonly Policy region;
    private readonly string layoutMethod;
    internal Guid OrganizationId { get; }
    internal Guid LayoutId { get; }
    internal long DefinitionRevision { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the exact input bytes, 64 characters.
    /// </summary>
    internal string SourceSha256 { get; }

    private OperatingTerritoryCatalog(Guid organization, Guid layout, long revision, string digest,
        Dictionary<Guid, Division> divisions, Dictionary<Guid, Subdivision> subdivisions,
        Dictionary<Guid, Assignment> assignments, FrozenSet<Guid> nodes, Policy region, string layoutMethod)
    {
        OrganizationId = organization; LayoutId = layout; DefinitionRevision = revision; SourceSha256 = digest;
        this.divisions = divisions.ToFrozenDictionary();
        this.subdivisions = subdivisions.ToFrozenDictionary();
        this.assignments = assignments.ToFrozenDictionary();
        this.nodes = nodes; this.region = region; this.layoutMethod = layoutMethod;
    }

    internal static OperatingTerritoryCatalog Read(ReadOnlyMemory<byte> bytes, Guid organization,
        LayoutRuntimeDefinition definition, long currentDefinitionRevision)
    {
        try
        {
            var root = RuntimeDefinitionJson.Parse(bytes, MaximumBytes);
            Exact(root, "schemaVersion", "organizationId", "layoutId", "definitionRevision",
                "regionDefault", "layoutMethodOfOperationCode", "divisions", "subdivisions", "nodeAssignments");
            // Only schema version 1 is accepted, and an empty organization or layout id is
            // rejected even when the artifact's id matches it.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 || organization == Guid.Empty ||
                Id(root, "organizationId") != organization || definition.LayoutId == Guid.Empty ||
                Id(root, "layoutId") != definition.LayoutId)
                throw Invalid();
            long revision = root.GetProperty("definitionRevision").GetInt64();
            // The revision must lie in 1..currentDefinitionRevision, so with a current revision of
            // 7 an artifact at 8 is rejected.
            if (revision <= 0 || revision > currentDefinitionRevision) throw Invalid();
            var nodes = definition.Nodes.Select(row => row.Id).Concat(definition.Blocks.Select(row => row.BlockId))
                .ToFrozenSet();
            var divisions = new Dictionary<Guid, Division>();
            foreach (var row in Rows(root, "divisions", 1024))
            {
                Exact(row, "divisionId", "name", "policy");
                var id = Id(row, "divisionId");
                // A repeated divisionId throws.
                if (!divisions.TryAdd(id, new(Name(row), ReadPolicy(row.GetProperty("policy")))))
                    throw Invalid();
            }
            var subdivisions = new Dictionary<Guid, Subdivision>();
            foreach (var row in Rows(root, "subdivisions", 4096))
            {
                Exact(row, "subdivisionId", "divisionId", "name", "policy");
                var id = Id(row, "subdivisionId"); var parent = Id(row, "divisionId");
                // Divisions must already be loaded: the parent must exist, a subdivision id may
                // not reuse a division id, and repeats throw.
                if (!divisions.ContainsKey(parent) || divisions.ContainsKey(id) ||
                    !subdivisions.TryAdd(id, new(parent, Name(row), ReadPolicy(row.GetProperty("policy")))))
                    throw Invalid();
            }
            var assignments = new Dictionary<Guid, Assignment>();
            foreach (var row in Rows(root, "nodeAssignments", 65_536))
            {
                Exact(row, "nodeId", "divisionId", "subdivisionId");
                Guid node = Id(row, "nodeId"), division = Id(row, "divisionId");
                // The field must be present (Exact checks that) but may be JSON null, meaning no
                // subdivision.
                Guid? subdivision = row.GetProperty("subdivisionId").ValueKind == JsonValueKind.Null
                    ? null : Id(row, "subdivisionId");
                // Because && binds tighter than ||, the subdivision check runs only when one is
                // given; it must exist and belong to the same division, and each node may be
                // assigned once.
                if (!nodes.Contains(node) || !divisions.ContainsKey(division) || subdivision is not null &&
                    (!subdivisions.TryGetValue(subdivision.Value, out var parent) || parent.DivisionId != division) ||
                    !assignments.TryAdd(node, new(division, subdivision))) throw Invalid();
            }
            return new(organization, definition.LayoutId, revision,
                Convert.ToHexStringLower(SHA256.HashData(bytes.Span)), divisions, subdivisions, assignments, nodes,
                ReadPolicy(root.GetProperty("regionDefault")), Code(root, "layoutMethodOfOperationCode"));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or
            FormatException or OverflowException) { throw new InvalidDataException("operating_territory_artifact_invalid", exception); }
    }

    /// <summary>
    /// A node outside the layout gets all-null values and an error code, while a known node with no
    /// assignment still falls through to the layout and region values. For example, a subdivision
    /// with no rulebook inside a division whose rulebook is X yields X tagged AuthoredDivision. A
    /// blank layoutRulebook counts as absent; otherwise it is trimmed.
    /// </summary>
    internal OperatingTerritorySelection Resolve(Guid node, string layoutRulebook)
    {
        if (!nodes.Contains(node))
            return new(null, null, null, SignalSystemSelectionSource.Unspecified, null,
                SignalSystemSelectionSource.Unspecified, "operating_territory_resource_unknown");
        assignments.TryGetValue(node, out var assignment);
        // The indexers cannot miss, because Read only stored assignments whose division and
        // subdivision exist.
        var division = assignment is null ? null : divisions[assignment.DivisionId];
        var subdivision = assignment?.SubdivisionId is { } id ? subdivisions[id] : null;
        var rule = First(subdivision?.Policy.Rulebook, division?.Policy.Rulebook,
            string.IsNullOrWhiteSpace(layoutRulebook) ? null : layoutRulebook.Trim(), region.Rulebook);
        var method = First(subdivision?.Policy.Method, division?.Policy.Method,
            layoutMethod, region.Method);
        return new(assignment?.DivisionId, assignment?.SubdivisionId, rule.Value, rule.Source,
            method.Value, method.Source, null);
    }

    /// <summary>
    /// Returns the first non-null argument with the tag for its level, or null and Unspecified when
    /// all four are null.
    /// </summary>
    private static (string? Value, SignalSystemSelectionSource Source) First(string? subdivision,
        string? division, string? layout, string? region) => subdivision is not null
        ? (subdivision, SignalSystemSelectionSource.AuthoredSubdivision)
        : division is not null ? (division, SignalSystemSelectionSource.AuthoredDivision)
        : layout is not null ? (layout, SignalSystemSelectionSource.AuthoredLayout)
        : region is not null ? (region, SignalSystemSelectionSource.RegionDefault)
        : ((string?)null, SignalSystemSelectionSource.Unspecified);
    /// <summary>
    /// Rulebook comes from signalingSystemCode and Method from methodOfOperationCode.
    /// </summary>
    private static Policy ReadPolicy(JsonElement value)
    { Exact(value, "signalingSystemCode", "methodOfOperationCode"); return new(Code(value, "signalingSystemCode"), Code(value, "methodOfOperationCode")); }
    /// <summary>
    /// Null or whitespace-only text yields null, and any non-string throws. Length above 512 or a
    /// control character throws, with the length checked before trimming.
    /// </summary>
    private static string? Code(JsonElement row, string field)
    {
        var value = row.GetProperty(field);
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw Invalid();
        string text = value.GetString()!;
        if (text.Length > 512 || text.Any(char.IsControl)) throw Invalid();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
    /// <summary>
    /// Names are required and non-blank, at most 240 characters with no control characters, and are
    /// kept untrimmed.
    /// </summary>
    private static string Name(JsonElement row)
    {
        var value = row.GetProperty("name");
        if (value.ValueKind != JsonValueKind.String) throw Invalid();
        string text = value.GetString()!;
        return string.IsNullOrWhiteSpace(text) || text.Length > 240 || text.Any(char.IsControl) ? throw Invalid() : text;
    }
    /// <summary>
    /// The value must be a string that parses as a Guid, and Guid.Empty is refused.
    /// </summary>
    private static Guid Id(JsonElement row, string field) =>
        row.GetProperty(field).ValueKind != JsonValueKind.String ||
        !Guid.TryParse(row.GetProperty(field).GetString(), out var id) || id == Guid.Empty ? throw Invalid() : id;
    /// <summary>
    /// The value must be an array no longer than maximum, which is 1,024 divisions, 4,096
    /// subdivisions or 65,536 assignments.
    /// </summary>
    private static JsonElement.ArrayEnumerator Rows(JsonElement root, string field, int maximum)
    {
        var value = root.GetProperty(field);
        return value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum ?
            throw Invalid() : value.EnumerateArray();
    }
    /// <summary>
    /// The property count must equal the field list's length, and each property name must match an
    /// entry using ordinal comparison.
    /// </summary>
    private static void Exact(JsonElement row, params string[] fields)
    {
        if (row.ValueKind != JsonValueKind.Object || row.EnumerateObject().Count() != fields.Length ||
            row.EnumerateObject().Any(field => !fields.Contains(field.Name, StringComparer.Ordinal)))
            throw Invalid();
    }
    private static InvalidDataException Invalid() => new("operating_territory_artifact_invalid");
    private sealed record Policy(string? Rulebook, string? Method);
    private sealed record Division(string Name, Policy Policy);
    private sealed record Subdivision(Guid DivisionId, string Name, Policy Policy);
    private sealed record Assignment(Guid DivisionId, Guid? SubdivisionId);
}
