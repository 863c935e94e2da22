namespace RenvaTor.Runtime.Core;

/// <summary>
/// One layout's sync bookkeeping: the next revision to author, how many trains are accepted and
/// desired, how many batches wait, and the waiting batch's operation and last reason.
/// </summary>
internal sealed record DesktopTrainSyncStoreStatus(long NextRevision, int AcceptedTrains, int DesiredTrains, int WaitingBatches, Guid? WaitingOperationId, string? LastReason);
