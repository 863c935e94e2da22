/*
 * Validates and serializes batches of per-unit usage facts into canonical JSON tied to one
 * session. It reads a stored payload back only when that payload re-serializes to identical text.
 * UsageJson supplies the shared serializer settings, strict parsing that turns any JSON error into
 * InvalidDataException, SHA-256 hex digests and the UTC check each timestamp must pass. Payload
 * both writes and validates, and Parse calls it on what it just read, so its rules also cover
 * stored data.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed record UsageMovement(
    IReadOnlyList<Guid> RollingStockIds,
    double SpeedMillimetresPerSecond,
    double ScaleRatio);

internal sealed record UsageTickResult(bool Applied, Guid? BatchId);

internal sealed record UsageFactBatch(
    Guid BatchId,
    Guid SessionId,
    DateTimeOffset FlushedAt,
    IReadOnlyList<UnitUsageFact> Facts)
{
    internal string Endpoint => "/api/rc/sessions/" + SessionId.ToString("D") + "/usage-facts";

    internal string Payload()
    {
        UsageJson.RequireUtc(FlushedAt);
        if (BatchId == Guid.Empty || SessionId == Guid.Empty ||
            Facts == null || Facts.Count == 0)
            throw new InvalidDataException("Usage batch identity or facts are missing.");
        // Every fact must name a unit and carry this batch's SessionId. A negative mile delta or
        // run time rejects the whole batch rather than dropping one fact.
        foreach (var fact in Facts)
        {
            if (fact == null || fact.RollingStockId == Guid.Empty ||
                fact.SessionId != SessionId || fact.ScaleMilesDelta < 0 || fact.RunSeconds < 0)
                throw new InvalidDataException("Usage fact is invalid or belongs to another session.");
            UsageJson.RequireUtc(fact.OccurredAt);
        }
        // Property order here fixes the canonical text. Times go through Format at millisecond
        // precision, so Parse accepts only payloads written in exactly this shape.
        return UsageJson.Write(new
        {
            batchId = BatchId,
            sessionId = SessionId,
            flushedAt = Format(FlushedAt),
            facts = Facts.Select(f => new
            {
                rollingStockId = f.RollingStockId,
                sessionId = f.SessionId,
                scaleMilesDelta = f.ScaleMilesDelta,
                runSeconds = f.RunSeconds,
                occurredAt = Format(f.OccurredAt)
            })
        });
    }

    internal static UsageFactBatch Parse(string payload)
    {
        var value = UsageJson.Read<UsageFactBatch>(payload);
        // Comparing the re-serialized text rejects anything Payload did not produce, such as extra
        // whitespace, reordered keys or a +00:00 offset instead of Z.
        if (value.Payload() != payload)
            throw new InvalidDataException("Stored usage payload is not canonical.");
        return value;
    }

    private static string Format(DateTimeOffset value) => value.ToString(
        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

internal sealed record UsageAccrual(decimal Miles, decimal Seconds, DateTimeOffset LastMotionAt);

internal static class UsageJson
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    internal static T Read<T>(string text)
    {
        try { return JsonSerializer.Deserialize<T>(text, Options) ?? throw new InvalidDataException("Usage record is null."); }
        catch (JsonException exception) { throw new InvalidDataException("Usage record is malformed.", exception); }
    }

    internal static string Digest(string value) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static bool IsDigest(string value) => value.Length == 64 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static void RequireUtc(DateTimeOffset value)
    {
        // UtcTicks at or below zero catches default(DateTimeOffset). A nonzero offset is refused
        // because Format writes a literal Z.
        if (value.UtcTicks <= 0 || value.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Usage timestamp must be nonempty UTC.");
    }
}
