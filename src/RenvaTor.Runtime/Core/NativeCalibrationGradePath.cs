using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Complete traversed-grade identity for dynamic-speed calibration. Every
/// ordered block entry/exit marker is an explicit nullable direction value so
/// a true zero grade cannot collide with an unknown segment. A sealed zone's
/// exact one/two-segment key is retained separately for exact-known future
/// selection; the identity remains the whole-route fail-closed gate.
/// </summary>
internal sealed class NativeCalibrationGradePath
{
    internal const string? UnknownIdentity = "unknown";
    internal const string? UnknownSegment = "?";
    internal const int AbsoluteMaximumPathNodes = 128;
    private static readonly NativeCalibrationGradePath AllUnknown =
        new(ImmutableArray<decimal?>.Empty);
    private readonly ImmutableArray<decimal?> directedPct;

    private NativeCalibrationGradePath(ImmutableArray<decimal?> directedPct)
    {
        // A default array becomes empty, so Identity and Count never see a default array.
        this.directedPct = directedPct.IsDefault
            ? ImmutableArray<decimal?>.Empty
            : directedPct;
    }

    /// <summary>
    /// An empty or all-null vector collapses to "unknown". Otherwise entries are comma-joined with
    /// "?" for each null: [1.5, null, -2] gives "1.5,?,-2".
    /// </summary>
    internal string? Identity => directedPct.IsDefaultOrEmpty ||
                                 directedPct.All(static row => row is null)
        ? UnknownIdentity
        : string.Join(",", directedPct.Select(static row =>
            row is null ? UnknownSegment : FormatPct(row.Value)));

    internal int SegmentCount => directedPct.IsDefault
        ? 0
        : directedPct.Length;
    internal bool AllUnknownIdentity => Identity == UnknownIdentity;

    internal static NativeCalibrationGradePath FromDirected(
        IReadOnlyList<decimal?> directedPct)
    {
        ArgumentNullException.ThrowIfNull(directedPct);
        // A path of N nodes has N-1 edges, so at most 127 grade entries are accepted. More entries
        // throw.
        if (directedPct.Count > AbsoluteMaximumPathNodes - 1)
        {
            throw new InvalidDataException(
                "dynamic_calibration_grade_invalid");
        }
        return directedPct.Count == 0
            ? AllUnknown
            : new NativeCalibrationGradePath(
                [.. directedPct]);
    }

    /// <summary>
    /// Reversing travel flips the sign. An unknown grade stays unknown.
    /// </summary>
    internal static decimal? Negate(decimal? value) =>
        value is null ? null : -value;

