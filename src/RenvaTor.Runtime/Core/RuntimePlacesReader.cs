using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

// Stages one skipped row; kind is its printed form, never its source text.
internal sealed record RuntimePlaceSkipped(
    System.Guid Id,
    string Kind,
    RuntimePlaceSkipReason Reason = RuntimePlaceSkipReason.UnknownKind);

// A place whose block reference names no block of this layout. It is staged rather
// than logged where it is noticed.
internal sealed record RuntimePlaceUnbound(System.Guid Id, System.Guid BlockId);

// The places this build could honor, in document order, and the rows it could not.
// Absent describes a missing file.
internal sealed record RuntimePlaceCatalog(
    ImmutableArray<RuntimePlaceDefinition> Places,
    ImmutableArray<RuntimePlaceSkipped> Skipped)
{
    internal static RuntimePlaceCatalog Absent { get; } = new(
        ImmutableArray<RuntimePlaceDefinition>.Empty,
        ImmutableArray<RuntimePlaceSkipped>.Empty);
    internal ImmutableArray<RuntimePlaceUnbound> Unbound { get; init; } =
        ImmutableArray<RuntimePlaceUnbound>.Empty;

    internal bool IsEmpty => Places.IsEmpty;
}

/// <summary>
/// Reads <c>layout/places.json</c>. A missing file reads as absent; a file that is
/// present and unreadable is refused as a whole rather than read as absent.
/// </summary>
/// <remarks>
/// A row that is not an object, has an invalid or duplicate identity, has no string
/// kind, or is of a known kind that fails its own shape refuses the document. A kind
/// this build has never heard of is skipped and staged so it can be logged. A place
/// whose block is not a block of this layout is kept with its block reference removed.
/// A second off-layout place is skipped; the first in document order is kept.
/// </remarks>
internal static class RuntimePlacesReader
{
    internal const string ArtifactPath = "layout/places.json";
    internal const int MaximumPlaces = 4096;
    internal const int MaximumNameLength = 120;
    internal const double MaximumCapacityMm = 1_000_000_000;
    // Bounds a kind token before it reaches a log line.
    private const int MaximumLoggedKindLength = 64;
    private const int MaximumDocumentBytes = 16_777_216;

