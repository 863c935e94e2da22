using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Current-snapshot native write publication. The adapter callback is
/// synchronous and outcome-unknown; callers must not await while it runs.
/// </summary>
internal sealed partial class SignalHoldRuntime
{
    /// <summary>
    /// Writes through the adapter only while the given snapshot is still current.
    /// </summary>
    internal HardwareWriteResult WriteNativeSignalWhileCurrent(
        SignalHoldSnapshot snapshot,
        Func<HardwareWriteResult> write)
    {
        lock (gate)
        {
            RequireCurrent(snapshot);
            // The state gate serializes native writes with every state change,
            // so the snapshot stays current while the adapter runs.
            return write();
        }
    }
}
