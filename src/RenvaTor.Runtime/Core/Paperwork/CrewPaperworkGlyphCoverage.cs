/*
 * Parses the regular paperwork face's cmap table once into a lookup of the code points that map to
 * a non-zero glyph. Ensure then checks each non-control rune of a text against that lookup. The
 * lookup is cached only after a successful parse. A face with no cmap, a truncated table, or no
 * Unicode subtable of format 4 or 12 throws paperwork_font_missing, and the next call parses
 * again.
 */
using System.Buffers.Binary;
using System.Text;
using PdfSharpCore.Drawing;

namespace RenvaTor.Runtime.Core.Paperwork;

/// <summary>
/// Checks that the paperwork face has a glyph for every character of a text before it is laid
/// out, so a name the face cannot draw fails with paperwork_font_unsupported instead of printing
/// empty boxes. Coverage is read once from the face's own cmap table.
/// </summary>
internal static class CrewPaperworkGlyphCoverage
{
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until the first successful read and never changes after that.
    /// </summary>
    private static Func<int, bool>? covered;

    internal static void Ensure(string text, XFont font)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(font);
        var has = Coverage();
        foreach (var rune in text.EnumerateRunes())
        {
            // Line breaks and other control characters are layout, not glyphs.
            if (Rune.IsControl(rune))
            {
                continue;
            }
            if (!has(rune.Value))
            {
                throw new CrewPaperworkRenderException(CrewPaperworkReasons.FontUnsupported);
            }
        }
    }

    private static Func<int, bool> Coverage()
    {
        lock (Gate)
        {
            return covered ??= Read(CrewPaperworkFontResolver.Instance.Regular());
        }
    }

    /// <summary>Reads the best Unicode subtable of the cmap: format 12 when present, else format 4.</summary>
    private static Func<int, bool> Read(byte[] face)
    {
        try
        {
            var span = face.AsSpan();
            // numTables sits at byte 4 of the font header. Table records start at byte 12 and take
            // 16 bytes each (tag, checksum, offset, length), so a record's offset is at +8.
            int tables = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
            int cmap = -1;
            for (int index = 0; index < tables; index++)
            {
                var record = span.Slice(12 + 16 * index, 16);
                if (record[0] == (byte)'c' && record[1] == (byte)'m' && record[2] == (byte)'a' && record[3] == (byte)'p')
                {
                    cmap = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                    break;
                }
            }
            if (cmap < 0)
            {
                throw new CrewPaperworkRenderException(CrewPaperworkReasons.FontMissing);
            }

            // The cmap header holds a version, then the subtable count. Encoding records of 8
            // bytes each follow at +4: platform, encoding, and an offset measured from the cmap
            // start.
            int subtables = BinaryPrimitives.ReadUInt16BigEndian(span[(cmap + 2)..]);
            int format4 = -1, format12 = -1;
            for (int index = 0; index < subtables; index++)
            {
                var record = span.Slice(cmap + 4 + 8 * index, 8);
                int platform = BinaryPrimitives.ReadUInt16BigEndian(record);
                int encoding = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
                int offset = cmap + (int)BinaryPrimitives.ReadUInt32BigEndian(record[4..]);
                int format = BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
                // Platform 0, or platform 3 with encoding 1 or 10, counts as Unicode. The first
                // subtable of each format wins, and format 12 is preferred because it reaches past
                // U+FFFF.
                bool unicode = platform == 0 || (platform == 3 && encoding is 1 or 10);
                if (!unicode) continue;
                if (format == 12 && format12 < 0) format12 = offset;
                if (format == 4 && format4 < 0) format4 = offset;
            }

            if (format12 >= 0)
            {
                var groups = new List<(uint Start, uint End, uint Glyph)>();
                // The group count is at +12 and the groups start at +16, each holding a start
                // code, an end code and a start glyph. For example, a group 0x41 to 0x5A starting
                // at glyph 36 gives 'C' (0x43) glyph 38, so 'C' is covered.
                uint count = BinaryPrimitives.ReadUInt32BigEndian(span[(format12 + 12)..]);
                for (int index = 0; index < count; index++)
                {
                    var group = span.Slice(format12 + 16 + 12 * index, 12);
                    groups.Add((BinaryPrimitives.ReadUInt32BigEndian(group), BinaryPrimitives.ReadUInt32BigEndian(group[4..]), BinaryPrimitives.ReadUInt32BigEndian(group[8..])));
                }
                return code => groups.Any(group => (uint)code >= group.Start && (uint)code <= group.End
                    && group.Glyph + ((uint)code - group.Start) != 0);
            }

            if (format4 >= 0)
            {
                var glyphs = new HashSet<int>();
                // The header stores twice the segment count at +6. The endCode array starts at
                // +14, and a 2-byte pad after it accounts for the extra 2 in starts.
                int segments = BinaryPrimitives.ReadUInt16BigEndian(span[(format4 + 6)..]) / 2;
                int ends = format4 + 14;
                int starts = ends + 2 * segments + 2;
                int deltas = starts + 2 * segments;
                int ranges = deltas + 2 * segments;
                for (int segment = 0; segment < segments; segment++)
                {
                    int end = BinaryPrimitives.ReadUInt16BigEndian(span[(ends + 2 * segment)..]);
                    int start = BinaryPrimitives.ReadUInt16BigEndian(span[(starts + 2 * segment)..]);
                    int delta = BinaryPrimitives.ReadInt16BigEndian(span[(deltas + 2 * segment)..]);
                    int rangeAddress = ranges + 2 * segment;
                    int rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(span[rangeAddress..]);
                    // Code 0xFFFF is never counted. With idRangeOffset 0, the glyph is the code
                    // plus delta modulo 65536. Otherwise the offset is relative to the segment's
                    // own slot and points into the glyph array, where 0 means missing.
                    for (int code = start; code <= end && code != 0xFFFF; code++)
                    {
                        int glyph = rangeOffset == 0
                            ? (code + delta) & 0xFFFF
                            : BinaryPrimitives.ReadUInt16BigEndian(span[(rangeAddress + rangeOffset + 2 * (code - start))..]) is var raw && raw != 0
                                ? (raw + delta) & 0xFFFF
                                : 0;
                        if (glyph != 0) glyphs.Add(code);
                    }
                }
                return glyphs.Contains;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // A truncated table is read as a face that cannot be checked.
        }

        throw new CrewPaperworkRenderException(CrewPaperworkReasons.FontMissing);
    }
}
