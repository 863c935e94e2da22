namespace NorraTia.App.Services;

/// <summary>
/// Binds one detected cab to one train on a virtual address. AllowDecoderTakeover is set only after
/// the person confirmed taking the decoder from another controller.
/// </summary>
public sealed record AssignThrottleRequest(int VirtualAddress, string ConsistId, string TrainName, Guid CabDeviceId, string CabDisplayName, bool AllowDecoderTakeover = false);