    private static readonly IReadOnlyDictionary<string, RuntimePlaceKind> Kinds =
        new Dictionary<string, RuntimePlaceKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["yardTrack"] = RuntimePlaceKind.YardTrack,
            ["industry"] = RuntimePlaceKind.Industry,
            ["staging"] = RuntimePlaceKind.Staging,
            ["shop"] = RuntimePlaceKind.Shop,
            ["offLayout"] = RuntimePlaceKind.OffLayout,
        };

    internal static RuntimePlaceCatalog Read(
        System.ReadOnlyMemory<byte>? bytes,
        LayoutRuntimeDefinition definition)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        if (bytes is not { } source) return RuntimePlaceCatalog.Absent;

        JsonElement document;
        try
        {
            document = RuntimeDefinitionJson.Parse(
                source, MaximumDocumentBytes);
        }
        catch (System.Exception exception) when (
            exception is JsonException or System.IO.InvalidDataException)
        {
            throw Refused("shape");
        }
        if (document.ValueKind != JsonValueKind.Array ||
            document.GetArrayLength() > MaximumPlaces)
        {
            throw Refused("shape");
        }

        var blocks = definition.Blocks.Select(block => block.BlockId).ToHashSet();
        var seen = new System.Collections.Generic.HashSet<System.Guid>();
        var places = ImmutableArray.CreateBuilder<RuntimePlaceDefinition>();
        var skipped = ImmutableArray.CreateBuilder<RuntimePlaceSkipped>();
        var unbound = ImmutableArray.CreateBuilder<RuntimePlaceUnbound>();
        var sawOffLayout = false;
        foreach (var row in document.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) throw Refused("shape");
            var id = Identity(row, "id") ?? throw Refused("id");
            if (!seen.Add(id))
            {
                throw Refused("duplicate");
            }

            var kind = RuntimeDefinitionJson.Field(row, "kind");
            if (kind.ValueKind != JsonValueKind.String)
            {
                throw Refused("kind");
            }
            if (!Kinds.TryGetValue(kind.GetString()!, out var placeKind))
            {
                // Rows from a later build are skipped rather than refused.
                skipped.Add(new RuntimePlaceSkipped(id, Printable(kind.GetString()!)));
                continue;
            }

            var name = Name(RuntimeDefinitionJson.Field(row, "name"));
            var block = Optional(row, "blockId", "block");
            if (block is not null && placeKind == RuntimePlaceKind.OffLayout)
            {
                // An off-layout place belongs to no block.
                throw Refused("block");
            }
            var spot = Optional(row, "industrySpotId", "spot");
            if (spot is not null && placeKind != RuntimePlaceKind.Industry)
            {
                throw Refused("spot");
            }
            var capacity = Capacity(row);
            if (placeKind == RuntimePlaceKind.OffLayout)
            {
                // Only one off-layout place is kept: the first row in document order wins.
                if (sawOffLayout)
                {
                    skipped.Add(new RuntimePlaceSkipped(
                        id, "offLayout", RuntimePlaceSkipReason.SecondOffLayout));
                    continue;
                }
                sawOffLayout = true;
            }
            // A place that names a block this layout does not know keeps every other
            // field and names no block; the unknown reference is staged for logging.
            if (block is not null && !blocks.Contains((System.Guid)block))
            {
                unbound.Add(new RuntimePlaceUnbound(id, (System.Guid)block));
                block = null;
            }
            places.Add(new RuntimePlaceDefinition(
                id, placeKind, name,
                block,
                spot,
                capacity));
        }

        return new RuntimePlaceCatalog(places.ToImmutable(), skipped.ToImmutable())
        {
            Unbound = unbound.ToImmutable()
        };
    }

    // One log line per skipped row, then one per unbound row, in catalog order.
    internal static ImmutableArray<string> InstallLogLines(
        System.Guid layoutId,
        RuntimePlaceCatalog catalog)
    {
        System.ArgumentNullException.ThrowIfNull(catalog);
        var lines = new System.Collections.Generic
            .List<string>(catalog.Skipped.Length + catalog.Unbound.Length);
        lines.AddRange(catalog.Skipped.Select(
            row => InstallLogLine(layoutId, row)));
        lines.AddRange(catalog.Unbound.Select(row =>
            $"layout {layoutId:D} places: place {row.Id:D} names block " +
            $"{row.BlockId:D}, which is not a block of this layout, so it is kept " +
            "with no block; the layout's other places were read"));
        return lines.ToImmutableArray();
    }

    internal static string InstallLogLine(System.Guid layoutId, RuntimePlaceSkipped row)
    {
        return row.Reason == RuntimePlaceSkipReason.SecondOffLayout
            ? $"layout {layoutId:D} places: skipped place {row.Id:D}, a second " +
              "off-layout place; the layout keeps the first"
            : $"layout {layoutId:D} places: skipped place {row.Id:D} of kind " +
              $"\"{row.Kind}\", which this build does not know; the layout's " +
              "other places were read";
    }

    private static System.IO.InvalidDataException Refused(string reason)
    {
        return new System.IO.InvalidDataException("places_invalid:" + reason);
    }

    private static string Name(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Refused("name");
        }
        // Control characters are removed rather than refusing the row.
        var clean = new string(value.GetString()!
            .Where(letter => !char.IsControl(letter))
            .ToArray()).Trim();
        var length = clean.Length;
        if (length <= 0 || length > MaximumNameLength)
        {
            throw Refused("name");
        }
        return clean;
    }

    private static System.Guid? Identity(JsonElement row, string field)
    {
        var value = RuntimeDefinitionJson.Field(row, field);
        return value.ValueKind == JsonValueKind.String &&
            System.Guid.TryParse(value.GetString(), out var identity) &&
            identity != System.Guid.Empty
                ? identity
                : null;
    }

    // An absent block or industry spot reference is allowed; a present but unusable
    // reference still refuses, because it locates something.
    private static System.Guid? Optional(
        JsonElement row,
        string field,
        string reason)
    {
        var value = RuntimeDefinitionJson.Field(row, field);
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        return Identity(row, field) ?? throw Refused(reason);
    }

    // Absent and null agree: a place a person has sized nothing for.
    private static double? Capacity(JsonElement row)
    {
        var value = RuntimeDefinitionJson.Field(row, "capacityMm");
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out var capacity) ||
            !double.IsFinite(capacity) ||
            capacity < 0 || capacity > MaximumCapacityMm)
        {
            throw Refused("capacity");
        }
        // Zero also agrees with absent: a place given a size of nothing was never sized.
        return capacity == 0 ? null : capacity;
    }

    // The word reaching a log line: no control character or excess length.
    private static string Printable(string word)
    {
        return new string((word.Length > MaximumLoggedKindLength
                ? word[..MaximumLoggedKindLength]
                : word)
            .Select(letter => char.IsControl(letter) ? '?' : letter)
            .ToArray());
    }
}
