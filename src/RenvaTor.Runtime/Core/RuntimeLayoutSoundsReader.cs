using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reads the <c>layout/sounds.json</c> artifact. Two rows never give two sounds one identity, and the reader
/// never retains more than <see cref="BudgetBytes"/> of audio; a sound it cannot keep is kept as a row with
/// a stable refusal and a readable detail.
/// </summary>
internal static class RuntimeLayoutSoundsReader
{
    internal const string ArtifactPath = "layout/sounds.json";

    internal const string AudioFolder = "layout/sounds/";

    internal const int SchemaVersion = 1;

    internal const int MaximumSounds = 1024;

    internal const int MaximumNameLength = 240;

    /// <summary>WAV audio.</summary>
    internal const string Wav = "audio/wav";

    /// <summary>MP3 (MPEG audio).</summary>
    internal const string Mp3 = "audio/mpeg";

    /// <summary>The cap on the audio a layout can carry.</summary>
    internal const long BudgetBytes = 32 * 1024 * 1024;

    /// <summary>The largest single audio file the reader accepts.</summary>
    internal const long MaximumFileBytes = 10 * 1024 * 1024;

    /// <summary>The row names a file the package does not carry.</summary>
    internal const string AudioMissing = "sound_audio_missing";

    /// <summary>The file is there but it is not WAV or MP3, or is not the file the package says it is.</summary>
    internal const string AudioUnreadable = "sound_audio_unreadable";

    /// <summary>The package's audio would take it past <see cref="BudgetBytes"/>.</summary>
    internal const string AudioOverBudget = "sound_audio_over_budget";

    /// <summary>The package carries no file, and may say why.</summary>
    internal const string AudioOmitted = "sound_audio_omitted";

    /// <summary>
    /// The row asks for its sound to loop, for which TrainController's sound row has no playback setting.
    /// </summary>
    internal const string LoopUnsupported = "sound_loop_unsupported";

    /// <summary>
    /// The package paths of every sound row that names a file, in manifest order.
    /// </summary>
    internal static ImmutableArray<string> AudioPaths(ReadOnlyMemory<byte>? manifest) =>
        manifest is null ? ImmutableArray<string>.Empty : [.. Rows(manifest.Value).Select(row => row.Path).OfType<string>()];

