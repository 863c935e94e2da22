namespace RenvaTor.Runtime.Core;

/// <summary>
/// The runtime's one diagnostic writer: a single bounded standard-error line,
/// or silence. A <see langword="null"/> or empty diagnostic writes nothing and
/// is deliberately indistinguishable from silence — nothing to report, report
/// nothing.
/// </summary>
public static class RuntimeTrace
{
    /// <summary>
    /// Line cap: a runtime diagnostic is one bounded stderr line, never an
    /// unbounded stream.
    /// </summary>
    public const int MaximumLineCharacters = 1024;

    /// <summary>
    /// Message cap for fault summaries.
    /// </summary>
    public const int MaximumMessageCharacters = 240;

    /// <summary>
    /// Writes one bounded line to standard error, with its line endings folded
    /// into spaces so it stays a single line.
    /// </summary>
    public static void Write(string? line)
    {
        // A null or empty line returns before the console is touched, so no blank line is ever
        // written.
        if (string.IsNullOrEmpty(line))
        {
            return; // Nothing to report; report nothing.
        }

        // The cap is applied before line endings are folded, and folding "\r\n" into one space can
        // only shorten the line further.
        if (line.Length > MaximumLineCharacters)
        {
            line = line[..MaximumLineCharacters];
        }

        try
        {
            Console.Error.WriteLine(line.ReplaceLineEndings(" "));
        }
        catch
        {
            // Diagnostics never disturb the action: a closed or faulted host
            // stream is a deliberate no-op.
        }
    }

    /// <summary>
    /// Bound fault-summary text to one line of at most
    /// <see cref="MaximumMessageCharacters"/> characters.
    /// </summary>
    public static string Bounded(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return "-";
        }

        message = message.ReplaceLineEndings(" ");
        // Folding comes first here, so the 240-character cap counts the text as it will be
        // written.
        if (message.Length > MaximumMessageCharacters)
        {
            message = message[..MaximumMessageCharacters];
        }

        return message;
    }

    /// <summary>
    /// A one-line, bounded summary of an exception, safe to emit on a
    /// diagnostic line: exception type, the message with the user profile
    /// folder shown as <c>~</c>, and the first RenvaTor frame of
    /// <paramref name="error"/><c>.StackTrace</c>. The full stack trace is
    /// NEVER this function's output.
    /// </summary>
    public static string Fault(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        string message = error.Message;
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty path would make Replace throw, and a one-character path such as "/" would turn
        // every such character into "~".
        if (home.Length > 1)
        {
            message = message.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
        }
        // The folder is replaced before bounding, so the cap counts the shortened message.
        return $"{error.GetType().Name}: {Bounded(message)} at {Origin(error.StackTrace)}";
    }

    /// <summary>
    /// First RenvaTor frame, identity only: the declaring method and its
    /// containing type, never the source file and never the source line.
    /// </summary>
    private static string Origin(string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace))
        {
            return "-";
        }
        // Frames split on '\n' keep a trailing '\r' when the trace uses "\r\n"; Trim removes it
        // when no '(' follows.
        foreach (string rawFrame in stackTrace.Split('\n'))
        {
            int method = rawFrame.IndexOf("RenvaTor.", StringComparison.Ordinal);
            if (method < 0)
            {
                continue;
            }
            int frameEnd = rawFrame.IndexOf('(', method);
            string frame = frameEnd < 0
                ? rawFrame[method..].Trim()
                : rawFrame[method..frameEnd];
            if (frame.Length <= MaximumMessageCharacters)
            {
                return frame;
            }
            return frame[..MaximumMessageCharacters];
        }
        return "-";
    }
}
