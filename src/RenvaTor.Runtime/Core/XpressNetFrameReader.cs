/*
 * Builds frames from bytes fed one at a time, sizing each by its first byte through
 * XBusPackets.FrameLength, while marker bytes between frames tag the next frame unsolicited.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class XpressNetFrameReader
{
    internal const int MaximumFrame = 17;

    private readonly List<byte> frame = [];
    private int expected;
    private bool unsolicited;

    internal bool LastWasUnsolicited { get; private set; }

    internal byte[]? Read(byte value)
    {
        if (frame.Count == 0)
        {
            // Between frames, 0xF0 to 0xFF bytes are never stored; 0xFD sets the unsolicited mark,
            // 0xFE clears it.
            if ((value & 0xF0) == 0xF0)
            {
                if (value == 0xFD)
                {
                    unsolicited = true;
                }
                else if (value == 0xFE)
                {
                    unsolicited = false;
                }

                return null;
            }

            expected = XBusPackets.FrameLength(value);
        }

        frame.Add(value);
        if (frame.Count < expected)
        {
            return null;
        }

        var completed = frame.ToArray();
        frame.Clear();
        expected = 0;
        // Copying then clearing the mark ties each marker to one frame only.
        LastWasUnsolicited = unsolicited;
        unsolicited = false;
        return completed;
    }

    internal void Reset()
    {
        frame.Clear();
        expected = 0;
        unsolicited = false;
        LastWasUnsolicited = false;
    }
}