    /// <summary>The manifest's sound count, or zero when the manifest is refused.</summary>
    internal static int SoundCount(ReadOnlyMemory<byte>? manifest)
    {
        if (manifest is null)
        {
            return 0;
        }

        // A refused manifest throws InvalidDataException from Rows, and here it counts as zero
        // sounds rather than propagating.
        try
        {
            return Rows(manifest.Value).Length;
        }
        catch (InvalidDataException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The package's sounds, keyed by identity. A row that loops, carries no file, or whose file is missing,
    /// unreadable or over budget is kept with a stable refusal and a detail instead of audio.
    /// </summary>
    internal static RuntimeLayoutSounds Read(
        ReadOnlyMemory<byte>? manifest,
        Func<string, ReadOnlyMemory<byte>?> audio)
    {
        // The callback is checked before the manifest, so a null callback throws even when there
        // is no manifest.
        ArgumentNullException.ThrowIfNull(audio);
        if (manifest is null)
        {
            return RuntimeLayoutSounds.Absent;
        }

        ImmutableDictionary<Guid, RuntimeLayoutSound>.Builder sounds =
            ImmutableDictionary.CreateBuilder<Guid, RuntimeLayoutSound>();
        // Only kept files count toward the budget, in manifest order. With four 10 MB files then a
        // 2 MB one, the fourth is refused at 40 MB, but the fifth still fits at 32 MB.
        long retained = 0;
        foreach (Row row in Rows(manifest.Value))
        {
            string? refusal = null;
            string? detail = null;
            ImmutableArray<byte> bytes = default;
            // Loop is checked first, so a looping row is refused even with a valid file, and its
            // bytes never count toward the budget.
            if (row.Loop)
            {
                refusal = LoopUnsupported;
                detail = "the package asks for it to loop, which RenvaTor does not do: "
                    + "TrainController saves no playback setting with a sound";
            }
            else if (row.Path is not { } path)
            {
                refusal = AudioOmitted;
                // An empty omitted reason is treated the same as having no reason.
                detail = row.Omitted is { Length: > 0 } omitted
                    ? "NorraTia could not carry its file: " + omitted
                    : "no audio file is attached";
            }
            else if (audio(path) is not { } file)
            {
                refusal = AudioMissing;
                detail = "the package does not carry its file " + row.Path;
            }
            else if (file.Length != row.SizeBytes
                || file.Length > MaximumFileBytes
                || ContentTypeOf(file.Span) != row.ContentType)
            {
                refusal = AudioUnreadable;
                detail = "its file " + row.Path + " is not the "
                    + (row.ContentType == Wav ? "WAV" : "MP3")
                    + " file of " + row.SizeBytes + " bytes the package says it is";
            }
            else if (retained + file.Length > BudgetBytes)
            {
                refusal = AudioOverBudget;
                detail = "its file would take the package's sounds past "
                    + (BudgetBytes / (1024 * 1024)) + " MB";
            }
            else
            {
                retained += file.Length;
                bytes = ImmutableArray.Create(file.Span);
            }

            // Add cannot meet a duplicate key because Rows already refused repeated ids. A refused
            // row keeps bytes as a default ImmutableArray, not an empty one.
            sounds.Add(row.Id, new RuntimeLayoutSound(
                row.Id, row.Name, refusal is null ? row.ContentType : null, bytes, refusal, detail));
        }

        // Present is true even when the manifest lists no sounds.
        return new RuntimeLayoutSounds(IsPresent: true, sounds.ToImmutable());
    }

    private static ImmutableArray<Row> Rows(ReadOnlyMemory<byte> json)
    {
        JsonElement root;
        try
        {
            root = RuntimeDefinitionJson.Parse(json, 16 * 1024 * 1024);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            throw Refused("shape");
        }

        // More than MaximumSounds rows refuses the whole manifest rather than truncating it.
        if (root.ValueKind != JsonValueKind.Object
            || Field(root, "manifest") is not { ValueKind: JsonValueKind.Object } manifest
            || Field(root, "sounds") is not { ValueKind: JsonValueKind.Array } rows
            || rows.GetArrayLength() > MaximumSounds)
        {
            throw Refused("shape");
        }

        if (Integer(manifest, "schemaVersion") != SchemaVersion)
        {
            throw Refused("schema");
        }

        // withAudio and audioBytes must be present here, but they are checked against the rows
        // only after every row is read.
        if (Integer(manifest, "soundCount") != rows.GetArrayLength()
            || Integer(manifest, "withAudio") is not { } withAudio
            || Long(manifest, "audioBytes") is not { } audioBytes
            || Long(manifest, "budgetBytes") is not > 0)
        {
            throw Refused("count");
        }

        HashSet<Guid> identities = [];
        ImmutableArray<Row>.Builder result = ImmutableArray.CreateBuilder<Row>(rows.GetArrayLength());
        foreach (JsonElement row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
            {
                throw Refused("shape");
            }

            // The id must already be in lowercase D form. Parsing accepts uppercase, but the
            // round-trip against ToString("D") rejects it. The empty Guid and repeated ids are
            // refused too.
            if (Field(row, "id") is not { ValueKind: JsonValueKind.String } id
                || id.GetString() is not { } text
                || !Guid.TryParseExact(text, "D", out Guid identity)
                || identity == Guid.Empty
                || text != identity.ToString("D")
                || !identities.Add(identity))
            {
                throw Refused("id");
            }

            // Control characters become spaces before trimming, and the 1 to 240 length applies
            // after it. For example, "\tHorn\n" becomes "Horn".
            if (Field(row, "name") is not { ValueKind: JsonValueKind.String } nameField
                || new string(nameField.GetString()!.Select(c => char.IsControl(c) ? ' ' : c).ToArray())
                    .Trim() is not { Length: > 0 and <= MaximumNameLength } name)
            {
                throw Refused("name");
            }

            if (Field(row, "loop") is not { ValueKind: JsonValueKind.True or JsonValueKind.False } looping)
            {
                throw Refused("loop");
            }

            // An absent audio field and a JSON null both mean there is no file. Field returns a
            // value for a null property, so even a null contentType or sizeBytes is refused.
            if (Field(row, "audio") is not { ValueKind: not JsonValueKind.Null } location)
            {
                if (Field(row, "contentType") is not null || Field(row, "sizeBytes") is not null)
                {
                    throw Refused("audio");
                }

                string? omitted = null;
                if (Field(row, "omitted") is { } omittedField)
                {
                    if (omittedField.ValueKind != JsonValueKind.String)
                    {
                        throw Refused("omitted");
                    }

                    omitted = RuntimeTrace.Bounded(omittedField.GetString());
                }

                result.Add(new Row(
                    identity, name, null, null, 0, looping.ValueKind == JsonValueKind.True, omitted));
            }
            else if (Field(row, "omitted") is not null)
            {
                throw Refused("audio");
            }
            else
            {
                string? contentType = Field(row, "contentType") is { ValueKind: JsonValueKind.String } c
                    ? c.GetString() : null;
                if (contentType != Wav && contentType != Mp3)
                {
                    throw Refused("content_type");
                }

                // The path must be exactly AudioFolder, then the canonical id, then the extension
                // for the declared type, such as layout/sounds/<id>.wav. No other name is
                // accepted.
                if (location.ValueKind != JsonValueKind.String
                    || location.GetString()
                        != AudioFolder + text + (contentType == Wav ? ".wav" : ".mp3"))
                {
                    throw Refused("audio_path");
                }

                // Long already maps negatives to null, so this test adds only the rejection of
                // zero.
                if (Long(row, "sizeBytes") is not { } size || size <= 0)
                {
                    throw Refused("size");
                }

                result.Add(new Row(
                    identity, name, location.GetString()!, contentType, size,
                    looping.ValueKind == JsonValueKind.True, null));
            }
        }

        if (withAudio != result.Count(row => row.Path is not null)
            || audioBytes != result.Sum(row => row.SizeBytes))
        {
            throw Refused("count");
        }

        // MoveToImmutable needs the count to equal the capacity. That holds because every row
        // either adds exactly once or throws.
        return result.MoveToImmutable();
    }

    /// <summary>WAV and MP3 by their own bytes, never by what the file is called.</summary>
    internal static string? ContentTypeOf(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 12
            && bytes[..4].SequenceEqual("RIFF"u8)
            && bytes[8..12].SequenceEqual("WAVE"u8))
        {
            long offset = 12;
            // This bound keeps offset within int range, so the cast on the next line cannot
            // overflow.
            while (offset + 8 <= bytes.Length)
            {
                ReadOnlySpan<byte> chunk = bytes.Slice((int)offset, 8);
                long length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                if (chunk[..4].SequenceEqual("fmt "u8))
                {
                    // A fmt chunk must be at least 16 bytes and lie wholly inside the file.
                    return length >= 16 && offset + 8 + length <= bytes.Length ? Wav : null;
                }

                // Odd-length chunks carry one pad byte. A 17-byte chunk at offset 12 puts the next
                // chunk at 12 + 8 + 17 + 1 = 38.
                offset += 8 + length + (length & 1);
            }

            return null;
        }

        if (bytes.Length >= 3 && bytes[..3].SequenceEqual("ID3"u8))
        {
            // An ID3v2 tag is `ID3`, a version, a flags byte and a syncsafe seven-bit size: the audio follows
            // the ten-byte header, the tag and, when the flags announce a footer, another ten bytes.
            if (bytes.Length < 10 || ((bytes[6] | bytes[7] | bytes[8] | bytes[9]) & 0x80) != 0)
            {
                return null;
            }

            // For example, size bytes 00 00 02 01 give 2 << 7 | 1 = 257. The audio then starts at
            // 267, or at 277 with a footer.
            long size = ((long)bytes[6] << 21) | ((long)bytes[7] << 14)
                | ((long)bytes[8] << 7) | bytes[9];
            long start = 10 + size + ((bytes[5] & 0x10) != 0 ? 10 : 0);
            // Checking start < length keeps the int cast and the slice in range.
            return start < bytes.Length && FrameSync(bytes[(int)start..]) ? Mp3 : null;
        }

        return FrameSync(bytes) ? Mp3 : null;
    }

    /// <summary>An MPEG audio frame: eleven set bits and no use of a reserved version or layer.</summary>
    private static bool FrameSync(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0
        && (bytes[1] & 0x18) != 0x08 && (bytes[1] & 0x06) != 0;

    private static JsonElement? Field(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement field) ? field : null;

    /// <summary>
    /// Fractional or out-of-range numbers read as null, the same as a missing field.
    /// </summary>
    private static int? Integer(JsonElement value, string name) =>
        Field(value, name) is { ValueKind: JsonValueKind.Number } field && field.TryGetInt32(out int number)
            ? number : null;

    /// <summary>
    /// Negatives read as null, so a negative count is refused as if it were missing.
    /// </summary>
    private static long? Long(JsonElement value, string name) =>
        Field(value, name) is { ValueKind: JsonValueKind.Number } field
        && field.TryGetInt64(out long number) && number >= 0 ? number : null;

    private static InvalidDataException Refused(string reason) =>
        new("sounds_invalid:" + reason);

    private sealed record Row(
        Guid Id, string Name, string? Path, string? ContentType, long SizeBytes, bool Loop, string? Omitted);
}
