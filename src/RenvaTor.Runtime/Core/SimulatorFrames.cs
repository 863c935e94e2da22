using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The simulated layout's line protocol. Every frame is exactly <see cref="RequiredBytes"/> ASCII
/// bytes: a direction byte ('&gt;' host command, '&lt;' layout report), the verb, then decimal
/// fields, separated by single spaces, padded with spaces and ended by a newline.
/// </summary>
internal static class SimulatorFrames
{
    internal const int RequiredBytes = 48;
    internal const int MaximumFields = 3;

    internal static byte[] HostFrame(string verb, params int[] fields) => Frame((byte)'>', verb, fields);

    internal static byte[] LayoutFrame(string verb, params int[] fields) => Frame((byte)'<', verb, fields);

    /// <summary>
    /// Reads one frame (with or without its newline and padding). Anything else (a wrong
    /// direction, a verb that is not upper-case letters, a field that is not a number) gives false.
    /// </summary>
    internal static bool TryRead(byte[] frame, out byte direction, out string verb, out int[] fields)
    {
        direction = 0;
        verb = "";
        fields = [];
        if (frame is null || frame.Length < 2 || frame.Length > RequiredBytes || frame[0] is not ((byte)'>' or (byte)'<'))
        {
            return false;
        }
        foreach (var value in frame)
        {
            if (value is not ((>= 0x20 and <= 0x7E) or (byte)'\n'))
            {
                return false;
            }
        }
        var parts = Encoding.ASCII.GetString(frame, 1, frame.Length - 1).TrimEnd(' ', '\n')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0 or > MaximumFields + 1 || !parts[0].All(character => character is >= 'A' and <= 'Z'))
        {
            return false;
        }
        var read = new int[parts.Length - 1];
        for (var index = 1; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out read[index - 1]))
            {
                return false;
            }
        }
        direction = frame[0];
        verb = parts[0];
        fields = read;
        return true;
    }

    private static byte[] Frame(byte direction, string verb, int[] fields)
    {
        ArgumentException.ThrowIfNullOrEmpty(verb);
        if (!verb.All(character => character is >= 'A' and <= 'Z') || fields.Length > MaximumFields)
        {
            throw new ArgumentException("simulator_frame_invalid", nameof(verb));
        }
        var text = (char)direction + verb
            + string.Concat(fields.Select(field => " " + field.ToString(CultureInfo.InvariantCulture)));
        if (text.Length > RequiredBytes - 1)
        {
            throw new ArgumentException("simulator_frame_too_long", nameof(fields));
        }
        var frame = new byte[RequiredBytes];
        Array.Fill(frame, (byte)' ');
        Encoding.ASCII.GetBytes(text, frame);
        frame[^1] = (byte)'\n';
        return frame;
    }
}
