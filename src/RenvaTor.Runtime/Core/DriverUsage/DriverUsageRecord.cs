/*
 * Produces deterministic byte encodings of driver configuration and usage events, joins each
 * encoding to the previous 32-byte hash to form a hash-chain input, and derives an event id from
 * the first half of a record hash. DriverUsageRecord holds one chained event with both hashes, and
 * the signer passes HMAC and batch signing through to the local install identity.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.DriverUsage;

internal sealed record DriverUsageRecord(
    long Sequence,
    Guid EventId,
    bool IsConfiguration,
    Guid OrganizationId,
    string DriverId,
    string EventKind,
    DateTimeOffset? EffectiveAtUtc,
    DateTimeOffset? PeriodStartUtc,
    DateTimeOffset? PeriodEndUtc,
    int MinutesConnected,
    int ConnectCount,
    int ErrorCount,
    string HardwareModel,
    string HardwareInterface,
    byte[] PrevHash,
    byte[] RecordHash,
    ImmutableArray<DriverUsageCounter> Counters);

internal static class DriverUsageCanonical
{
    internal const int HashBytes = 32;
    /// <summary>
    /// Written right after the 'C' or 'U' tag, so changing it changes every canonical byte string.
    /// </summary>
    private const byte Version = 2;
    /// <summary>
    /// A new zero-filled array each call, sized to pass the ChainInput length check as the first
    /// link's predecessor.
    /// </summary>
    internal static byte[] Genesis() => new byte[HashBytes];
    internal static byte[] Configuration(Guid organizationId, Guid installId, string driverId, string eventKind, long effectiveAtUnixMs, string? model, string? hardwareInterface)
    {
        // Layout is tag, version, two 16-byte big-endian GUIDs, length-prefixed texts and an
        // 8-byte big-endian timestamp. A null model or interface encodes exactly like an empty
        // string.
        var b = new List<byte>(128) { (byte)'C', Version }; Identifier(b, organizationId); Identifier(b, installId); Text(b, driverId); Text(b, eventKind); Int64(b, effectiveAtUnixMs); Text(b, model ?? ""); Text(b, hardwareInterface ?? ""); return b.ToArray();
    }
    internal static byte[] Usage(Guid organizationId, Guid installId, string driverId, long periodStartUnixMs, long periodEndUnixMs, int minutes, int connects, int errors, IReadOnlyList<DriverUsageCounter> counters)
    {
        // The checked casts throw OverflowException on negative values, for example minutes = -1.
        // The counter count is written before the counters so decoding knows how many follow.
        var b = new List<byte>(128 + counters.Count * 16) { (byte)'U', Version }; Identifier(b, organizationId); Identifier(b, installId); Text(b, driverId); Int64(b, periodStartUnixMs); Int64(b, periodEndUnixMs); UInt32(b, checked((uint)minutes)); UInt32(b, checked((uint)connects)); UInt32(b, checked((uint)errors)); UInt32(b, checked((uint)counters.Count));
        // Sorting first means the same counters in any input order give identical bytes.
        foreach (var counter in Ordered(counters)) { Text(b, counter.MessageCode); Text(b, counter.Direction); UInt32(b, checked((uint)counter.Count)); }
        return b.ToArray();
    }
    /// <summary>
    /// Ordinal comparison keeps the order independent of culture. Entries with equal code and
    /// direction keep their input order because OrderBy is stable.
    /// </summary>
    internal static IEnumerable<DriverUsageCounter> Ordered(IEnumerable<DriverUsageCounter> counters) => counters.OrderBy(counter => counter.MessageCode, StringComparer.Ordinal).ThenBy(counter => counter.Direction, StringComparer.Ordinal);
    internal static byte[] ChainInput(ReadOnlySpan<byte> previous, ReadOnlySpan<byte> canonical)
    {
        if (previous.Length != HashBytes) throw new ArgumentException("A complete previous hash is required.", nameof(previous));
        // The result is the previous hash followed by the canonical bytes, so a 40-byte encoding
        // yields 72 bytes.
        var bytes = new byte[HashBytes + canonical.Length];
        previous.CopyTo(bytes); canonical.CopyTo(bytes.AsSpan(HashBytes));
        return bytes;
    }
    /// <summary>
    /// Throws if the hash is shorter than 16 bytes.
    /// </summary>
    internal static Guid EventId(ReadOnlySpan<byte> recordHash) => new(recordHash[..16], bigEndian: true);
    internal static long UnixMs(DateTimeOffset value) => value.ToUnixTimeMilliseconds();
    private static void Identifier(List<byte> bytes, Guid value) => bytes.AddRange(value.ToByteArray(true));
    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters, so "é" is prefixed with 2.
    /// </summary>
    private static void Text(List<byte> bytes, string value) { var raw = System.Text.Encoding.UTF8.GetBytes(value); UInt32(bytes, checked((uint)raw.Length)); bytes.AddRange(raw); }
    private static void Int64(List<byte> bytes, long value) { Span<byte> raw = stackalloc byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(raw, value); bytes.AddRange(raw); }
    private static void UInt32(List<byte> bytes, uint value) { Span<byte> raw = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(raw, value); bytes.AddRange(raw); }
}

internal sealed class InstallIdentityDriverUsageSigner(LocalInstallIdentityStore identity) : IDriverUsageSigner
{
    public Guid InstallId => identity.InstallId;
    public byte[] PublicKey => identity.PublicKey;
    public byte[] ComputeHmac(ReadOnlySpan<byte> message) => identity.ComputeHmac(message);
    public byte[] SignTelemetryBatch(ReadOnlySpan<byte> recordHashes) => identity.SignTelemetryBatch(recordHashes);
}

internal sealed record DriverUsageConfiguredRow(string ConnectionId, string DriverId, string HardwareInterface);
internal sealed record DriverUsageDriverState(string DriverId, bool Configured, string HardwareModel, string HardwareInterface, int ConnectedMinutesThisMonth, long MessagesThisMonth);
