/*
 * Reassembles a byte stream into protocol frames: bytes collect until a newline, each finished
 * line is decoded and classified, and a REPLY or EVENT header opens a frame whose body lines
 * gather until an END line closes it into an EcosFrame. The partial line, body lines, header,
 * object id, kind and open flag persist across Append calls, so one frame can span many chunks.
 * The records below hold parsed lines, attributes and frame results, with lookups by name or
 * index.
 */
using System.Text;

namespace RenvaTor.Runtime.Core;

internal sealed class EcosFrameReader
{
    internal const int MaximumLineBytes = 4096;
    internal const int MaximumFrameLines = 8192;

    private readonly List<byte> partial = new();
    private readonly List<EcosLine> lines = new();
    private string header = "";
    private int objectId;
    private EcosFrameKind kind;
    private bool open;

    internal long Abandoned { get; private set; }

    /// <summary>
    /// Returns the frames completed within this chunk, in arrival order, or an empty list when none
    /// close. Carriage returns are dropped, and bytes past MaximumLineBytes on one line are
    /// discarded rather than ending the line.
    /// </summary>
    internal IReadOnlyList<EcosFrame> Append(ReadOnlySpan<byte> bytes)
    {
        List<EcosFrame>? frames = null;
        foreach (byte value in bytes)
        {
            if (value == (byte)'\n')
            {
                EcosFrame? frame = Line();
                if (frame is not null)
                {
                    frames ??= new List<EcosFrame>();
                    frames.Add(frame);
                }

                // Cleared after every newline, including blank or ignored lines, so each line
                // starts fresh.
                partial.Clear();
            }
            else if (value != (byte)'\r' && partial.Count < MaximumLineBytes)
                partial.Add(value);
        }

        return (frames ?? new List<EcosFrame>());
    }

    private EcosFrame? Line()
    {
        string text = Encoding.UTF8.GetString(partial.ToArray()).Trim();
        if (text.Length == 0)
            return null;

        if (text.StartsWith("<REPLY ", StringComparison.Ordinal))
        {
            // A new header while a frame is open throws away the earlier body lines, because Begin
            // clears them, and this is not counted in Abandoned.
            Begin(EcosFrameKind.Reply, EcosPackets.Inside(text, "<REPLY "));
            objectId = EcosPackets.HeaderObjectId(header);
            return null;
        }

        if (text.StartsWith("<EVENT ", StringComparison.Ordinal))
        {
            Begin(EcosFrameKind.Event, EcosPackets.Inside(text, "<EVENT "));
            objectId = EcosPackets.Number(header, -1);
            return null;
        }

        if (text.StartsWith("<END ", StringComparison.Ordinal))
        {
            if (!open)
            {
                // An END with no open frame is counted here and otherwise ignored.
                Abandoned = checked(Abandoned + 1);
                return null;
            }

            (int result, string resultText) = EcosPackets.ReadEnd(EcosPackets.Inside(text, "<END "));
            // The body lines are copied here because Reset clears the list next.
            EcosFrame frame = new(kind, header, objectId, [.. lines], result, resultText);
            Reset();
            return frame;
        }

        // Body lines that arrive outside any frame are dropped without being counted.
        if (!open)
            return null;

        // Lines past the cap are dropped and each is counted, but the frame stays open and still
        // closes at its END.
        if (lines.Count >= MaximumFrameLines)
        {
            Abandoned = checked(Abandoned + 1);
            return null;
        }

        lines.Add(EcosPackets.ReadLine(text));
        return null;
    }

    private void Begin(EcosFrameKind frameKind, string frameHeader)
    {
        kind = frameKind;
        header = frameHeader;
        lines.Clear();
        open = true;
    }

    internal void Reset()
    {
        partial.Clear();
        lines.Clear();
        header = "";
        objectId = 0;
        open = false;
        kind = EcosFrameKind.Reply;
    }
}
internal sealed record EcosAttribute(string Name, IReadOnlyList<string> Values)
{
    internal string Value => Values.Count == 0 ? "" : Values[0];
    internal int Number(int fallback = 0) => EcosPackets.Number(Value, fallback);
    /// <summary>
    /// An out-of-range index returns the fallback without parsing.
    /// </summary>
    internal int Number(int index, int fallback) =>
        index < 0 || index >= Values.Count ? fallback : EcosPackets.Number(Values[index], fallback);
}

internal sealed record EcosLine(int ObjectId, string Text, IReadOnlyList<EcosAttribute> Attributes)
{
    internal EcosAttribute? Find(string name)
    {
        foreach (EcosAttribute attribute in Attributes)
        {
            // Names match case-insensitively, and the first match wins when a name repeats.
            if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                return attribute;
        }

        return null;
    }

    internal bool Has(string name) => Find(name) is not null;
}
internal sealed record EcosFrame(
    EcosFrameKind Kind,
    string Header,
    int ObjectId,
    IReadOnlyList<EcosLine> Lines,
    int ResultCode,
    string ResultText)
{
    internal bool Ok => ResultCode == 0;

    /// <summary>
    /// Only replies carry a command name, so events yield an empty string.
    /// </summary>
    internal string Command => Kind == EcosFrameKind.Reply
        ? EcosPackets.CommandName(Header)
        : "";

    internal bool Answers(string command) =>
        Kind == EcosFrameKind.Reply && EcosPackets.SameCommand(Header, command);
}
internal sealed record EcosStationIdentity(
    string Product,
    string ProtocolVersion,
    string ApplicationVersion,
    string HardwareVersion);

internal readonly record struct EcosFeedbackModule(int ObjectId, int Ports);

internal readonly record struct EcosAccessory(int ObjectId, int Address);

internal readonly record struct EcosLocomotive(
    int ObjectId,
    int Address,
    string Name,
    string Protocol);
