using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>Faults inside the host's own machinery, written to the runtime trace.</summary>
internal static class InternalDiagnostics
{
    internal static void Error(string what, Exception error) =>
        RuntimeTrace.Write(what + ": " + RuntimeTrace.Fault(error));
}
