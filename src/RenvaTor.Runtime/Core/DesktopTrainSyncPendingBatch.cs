namespace RenvaTor.Runtime.Core;

/// <summary>
/// One layout's batch waiting to be sent: its queue sequence, the operation id it goes out under,
/// the encoded payload and the reason the last attempt gave, if any.
/// </summary>
internal sealed record DesktopTrainSyncPendingBatch(long Sequence, Guid OrganizationId, Guid LayoutId, Guid OperationId, byte[] Payload, string? LastReason);
