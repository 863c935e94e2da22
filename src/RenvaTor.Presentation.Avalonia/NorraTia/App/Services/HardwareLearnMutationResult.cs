namespace NorraTia.App.Services;

/// <summary>The outcome of starting or stopping a learn session: whether it took, the learn state after it, and the failure text.</summary>
public sealed record HardwareLearnMutationResult(bool Success, HardwareLearnSnapshot Snapshot, string? Error);
