/*
 * Packs the files whose names start with "rules/" into one length-prefixed binary blob, and
 * unpacks such a blob back into a map from name to bytes. The layout is the ASCII tag NRB1, then a
 * little-endian entry count, then for each entry a 4-byte name length, the UTF-8 name, a 4-byte
 * data length and the data, in ascending ordinal name order. Encode writes this layout and Decode
 * accepts only this layout, under the same size limits. Hash fingerprints a blob, and Invalid
 * builds the exceptions that both directions throw.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class NativeRulebookSource
{
    /// <summary>
    /// Caps the whole blob, header included: Encode checks its running total against it and Decode
    /// checks the input length.
    /// </summary>
    internal const int MaximumBytes = 16777216;
    internal const int MaximumEntries = 8196;
    /// <summary>
    /// This is a strict encoding, so a name that is not valid UTF-16, or bytes that are not valid
    /// UTF-8, throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static bool IsEntry(string name) =>
        name.StartsWith("rules/", StringComparison.OrdinalIgnoreCase);

    internal static System.Collections.Immutable.ImmutableArray<byte> Encode(
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> files)
    {
        var entries = new List<KeyValuePair<string, ReadOnlyMemory<byte>>>();
        // Running size of the blob, starting with the 8-byte tag and count. Each entry adds two
        // 4-byte length prefixes plus its name and data bytes, so one entry "rules/a" with 3 data
        // bytes gives 8 + 8 + 7 + 3 = 26.
        long total = 8;
        foreach (var file in files.Where(file => IsEntry(file.Key)))
        {
            // The count is checked before the entry is added, so at most MaximumEntries entries
            // pass. The character check rejects long names before their UTF-8 size is counted.
            if (entries.Count == MaximumEntries ||
                file.Key.Length > 1024)
            {
                throw Invalid("native_rulebook_size_limit");
            }
            var nameBytes = Utf8.GetByteCount(file.Key);
            if (nameBytes > 1024)
                throw Invalid("native_rulebook_size_limit");
            total += 8L + nameBytes + file.Value.Length;
            if (total > MaximumBytes)
                throw Invalid("native_rulebook_size_limit");
            entries.Add(file);
        }
        // With no rules entries the result is an empty array, not a header with a zero count.
        if (entries.Count == 0) return System.Collections.Immutable.ImmutableArray<byte>.Empty;

        // Ordinal sorting makes the output independent of dictionary order and gives the strictly
        // ascending order that Decode demands.
        entries.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
        // The cast cannot overflow because total was held to MaximumBytes.
        var bytes = new byte[(int)total];
        "NRB1"u8.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), entries.Count);
        var offset = 8;
        foreach (var entry in entries)
        {
            var nameLength = Utf8.GetByteCount(entry.Key);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), nameLength);
            offset += 4;
            // GetBytes returns the number of bytes it wrote, which equals the nameLength prefix
            // written above.
            offset += Utf8.GetBytes(entry.Key.AsSpan(), bytes.AsSpan(offset));
            BinaryPrimitives.WriteInt32LittleEndian(
                bytes.AsSpan(offset), entry.Value.Length);
            offset += 4;
            entry.Value.Span.CopyTo(bytes.AsSpan(offset));
            offset += entry.Value.Length;
        }
        return System.Collections.Immutable.ImmutableArray.Create(bytes);
    }

    /// <summary>
    /// Walks the entries with a moving offset and rejects anything that strays from the layout; the
    /// returned data are slices of the source buffer.
    /// </summary>
    internal static IReadOnlyDictionary<string, ReadOnlyMemory<byte>> Decode(
        System.Collections.Immutable.ImmutableArray<byte> source)
    {
        if (source.Length < 8 ||
            source.Length > MaximumBytes ||
            !source.AsSpan(0, 4).SequenceEqual("NRB1"u8))
            throw Invalid();
        var declaredEntries = BinaryPrimitives.ReadInt32LittleEndian(
            source.AsSpan(4, 4));
        // At least one entry is required, and negative counts or counts above MaximumEntries fail.
        if (declaredEntries is <= 0 or > MaximumEntries) throw Invalid();

        var files = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        int offset = 8;
        string? previous = null;
        for (int index = 0; index < declaredEntries; index++)
        {
            int length = Length(source, ref offset);
            if (length > 1024) throw Invalid();
            string name;
            try { name = Utf8.GetString(source.AsSpan(offset, length)); }
            catch (DecoderFallbackException error)
            { throw new InvalidDataException("native_rulebook_malformed", error); }
            offset += length;
            // Names must keep the rules/ prefix and rise strictly in ordinal order, which rejects
            // duplicates before files.Add sees them.
            if (!IsEntry(name) || previous is not null &&
                StringComparer.Ordinal.Compare(previous, name) >= 0) throw Invalid();
            // Data may be empty, unlike names.
            int dataLength = Length(source, ref offset, allowEmpty: true);
            files.Add(name, source.AsMemory().Slice(offset, dataLength));
            offset += dataLength;
            previous = name;
        }
        // Trailing bytes after the last entry make the blob invalid.
        if (offset != source.Length) throw Invalid();
        return files;
    }

    /// <summary>
    /// Reads a 4-byte little-endian length at offset and moves offset past it. The value must be at
    /// least 1 (0 when allowEmpty) and must fit in the bytes left after the prefix, so the slice
    /// that follows cannot run past the end.
    /// </summary>
    private static int Length(System.Collections.Immutable.ImmutableArray<byte> bytes, ref int offset, bool allowEmpty = false)
    {
        if (bytes.Length - offset < 4) throw Invalid();
        var value = BinaryPrimitives.ReadInt32LittleEndian(
            bytes.AsSpan(offset, 4));
        offset += 4;
        if (value < (allowEmpty ? 0 : 1) || value > bytes.Length - offset) throw Invalid();
        return value;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the blob, 64 characters long.
    /// </summary>
    internal static string Hash(System.Collections.Immutable.ImmutableArray<byte> source) =>
        Convert.ToHexStringLower(SHA256.HashData(source.AsSpan()));

    /// <summary>
    /// Errors in both directions surface as InvalidDataException whose message is the reason code;
    /// Encode's size failures pass native_rulebook_size_limit.
    /// </summary>
    internal static InvalidDataException Invalid(string reason = "native_rulebook_malformed") =>
        new(reason);
}
