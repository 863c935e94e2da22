/*
 * Reassembles LocoNet frames from an arbitrary byte stream, carrying a partial frame across Push
 * calls and returning each complete frame whose checksum validates. Any byte with the high bit set
 * starts a new frame. Its bits 5 and 6 fix the length, or mark it as variable, in which case the
 * next byte gives the length. Bytes outside a frame count as noise, while interrupted, too-short
 * or bad-checksum frames count as rejected fragments.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// Stream assembler for LocoNet's width/checksum grammar, using a fixed
/// 127-byte frame buffer.
/// </summary>
internal sealed class LocoNetFrameDecoder
{
    private readonly byte[] pending = new byte[127];
    private int count;
    private int expected;

    internal long RejectedFragments { get; private set; }
    internal long NoiseBytes { get; private set; }
    internal int PendingBytes => count;

    internal IReadOnlyList<byte[]> Push(ReadOnlySpan<byte> bytes)
    {
        List<byte[]> frames = new();
        foreach (byte value in bytes)
        {
            if ((value & 0x80) != 0)
            {
                // A new opcode arriving while a frame is pending abandons that partial frame.
                if (count != 0) RejectedFragments++;
                pending[0] = value;
                count = 1;
                expected = (value & 0x60) switch
                {
                    0x00 => 2,
                    0x20 => 4,
                    0x40 => 6,
                    _ => -1
                };
            }
            else if (count == 0)
            {
                NoiseBytes++;
            }
            else
            {
                pending[count++] = value;
                if (expected == -1)
                {
                    // The length byte counts the whole frame, opcode and checksum included. Since
                    // its high bit is clear it is at most 127, which fits the buffer; a value
                    // below 2 cannot describe a frame, so the frame is dropped.
                    expected = value;
                    if (expected < 2)
                    {
                        count = 0;
                        RejectedFragments++;
                        continue;
                    }
                }
                if (count != expected) continue;
                byte checksum = 0;
                for (int index = 0; index < count; index++)
                    checksum ^= pending[index];
                // Every byte of a valid frame, checksum included, XORs to 0xFF; for example,
                // opcode 0x83 followed by checksum 0x7C.
                if (checksum == 0xFF)
                    frames.Add(pending.AsSpan(0, count).ToArray());
                else RejectedFragments++;
                count = 0;
            }
        }
        return frames.AsReadOnly();
    }
}