    internal static decimal? ReadOptionalPct(JsonElement row)
    {
        // A missing or JSON null gradePct means unknown, not zero. Any other non-number, or a
        // number that does not fit a decimal, throws.
        var incline = RuntimeDefinitionJson.Field(row, "gradePct");
        if (incline.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        if (incline.ValueKind != JsonValueKind.Number ||
            !incline.TryGetDecimal(out var value))
        {
            throw new InvalidDataException(
                "Runtime field gradePct is invalid.");
        }
        return value;
    }

    internal static bool IsCanonical(string identity) =>
        TryParse(identity, out _);

    internal static bool TryParse(string? identity,
        out NativeCalibrationGradePath path)
    {
        // The out value is AllUnknown on every false return.
        path = AllUnknown;
        if (identity is null)
        {
            return false;
        }
        // Only the literal "unknown" parses to AllUnknown. An empty string is refused.
        if (identity == UnknownIdentity)
        {
            return true;
        }
        if (identity.Length == 0)
        {
            return false;
        }
        var parts = identity.Split(',');
        // This is the absolute representation bound: a cache cannot invent an
        // unbounded grade vector or an expensive string scan.
        if (parts.Length == 0 || parts.Length > AbsoluteMaximumPathNodes - 1)
        {
            return false;
        }
        var rows = ImmutableArray.CreateBuilder<decimal?>(parts.Length);
        var anyKnown = false;
        foreach (var part in parts)
        {
            if (part == UnknownSegment)
            {
                rows.Add(null);
                continue;
            }
            if (!TryParseCanonicalNumber(part, out var value))
            {
                return false;
            }
            rows.Add(value);
            anyKnown = true;
        }
        if (!anyKnown)
        {
            // "unknown" is a parity marker, but an edge all made of ? is not
            // the canonical AllUnknown identity.
            return false;
        }
        path = new NativeCalibrationGradePath(rows.ToImmutable());
        return true;
    }

    /// <summary>
    /// A stored value pairs the path identity with one sealed zone's complete
    /// traversal and route bounds. The key must equal the bound topology in
    /// order.
    /// Callers that are not yet bound to a live cross-domain graph may omit
    /// the two route endpoints. Civil consumers supply them and therefore also
    /// reject a same-id workflow moved onto a different adjacent block.
    /// </summary>
    internal static bool MatchesRetained(
        string grade,
        string zoneKey,
        ImmutableArray<Guid> edgeIds,
        ImmutableArray<Guid> nodeIds,
        int maximumPathNodes,
        Guid? startBlockId = null,
        Guid? endBlockId = null)
    {
        // Nodes must number exactly edges plus one, no id may be Guid.Empty, and the caller's node
        // limit must be within 2..128.
        if (!TryParse(grade, out var parsed) ||
            string.IsNullOrWhiteSpace(zoneKey) ||
            edgeIds.IsDefaultOrEmpty ||
            nodeIds.IsDefaultOrEmpty ||
            maximumPathNodes is < 2 or > AbsoluteMaximumPathNodes ||
            nodeIds.Length != edgeIds.Length + 1 ||
            nodeIds.Any(static id => id == Guid.Empty) ||
            edgeIds.Any(static id => id == Guid.Empty))
        {
            return false;
        }
        // The caller already resolved endpoints from the cross-domain authored
        // graph. Do not rediscover blocks from edge/node numbering here: a
        // valid track projection can omit an authored boundary node between a
        // component-terminal edge and its block endpoint.
        var allUnknownSemanticLimit = parsed.AllUnknownIdentity
            ? maximumPathNodes + 1
            : maximumPathNodes;
        var grammarLimit = parsed.AllUnknownIdentity
            ? AbsoluteMaximumPathNodes
            : AbsoluteMaximumPathNodes - 1;
        // An unknown grade allows one node above maximumPathNodes and up to 128 edges. A known
        // grade is bounded by maximumPathNodes nodes and 127 edges. With a limit of 10, a known
        // grade allows 10 nodes and an unknown grade allows 11.
        if (nodeIds.Length > allUnknownSemanticLimit ||
            edgeIds.Length > grammarLimit)
        {
            return false;
        }
        var endpoints = (Start: nodeIds[0], End: nodeIds[^1]);
        // A path that begins and ends at the same node is refused.
        if (endpoints.Start == endpoints.End)
        {
            return false;
        }
        if (NativeDynamicCalibrationZone.TryReadBlockKey(
                zoneKey,
                out var blockStart,
                out var blockEnd,
                out var blockPath,
                out var blockIdentity))
        {
            // A known grade must have exactly as many entries as the authored block path has
            // nodes. The authored path must not repeat a node.
            if (blockStart != endpoints.Start ||
                blockEnd != endpoints.End ||
                blockIdentity != grade ||
                blockPath.Length < 2 ||
                blockPath[0] != endpoints.Start ||
                blockPath[^1] != endpoints.End ||
                blockPath.Distinct().Count() != blockPath.Length ||
                (!parsed.AllUnknownIdentity &&
                 parsed.SegmentCount != blockPath.Length))
            {
                return false;
            }
            // Projected topology may retain additional interior nodes or more
            // than two edges between two authored blocks. A block/view key
            // matches only when its authored path is the bound ordered
            // subsequence of those traversed node breakpoints.
            var required = 0;
            // This is a greedy in-order scan, and unmatched nodes are skipped. nodeIds [A, X, B,
            // Y, C] against blockPath [A, B, C] reaches 3.
            foreach (var nodeId in nodeIds)
            {
                if (required < blockPath.Length && nodeId == blockPath[required])
                {
                    required++;
                }
            }
            // Recomposing the key refuses a key that parses but is not in canonical composed form.
            if (required != blockPath.Length ||
                zoneKey != NativeDynamicCalibrationZone.ComposeBlockKey(
                    endpoints.Start, endpoints.End, blockPath, grade))
            {
                return false;
            }
        }
        else
        {
            // Without a block key, a known grade needs one entry per edge, and the key must equal
            // the one composed from the endpoints, the edges in order, and the grade.
            if (!parsed.AllUnknownIdentity &&
                parsed.SegmentCount != edgeIds.Length)
            {
                return false;
            }
            var exactKey = NativeDynamicCalibrationZone.ComposeKey(
                endpoints.Start, endpoints.End, edgeIds, grade);
            if (zoneKey != exactKey)
            {
                return false;
            }
        }
        // An omitted endpoint is not checked. A supplied endpoint must equal the first or last
        // node.
        return (startBlockId is not Guid start || start == endpoints.Start) &&
               (endBlockId is not Guid end || end == endpoints.End);
    }

    internal static string FormatPct(decimal value)
    {
        // Direction is intentionally explicit, so absolute-zero cannot
        // masquerade as a known grade. Retain the authored value rather than
        // normalizing milli-percent metadata in this engine identity.
        if (value == 0m)
        {
            return "0";
        }
        // Up to 28 fractional digits are kept and trailing zeros dropped: 1.50m gives "1.5" and
        // -2m gives "-2".
        return value.ToString(
            "0.############################",
            CultureInfo.InvariantCulture);
    }

    // Strict round-trip parser. Case and metadata never alias: +5 is not 5,
    // 05 is not 5, and 5.0 is not 5.
    private static bool TryParseCanonicalNumber(string token, out decimal value)
    {
        value = 0m;
        if (token.Length == 0)
        {
            return false;
        }
        // Only a leading sign and a decimal point are allowed. Exponents, whitespace and group
        // separators fail.
        if (!decimal.TryParse(token,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        // A token must equal its own canonical formatting, so "1.50" and ".5" are refused.
        return FormatPct(value) == token;
    }
}

internal sealed record NativeCivilOccupancyFacts(
    Guid TrainId, Guid BlockId, bool? Occupied,
    decimal? BlockSpeedLimitMph, decimal? CurrentSpeedMph,
    NativeCivilCurrentSpeedProvenance? SpeedProvenance,
    NativeCivilOccupancyPhase Phase, Guid EventId, DateTimeOffset EventAtUtc,
    long ObservationVersion, Guid? InputEpoch = null)
{
    internal string? Refusal()
    {
        // This returns null when every fact is valid; otherwise it returns the single refusal
        // code. Speed and its provenance must be both present or both absent. A null speed or
        // limit passes, but a negative one does not. The event time must have a zero offset.
        // InputEpoch may be null but not Guid.Empty.
        return TrainId != Guid.Empty && BlockId != Guid.Empty &&
               EventId != Guid.Empty && Enum.IsDefined(Phase) &&
               (!SpeedProvenance.HasValue ||
                Enum.IsDefined(SpeedProvenance.Value)) &&
               (CurrentSpeedMph is null) ==
                   (SpeedProvenance is null) &&
               CurrentSpeedMph is not < 0m && BlockSpeedLimitMph is not < 0m &&
               EventAtUtc != DateTimeOffset.MinValue &&
               EventAtUtc.Offset == TimeSpan.Zero && ObservationVersion >= 0 &&
               InputEpoch != Guid.Empty
            ? null
            : "civil_speed_rule_facts_invalid";
    }

    /// <summary>
    /// Absent facts are left out of the records rather than written as null. The "at" argument is
    /// passed separately from EventAtUtc.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at)
    {
        var train = new Dictionary<string, NativeRuleExpressionValue>
            { ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")) };
        var block = new Dictionary<string, NativeRuleExpressionValue>
            { ["id"] = NativeRuleExpressionValue.String(BlockId.ToString("D")) };
        var occupancy = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["eventId"] = NativeRuleExpressionValue.String(EventId.ToString("D")),
            ["phase"] = NativeRuleExpressionValue.String(Phase.ToString()),
            ["eventAtUtc"] = NativeRuleExpressionValue.DateTime(EventAtUtc),
            ["observationVersion"] =
                NativeRuleExpressionValue.Number(ObservationVersion)
        };
        if (CurrentSpeedMph is decimal speed)
        {
            train["speed"] = NativeRuleExpressionValue.Number(speed);
        }
        if (Occupied is bool occupied)
        {
            block["occupied"] = NativeRuleExpressionValue.Boolean(occupied);
        }
        if (BlockSpeedLimitMph is decimal limit)
        {
            block["speedLimit"] =
                NativeRuleExpressionValue.Number(limit);
        }
        if (InputEpoch is Guid inputEpoch)
        {
            occupancy["inputEpoch"] =
                NativeRuleExpressionValue.String(inputEpoch.ToString("D"));
        }
        if (SpeedProvenance is NativeCivilCurrentSpeedProvenance provenance)
        {
            occupancy["speedProvenance"] =
                NativeRuleExpressionValue.String(provenance.ToString());
        }
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "train", NativeRuleExpressionValue.Record(train)),
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "block", NativeRuleExpressionValue.Record(block)),
                new KeyValuePair<string, NativeRuleExpressionValue>(
                    "occupancy", NativeRuleExpressionValue.Record(occupancy))
            ]), at);
    }
}
