using System.Text;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>
/// Cuts a DCC-EX text stream into its &lt;...&gt; frames and returns the text between the brackets.
/// Bytes outside a frame are skipped; a frame that grows past MaximumFrame is dropped.
/// </summary>
internal sealed class DccExFrameReader
{
    internal const int MaximumFrame = 256;

    private readonly List<byte> frame = [];
    private bool open;

    internal IReadOnlyList<string> Append(ReadOnlySpan<byte> bytes)
    {
        List<string>? frames = null;
        foreach (byte value in bytes)
        {
            if (value == (byte)'<')
            {
                // A new start drops any frame that never closed.
                frame.Clear();
                open = true;
            }
            else if (!open)
            {
                continue;
            }
            else if (value == (byte)'>')
            {
                (frames ??= []).Add(Encoding.ASCII.GetString(frame.ToArray()));
                frame.Clear();
                open = false;
            }
            else if (frame.Count < MaximumFrame)
            {
                frame.Add(value);
            }
            else
            {
                frame.Clear();
                open = false;
            }
        }

        return frames ?? (IReadOnlyList<string>)[];
    }
}
