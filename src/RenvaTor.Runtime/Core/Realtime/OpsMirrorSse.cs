using System;
using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// Pure encoders for the ops mirror's Server-Sent Events projection. A browser or the .NET
/// client reconnects with <c>Last-Event-ID</c>; the composite id (<c>&lt;epoch&gt;:&lt;seq&gt;</c>)
/// lets the ring decide between an exact replay and a gap-reset.
/// </summary>
internal static class OpsMirrorSse
{
    internal static string FormatEventId(string epoch, ulong seq)
    {
        return epoch + ":" + seq.ToString(CultureInfo.InvariantCulture);
    }

    internal static bool TryParseEventId(string eventId, out string epoch, out ulong seq)
    {
        epoch = string.Empty;
        seq = 0;
        // Splits on the last colon, so everything before it is the epoch. For example, "a:b:42"
        // gives epoch "a:b" and seq 42.
        int separator = eventId.LastIndexOf(':');
        // Rejects a missing separator, an empty epoch and an empty seq.
        if (separator <= 0 || separator == eventId.Length - 1)
        {
            return false;
        }

        string seqText = eventId[(separator + 1)..];
        // Only ASCII 0-9 are accepted, so signs, spaces and other digit characters fail.
        foreach (char digit in seqText)
        {
            if (!char.IsAsciiDigit(digit))
            {
                return false;
            }
        }

        // Still fails when the digits exceed ulong.MaxValue.
        if (!ulong.TryParse(seqText, NumberStyles.None, CultureInfo.InvariantCulture, out seq))
        {
            return false;
        }

        epoch = eventId[..separator];
        return true;
    }

    /// <summary>One SSE frame (ending with the blank line) for a mirror record.</summary>
    internal static string EncodeRecord(string epoch, OpsMirrorRecord record)
    {
        StringBuilder envelope = new();
        envelope.Append('{');
        OpsMirrorJson.AppendString(envelope, "invocation_id");
        envelope.Append(':');
        OpsMirrorJson.AppendString(envelope, record.InvocationId);
        envelope.Append(',');
        OpsMirrorJson.AppendString(envelope, "kind");
        envelope.Append(':');
        OpsMirrorJson.AppendString(envelope, record.Kind);
        envelope.Append(',');
        OpsMirrorJson.AppendString(envelope, "payload");
        // An empty payload is written as {} so that the envelope stays valid JSON.
        envelope.Append(':').Append(record.PayloadJson.Length == 0 ? "{}" : record.PayloadJson);
        envelope.Append(',');
        OpsMirrorJson.AppendString(envelope, "seq");
        envelope.Append(':').Append(record.Seq.ToString(CultureInfo.InvariantCulture));
        envelope.Append('}');

        StringBuilder frame = new();
        // The composite id comes back as Last-Event-ID on reconnect and is resolved through
        // TryParseEventId.
        frame.Append("id: ").Append(FormatEventId(epoch, record.Seq)).Append('\n');
        frame.Append("event: ").Append(record.Channel).Append('\n');
        frame.Append("data: ").Append(envelope).Append("\n\n");
        return frame.ToString();
    }

    /// <summary>A comment frame; clients ignore it but it flushes proxies and detects drops.</summary>
    internal static string EncodeComment(string text)
    {
        // Newlines become spaces so the comment stays one line. A raw newline would end it and the
        // rest would be read as a field.
        return ": " + text.Replace('\r', ' ').Replace('\n', ' ') + "\n\n";
    }

    internal static string EncodeRetry(int milliseconds)
    {
        // Sets the client's reconnection delay in milliseconds.
        return "retry: " + milliseconds.ToString(CultureInfo.InvariantCulture) + "\n\n";
    }
}
