/*
 * Process-wide hook that forwards diagnostic lines to one optional sink, which can be swapped at
 * any time; a generation counter lets callers tell whether the sink was replaced.
 */
namespace RenvaTor.Presentation.Hosting;

public static class RuntimeDiagnostics
{
    public const int MaximumLineCharacters = 1024;
    private static Action<string>? sink;
    private static int generation;
    public static void Attach(Action<string>? value) { Volatile.Write(ref sink, value); Interlocked.Increment(ref generation); }
    public static bool IsAttached => Volatile.Read(ref sink) is not null;
    public static int SinkGeneration => Volatile.Read(ref generation);
    /// <summary>
    /// The sink is read once into a local so that a concurrent Attach cannot change it mid-call;
    /// lines over 1024 characters are truncated, and sink exceptions are swallowed.
    /// </summary>
    public static void Trace(string line) { var destination = Volatile.Read(ref sink); if (destination is null || string.IsNullOrEmpty(line)) return; if (line.Length > MaximumLineCharacters) line = line[..MaximumLineCharacters]; try { destination(line); } catch { } }
}
