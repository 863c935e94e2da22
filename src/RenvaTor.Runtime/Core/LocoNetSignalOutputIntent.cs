/*
 * Carries one queued signal output write with its fence, a callback that runs the write only while
 * current, cancellation, and the task reporting its outcome.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record LocoNetSignalOutputIntent(
    NativeSignalOutputCommand Command,
    LocoNetSignalOutputFence Fence,
    Func<Func<HardwareWriteResult>, HardwareWriteResult> WriteWhileCurrent,
    CancellationToken Cancellation,
    TaskCompletionSource<HardwareWriteResult> Completion) : LocoNetAccessoryIntent
{
    /// <summary>
    /// TrySetResult makes a refusal after the outcome is already set a no-op.
    /// </summary>
    internal override void Refuse(string reason, bool effectUncertain = false)
        => Completion.TrySetResult(new HardwareWriteResult(false, reason, effectUncertain));
}
