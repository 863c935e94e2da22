/*
 * Parses the optional "trainStartingPositions" array of a JSON document into a catalog of
 * starting-position rows. Read walks the array and hands each element to Row, which validates the
 * fields through the Member-based field readers, builds the head-placement rule and clips the
 * text. Each rejected row adds a reason code to the caller's diagnostics list and to the catalog's
 * own bounded list of skip reasons, so one bad row never stops the rest from loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static partial class TrainStartingPositionReader
{
    /// <summary>
    /// The caller's diagnostics list receives every reason code. The returned catalog keeps at most
    /// 64 of them.
    /// </summary>
    internal static TrainStartingPositionCatalog Read(JsonElement root, List<string> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        var tables = Member(root, "trainStartingPositions");
        // An absent or null field returns the shared Absent catalog and adds no diagnostic.
        if (tables.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return TrainStartingPositionCatalog.Absent;
        // A field that is present but not an array gives an empty catalog with one reason,
        // reported both here and in the catalog.
        if (tables.ValueKind is not JsonValueKind.Array)
        {
            diagnostics.Add("starting_position_field_invalid");
            return new([], ["starting_position_field_invalid"], true);
        }

        var rows = ImmutableArray.CreateBuilder<TrainStartingPosition>();
        var skipped = ImmutableArray.CreateBuilder<string>();
        void Skip(string reason)
        {
            diagnostics.Add(reason);
            // Diagnostics grow without bound, while the catalog's skip list stops at 64 entries.
            // With 100 bad rows, diagnostics holds 100 reasons and the catalog holds the first 64.
            if (skipped.Count < 64) skipped.Add(reason);
        }
        var identities = new HashSet<Guid>();
        foreach (var element in tables.EnumerateArray())
        {
            // Once 1000 rows have been accepted, each further element is skipped without being
            // parsed. The loop still visits it so that each one is reported.
            if (rows.Count >= 1000) { Skip("starting_position_row_limit"); continue; }
            var (row, reason) = Row(element);
            if (row is null) { Skip(reason!); continue; }
            // The first row with a given id wins. A later row with the same id is skipped even if
            // its other fields differ.
            if (!identities.Add(row.Id)) { Skip("starting_position_row_duplicate"); continue; }
            rows.Add(row);
        }
        return new(rows.ToImmutable(), skipped.ToImmutable(), true);
    }

    /// <summary>
    /// One row, or null and the reason it was skipped. The id is required; every other field may
    /// be absent, but a present field of the wrong type, an unparsable import time or a rejected
    /// head placement skips the row. Whether the block, train and facing fit the layout is left to
    /// the resolver.
    /// </summary>
    private static (TrainStartingPosition? Row, string? Reason) Row(JsonElement element)
    {
        // Checks run in a fixed order and the first failure gives the reason: shape, then id, then
        // import time, then the other fields, then head placement.
        if (element.ValueKind is not JsonValueKind.Object) return (null, "starting_position_row_invalid");
        // The id must be a string that parses as a Guid, and Guid.Empty is refused too.
        if (!RequiredGuid(element, "id", out var id) || id == Guid.Empty) return (null, "starting_position_id_invalid");
        if (!ImportedAt(element, out var importedAt)) return (null, "starting_position_imported_at_invalid");
        if (!OptionalText(element, "source", out var source)
            || !OptionalText(element, "sourceFileName", out var sourceFileName)
            || !OptionalGuid(element, "blockNodeId", out var blockNodeId)
            || !OptionalGuid(element, "blockMarkerCellId", out var blockMarkerCellId)
            || !OptionalLong(element, "blockSourceUid", out var blockSourceUid)
            || !OptionalText(element, "blockName", out var blockName)
            || !OptionalGuid(element, "trainId", out var trainId)
            || !OptionalGuid(element, "rollingStockId", out var rollingStockId)
            || !OptionalText(element, "trainName", out var trainName)
            || !OptionalLong(element, "sourceTrainUid", out var sourceTrainUid)
            || !OptionalLong(element, "facingEnd", out var facingEnd)
            || facingEnd is < int.MinValue or > int.MaxValue
            || !OptionalText(element, "facingScreenDirection", out var facingScreenDirection)
            || !OptionalText(element, "sourceOrientation", out var sourceOrientation)
            || !OptionalText(element, "needsReview", out var needsReview))
            return (null, "starting_position_field_invalid");
        // Field defaults come after this check: a missing source becomes an empty string, and
        // missing uids become 0. The facing end was range-checked above, so the int cast cannot
        // overflow. For example, 3000000000 fails that check as an invalid field.
        if (Rule(element) is not { } headPlacement) return (null, "starting_position_head_placement_invalid");
        return (new TrainStartingPosition(
            id,
            Clip(source ?? string.Empty, 64),
            sourceFileName is null ? null : Clip(sourceFileName, 260),
            importedAt,
            blockNodeId,
            blockMarkerCellId,
            blockSourceUid ?? 0L,
            blockName is null ? null : Clip(blockName, 200),
            trainId,
            rollingStockId,
            trainName is null ? null : Clip(trainName, 200),
            sourceTrainUid ?? 0L,
            (int?)facingEnd,
            facingScreenDirection is null ? null : Clip(facingScreenDirection, 32),
            sourceOrientation is null ? null : Clip(sourceOrientation, 32),
            needsReview is null ? null : Clip(needsReview, 200),
            headPlacement), null);
    }

    // A missing head placement, or a missing setback within it, means the owner's value.
    // Out of range, non-finite and wrong-typed values reject the rule.

    private static HeadPlacementRule? Rule(JsonElement element)
    {
        // An absent or null setback takes the given owner value. A present one must be a finite
        // number from 0 to 120 inclusive, or the result is null.
        static double? Inches(JsonElement rule, string name, double absent)
        {
            var value = Member(rule, name);
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return absent;
            return value.ValueKind is JsonValueKind.Number
                && value.TryGetDouble(out var inches)
                && double.IsFinite(inches) && inches >= 0d && inches <= 120d
                ? inches : null;
        }
        // Only the object shape is accepted here. A string or array under "headPlacement" rejects
        // the row rather than falling back to the owner's rule.
        var handoff = Member(element, "headPlacement");
        if (handoff.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return HeadPlacementRule.Owner;
        if (handoff.ValueKind is not JsonValueKind.Object) return null;
        var fromFoulPoint = Inches(handoff, "fromFoulPointInches", HeadPlacementRule.Owner.FromFoulPointInches);
        var fromBlockEnd = Inches(handoff, "fromBlockEndInches", HeadPlacementRule.Owner.FromBlockEndInches);
        // Either setback failing rejects the whole rule. For example, a fromFoulPointInches of 130
        // gives null, and the row is skipped as head_placement_invalid.
        return fromFoulPoint is { } foul && fromBlockEnd is { } edge ? new(foul, edge) : null;
    }

    /// <summary>
    /// An absent or null value is accepted and leaves the Unix epoch; a present value must
    /// be a string that parses as an instant, read as UTC where it names no zone.
    /// DateTimeOffset-to-DateTimeOffset comparison is the instant's, so "-07:00" and
    /// "+03:00" for the same moment cannot disorder.
    /// </summary>
    private static bool ImportedAt(JsonElement element, out DateTimeOffset value)
    {
        // The epoch is assigned before the presence check, so an absent value still leaves a
        // defined instant.
        value = DateTimeOffset.UnixEpoch;
        var raw = Member(element, "importedAt");
        if (raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        return raw.ValueKind is JsonValueKind.String
            && DateTimeOffset.TryParse(
                raw.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out value);
    }

    /// <summary>Whether a value was given at all. Presence only: a value that
    /// failed <see cref="ImportedAt"/> has BEEN given one.</summary>
    private static bool HasImportedAt(JsonElement element)
        => Member(element, "importedAt").ValueKind is JsonValueKind.String;

    /// <summary>
    /// Names match without regard to case, and the first matching property wins. A non-object input
    /// gives a default element, whose kind is Undefined, so every caller treats it as absent.
    /// </summary>
    private static JsonElement Member(JsonElement obj, string name)
        => obj.ValueKind is JsonValueKind.Object
            ? obj.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
            : default;

    /// <summary>
    /// Unlike the optional readers, a missing or null value fails here.
    /// </summary>
    private static bool RequiredGuid(JsonElement obj, string name, out Guid value)
    {
        value = Guid.Empty;
        var raw = Member(obj, name);
        return raw.ValueKind is JsonValueKind.String && Guid.TryParse(raw.GetString(), out value);
    }

    private static bool OptionalGuid(JsonElement obj, string name, out Guid? value)
    {
        value = null;
        var raw = Member(obj, name);
        // Null counts as absent. Only a present value of the wrong kind, or one that does not
        // parse, returns false.
        if (raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (raw.ValueKind is not JsonValueKind.String || !Guid.TryParse(raw.GetString(), out var parsed)) return false;
        value = parsed;
        return true;
    }

    private static bool OptionalText(JsonElement obj, string name, out string? value)
    {
        value = null;
        var raw = Member(obj, name);
        if (raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        if (raw.ValueKind is not JsonValueKind.String) return false;
        value = raw.GetString();
        return true;
    }

    private static bool OptionalLong(JsonElement obj, string name, out long? value)
    {
        value = null;
        var raw = Member(obj, name);
        if (raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return true;
        // A number with a fraction, or one outside the long range, fails TryGetInt64, so it
        // rejects the row instead of being rounded.
        if (raw.ValueKind is not JsonValueKind.Number || !raw.TryGetInt64(out var parsed)) return false;
        value = parsed;
        return true;
    }

    private static string Clip(string value, int maximum)
    {
        // Control characters are removed before trimming, so whitespace they were hiding at the
        // ends is trimmed as well. The limit is then applied to the cleaned length.
        var clean = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (clean.Length <= maximum) return clean;
        // Never separate a high surrogate from its low.
        var length = char.IsHighSurrogate(clean[maximum - 1]) ? maximum - 1 : maximum;
        return clean[..length];
    }
}
