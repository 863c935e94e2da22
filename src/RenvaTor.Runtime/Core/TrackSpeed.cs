/*
 * Resolves a speed limit for a track class by combining an authored block speed with a ceiling
 * from a validated JSON rule book. Read checks the size, parses the book and builds a
 * case-insensitive frozen map of class ceilings. LoadProduct feeds an embedded resource through
 * Read, and Product runs it once on first access. For prefers the authored speed when it fits
 * under the ceiling, then the ceiling, then nothing.
 */
using System.Collections.Frozen;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

public readonly record struct TrackSpeedValue(
    decimal? Mph,
    TrackSpeedSource Source,
    string? TrackClass);

// One-way algorithm over published limits.
public sealed class TrackSpeed
{
    public const int SchemaVersion = 1;
    private const int MaximumBookBytes = 16 * 1024;
    /// <summary>
    /// Unknown members or missing required constructor parameters raise JsonException, which Read
    /// turns into the invalid-book error.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
    private static readonly Lazy<TrackSpeed> ProductBook =
        new(LoadProduct);
    private readonly FrozenDictionary<string, decimal> classes;
    /// <summary>
    /// Ceiling used when no track class is given; null when the book has no Unclassified row.
    /// </summary>
    private readonly decimal? unclassified;
    private TrackSpeed(
        FrozenDictionary<string, decimal> classes,
        decimal? unclassified) => (this.classes, this.unclassified) =
        (classes, unclassified);

    public static TrackSpeed Product => ProductBook.Value;
    public IEnumerable<string> TrackClasses => classes.Keys;

    /// <summary>
    /// With a ceiling of 40, authored 25 gives Block 25, authored 60 gives RuleSet 40, and authored
    /// 0 gives RuleSet 40; with no ceiling, authored 60 gives Block 60 and authored 0 gives None.
    /// </summary>
    public TrackSpeedValue For(string? trackClass, decimal? authoredMph)
    {
        // Zero clears stale speed; NaN cannot enter through typed Decimal APIs
        // or finite JSON numbers.
        decimal? authored = authoredMph is > 0m ? authoredMph : null;
        // A class name absent from the map yields no ceiling, whereas a null class falls back to
        // the unclassified ceiling.
        decimal? ceiling = trackClass is null
            ? unclassified
            : classes.TryGetValue(trackClass, out var mapped)
                ? mapped
                : null;
        if (authored is { } block && (ceiling is null || block <= ceiling))
            return new TrackSpeedValue(block, TrackSpeedSource.Block, trackClass);
        return ceiling is { } rule
            ? new TrackSpeedValue(rule, TrackSpeedSource.RuleSet, trackClass)
            : new TrackSpeedValue(null, TrackSpeedSource.None, trackClass);
    }

    public static TrackSpeed Read(ReadOnlySpan<byte> json)
    {
        // Empty input or input over 16 KiB is rejected before parsing.
        if (json.Length is <= 0 or > MaximumBookBytes)
            throw Invalid();
        Book? book;
        try { book = JsonSerializer.Deserialize<Book>(json, Json); }
        catch (JsonException) { throw Invalid(); }
        // The book must have version 1, a non-blank name and citation, between 1 and 64 class
        // rows, and a positive unclassified ceiling if one is given.
        if (book is null
            || book.Version != SchemaVersion
            || string.IsNullOrWhiteSpace(book.Name)
            || string.IsNullOrWhiteSpace(book.Citation)
            || book.Classes is not { Length: > 0 and <= 64 }
            || book.Unclassified is { MaxSpeedMph: <= 0m })
            throw Invalid();
        // Because keys compare ignoring case, "Main" and "main" collide, TryAdd returns false and
        // the book is rejected.
        var mapped = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in book.Classes)
        {
            // Rejects null rows, null or empty names, names with surrounding whitespace such as "
            // 3", and non-positive speeds.
            if (row is not
                {
                    TrackClass.Length: > 0,
                    MaxSpeedMph: > 0m
                }
                || row.TrackClass != row.TrackClass.Trim()
                || !mapped.TryAdd(row.TrackClass, row.MaxSpeedMph))
                throw Invalid();
        }
        return new TrackSpeed(mapped.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase),
            book.Unclassified?.MaxSpeedMph);
    }

    private static TrackSpeed LoadProduct()
    {
        var assembly = typeof(TrackSpeed).Assembly;
        // Single throws unless exactly one embedded resource name ends with this suffix.
        var name = assembly.GetManifestResourceNames().Single(name =>
            name.EndsWith(".Rules.NativeTrackSpeedDefaults.json", StringComparison.Ordinal));
        using Stream input = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        // The same limit as Read applies to the embedded book.
        if (input.Length is <= 0 or > MaximumBookBytes)
            throw Invalid();
        var buffer = new byte[input.Length]; // exact length: bounded by Stream.Length
        input.ReadExactly(buffer);
        return Read(buffer);
    }

    private static InvalidDataException Invalid() => new("track_speed_book_invalid");

    private sealed record Book(
        int Version,
        string Name,
        string Citation,
        ClassRow[] Classes,
        UnclassifiedRow? Unclassified = null);
    private sealed record ClassRow(string TrackClass, decimal MaxSpeedMph);
    private sealed record UnclassifiedRow(decimal MaxSpeedMph, string? Reason = null);
}
