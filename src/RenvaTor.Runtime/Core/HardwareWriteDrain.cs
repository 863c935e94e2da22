namespace RenvaTor.Runtime.Core;

/// <summary>
/// The hardware writes that were still running when the drain was captured: their count and a task
/// that completes once every one of them has ended.
/// </summary>
internal sealed record HardwareWriteDrain(int PendingWrites, Task Completion);
