/*
 * Parses a UTF-8 JSON array of accumulator rows into an immutable catalog bound to one
 * organization and layout. Read parses the source with a depth limit and validates each object
 * through ReadRow and its field readers. It rejects repeated ids or addresses, then records a
 * lower-case SHA-256 of the input and freezes the address lookup that TryGet serves. Absent stands
 * for a missing source. Each rejection is an InvalidDataException whose message is a short reason
 * code.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Native accumulator rows read from causal-rules/accumulators.json. An absent
/// source yields an empty catalog. Rows use the .NET D Guid spelling, carry
/// UTC timestamps and are bound to the owning organization and layout.
/// </summary>
internal sealed class NativeAccumulatorCatalog
{
    internal const string ArtifactPath = "causal-rules/accumulators.json";
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; a longer span is rejected before parsing.
    /// </summary>
    internal const int MaximumSourceBytes = 16 * 1024 * 1024;
    internal const int MaximumRows = 65_536;
    /// <summary>
    /// Valid rows hold only scalar fields inside one array, so the limit lets deeper nesting fail
    /// at parse time.
    /// </summary>
    private const int MaximumParseDepth = 8;
    /// <summary>
    /// Names match ordinally, so a differently cased name such as Id counts as unknown and fails
    /// the row.
    /// </summary>
    private static readonly FrozenSet<string> AllowedFields =
        new[] { "id", "organizationId", "key", "scope", "entityId", "entityType",
            "layoutId", "carrierId", "value", "lastUpdatedSimTime", "historyJson" }.ToFrozenSet(StringComparer.Ordinal);
    private static readonly FrozenSet<string> RequiredFields =
        new[] { "id", "key", "scope", "value", "lastUpdatedSimTime" }.ToFrozenSet(StringComparer.Ordinal);
    internal bool SourcePresent { get; }
    internal string SourceSha256 { get; }
    internal ImmutableArray<NativeAccumulatorRow> Rows { get; }
    private readonly FrozenDictionary<NativeAccumulatorKey, NativeAccumulatorRow> byKey;

    private NativeAccumulatorCatalog(
        bool present,
        string digest,
        ImmutableArray<NativeAccumulatorRow> rows,
        FrozenDictionary<NativeAccumulatorKey, NativeAccumulatorRow> byKey)
    {
        SourcePresent = present;
        SourceSha256 = digest;
        Rows = rows;
        this.byKey = byKey;
    }

    /// <summary>
    /// SourcePresent is false, Rows is empty and TryGet finds nothing.
    /// </summary>
    internal static NativeAccumulatorCatalog Absent { get; } = new(
        false,
        string.Empty,
        [],
        FrozenDictionary<NativeAccumulatorKey, NativeAccumulatorRow>.Empty);

    /// <summary>
    /// Reads the source: a JSON array of at most MaximumRows rows within MaximumSourceBytes, each
    /// row bound to the owner. Two rows may not share an id or an accumulator address. The digest
    /// is the lower-case SHA-256 of the exact bytes.
    /// </summary>
    internal static NativeAccumulatorCatalog Read(ReadOnlySpan<byte> source, Guid organizationId, Guid layoutId)
    {
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
            throw Invalid("accumulator_owner_invalid");
        // An empty span is rejected, while the text [] yields a present catalog with no rows.
        if (source.IsEmpty || source.Length > MaximumSourceBytes)
            throw Invalid("accumulator_source_invalid");
        JsonDocument document;
        try
        {
            // The span is copied because the parsed document keeps its memory past this call. Only
            // JsonException is mapped, and the parse error is kept as the inner exception.
            document = JsonDocument.Parse(source.ToArray(), new JsonDocumentOptions { MaxDepth = MaximumParseDepth });
        }
        catch (JsonException ex)
        {
            throw Invalid("accumulator_source_invalid", ex);
        }
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Array || root.GetArrayLength() > MaximumRows)
                throw Invalid("accumulator_source_invalid");
            // Capacity equals the array length, and each element is either added or the method
            // throws, so MoveToImmutable finds Count equal to Capacity as it requires.
            var rows = ImmutableArray.CreateBuilder<NativeAccumulatorRow>(root.GetArrayLength());
            HashSet<Guid> ids = [];
            Dictionary<NativeAccumulatorKey, NativeAccumulatorRow> byKey = [];
            foreach (JsonElement element in root.EnumerateArray())
            {
                NativeAccumulatorRow row = ReadRow(element, organizationId, layoutId);
                // The id check runs first and short-circuits, so a repeated id never touches
                // byKey. Rows with different ids but equal Address keys are rejected too.
                if (!ids.Add(row.Id) || !byKey.TryAdd(row.Address, row))
                    throw Invalid("accumulator_row_duplicated");
                rows.Add(row);
            }
            // The digest covers the exact input bytes, whitespace included, and is taken only
            // after every row has passed.
            string digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(source));
            return new NativeAccumulatorCatalog(true, digest, rows.MoveToImmutable(), byKey.ToFrozenDictionary());
        }
    }

    internal bool TryGet(NativeAccumulatorKey key, [NotNullWhen(true)] out NativeAccumulatorRow? row)
    {
        ArgumentNullException.ThrowIfNull(key);
        return byKey.TryGetValue(key, out row);
    }

    /// <summary>
    /// Checks field names first, then reads each typed field, then applies cross-field rules that
    /// tie scope to the ids it needs and ownership to the catalog owner.
    /// </summary>
    private static NativeAccumulatorRow ReadRow(
        JsonElement row,
        Guid organizationId,
        Guid layoutId)
    {
        if (row.ValueKind is not JsonValueKind.Object)
        {
            throw Invalid("accumulator_row_invalid");
        }
        // JsonDocument keeps repeated property names, so duplicates are caught here to keep the
        // name lookups below unambiguous.
        HashSet<string> fields = new(StringComparer.Ordinal);
        foreach (JsonProperty field in row.EnumerateObject())
        {
            if (!fields.Add(field.Name) || !AllowedFields.Contains(field.Name))
            {
                throw Invalid("accumulator_row_invalid");
            }
        }
        foreach (string required in RequiredFields)
        {
            if (!fields.Contains(required))
            {
                throw Invalid("accumulator_row_invalid");
            }
        }
        Guid id = RequiredId(row, "id");
        Guid? tenant = OptionalId(row, "organizationId");
        string key = RequiredString(row, "key");
        string scope = RequiredString(row, "scope");
        Guid? entity = OptionalId(row, "entityId");
        string? entityType = OptionalString(row, "entityType");
        Guid? layout = OptionalId(row, "layoutId");
        Guid? carrier = OptionalId(row, "carrierId");
        decimal value = RequiredDecimal(row);
        DateTimeOffset timestamp = RequiredTimestamp(row);
        string? history = OptionalString(row, "historyJson");
        // Each line is one rejecting condition, because && binds tighter than ||. Organization and
        // layout ids may be absent, but if given they must equal the owner. Entity scope needs
        // entityType and entityId, Layout needs layoutId, Carrier needs carrierId and Network
        // needs none. For example, Layout without layoutId is rejected, while Network with a
        // carrierId passes this check.
        if (!NativeAccumulatorKey.IsToken(key, NativeAccumulatorKey.MaximumKeyLength) ||
            scope is not ("Entity" or "Layout" or "Carrier" or "Network") ||
            entityType is not null && !NativeAccumulatorKey.IsToken(entityType, NativeAccumulatorKey.MaximumEntityTypeLength) ||
            tenant is { } ownerTenant && ownerTenant != organizationId ||
            layout is { } ownerLayout && ownerLayout != layoutId ||
            scope == "Entity" && (entityType is null || entity is null) ||
            scope == "Layout" && layout is null ||
            scope == "Carrier" && carrier is null)
        {
            throw Invalid("accumulator_row_invalid");
        }
        try
        {
            return new NativeAccumulatorRow(
                id,
                tenant,
                key,
                scope,
                entity,
                entityType,
                layout,
                carrier,
                value,
                timestamp,
                history);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the row constructor becomes the same row-invalid reason.
            throw Invalid("accumulator_row_invalid", ex);
        }
    }

    private static Guid RequiredId(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind is not JsonValueKind.String)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return ParseId(element.GetString());
    }

    private static Guid? OptionalId(JsonElement row, string name)
    {
        // A missing field and an explicit null both read as null.
        if (!row.TryGetProperty(name, out JsonElement element) || element.ValueKind is JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind is not JsonValueKind.String)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return ParseId(element.GetString());
    }

    private static Guid ParseId(string? text)
    {
        // Only the hyphenated D form parses; braced or unhyphenated forms fail, as does the empty
        // Guid.
        if (!Guid.TryParseExact(text, "D", out Guid value) || value == Guid.Empty)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return value;
    }

    private static string RequiredString(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind is not JsonValueKind.String)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return element.GetString() ?? throw Invalid("accumulator_row_invalid");
    }

    private static string? OptionalString(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out JsonElement element) || element.ValueKind is JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind is not JsonValueKind.String)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return element.GetString();
    }

    private static decimal RequiredDecimal(JsonElement row)
    {
        if (!row.TryGetProperty("value", out JsonElement element) || element.ValueKind is not JsonValueKind.Number)
        {
            throw Invalid("accumulator_row_invalid");
        }
        // The raw text is checked before conversion, so exponents and more than four fraction
        // digits are refused even where the decimal could hold them. For example, 12.34567 has its
        // dot at index 2 in 8 characters, giving 8 − 2 − 1 = 5 fraction digits, so it is rejected.
        // 1e3 is rejected although it equals 1000.
        string text = element.GetRawText();
        int dot = text.IndexOf('.');
        if (text.AsSpan().IndexOfAny('e', 'E') >= 0 ||
            dot >= 0 && text.Length - dot - 1 > 4 ||
            !element.TryGetDecimal(out decimal value) ||
            value > 99_999_999_999_999.9999m || value < -99_999_999_999_999.9999m)
        {
            throw Invalid("accumulator_row_invalid");
        }
        return value;
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement row)
    {
        if (!row.TryGetProperty("lastUpdatedSimTime", out JsonElement element) ||
            element.ValueKind is not JsonValueKind.String ||
            !TryUtc(element.GetString(), out DateTimeOffset value))
        {
            throw Invalid("accumulator_row_invalid");
        }
        return value;
    }

    /// <summary>
    /// Accepts the .NET Round trip form of DateTimeOffset with an explicit
    /// +00:00 or Z designator, or none, and reads it as UTC. Offsets other
    /// than zero are rejected.
    /// </summary>
    private static bool TryUtc(string? text, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        ReadOnlySpan<char> span = text.AsSpan();
        // Only a zero offset is stripped. Another offset, as in ss+01:00, leaves + at position 19
        // instead of a dot and fails below. Text with no designator is read as UTC.
        if (span.EndsWith("+00:00", StringComparison.Ordinal))
        {
            span = span[..^6];
        }
        else if (span[^1] == 'Z')
        {
            span = span[..^1];
        }
        // After stripping, 19 characters is yyyy-MM-ddTHH:mm:ss, 20 would be a bare dot, and 21 to
        // 27 allow one to seven fraction digits. The length test runs first, so the later index
        // reads stay in bounds.
        if (span.Length < 19 || span.Length == 20 || span.Length > 20 + 7 ||
            span.Length > 19 && (span[19] is not '.' || span[20..].IndexOfAnyExcept("0123456789".AsSpan()) >= 0) ||
            span[4] is not '-' || span[7] is not '-' || span[10] is not 'T' ||
            span[13] is not ':' || span[16] is not ':')
        {
            return false;
        }
        // Only ASCII digits are accepted here; range limits are left to the DateTimeOffset
        // constructor.
        if (!Digits(span[..4], out int year) || !Digits(span[5..7], out int month) ||
            !Digits(span[8..10], out int day) || !Digits(span[11..13], out int hour) ||
            !Digits(span[14..16], out int minute) || !Digits(span[17..19], out int second))
        {
            return false;
        }
        // Fraction digits are padded to seven to count 100-nanosecond ticks: .5 gives 5, then
        // 5,000,000 ticks, half a second. The largest value, 9,999,999, fits in an int.
        int fractionTicks = 0;
        if (span.Length > 19)
        {
            ReadOnlySpan<char> fraction = span[20..];
            foreach (char digit in fraction)
            {
                fractionTicks = fractionTicks * 10 + (digit - '0');
            }
            for (int index = fraction.Length; index < 7; index++)
            {
                fractionTicks *= 10;
            }
        }
        // Parts out of range, such as month 13, second 60 or year 0, make the constructor throw,
        // which turns into a false result.
        try
        {
            value = new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero).AddTicks(fractionTicks);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool Digits(ReadOnlySpan<char> text, out int value)
    {
        value = 0;
        if (text.IsEmpty)
        {
            return false;
        }
        foreach (char digit in text)
        {
            if (digit is < '0' or > '9')
            {
                return false;
            }
            value = value * 10 + (digit - '0');
        }
        return true;
    }

    /// <summary>
    /// The reason code becomes the exception message, and any inner exception is kept.
    /// </summary>
    private static InvalidDataException Invalid(string reason, Exception? inner = null) =>
        new(reason, inner);
}
