namespace RenvaTor.Runtime.Core;

/// <summary>
/// A coupling-proof rule's parameters: how close to run in before creeping, the creep speed step,
/// how far to stretch to prove the coupling, how long the proof may take, and why.
/// </summary>
public sealed record NativeCouplingProofParameters(
    decimal CloseInMm,
    int CreepSpeedStep,
    decimal StretchMm,
    int TimeoutMs,
    string Reason);
