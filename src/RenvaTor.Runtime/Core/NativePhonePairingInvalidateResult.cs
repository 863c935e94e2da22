using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded coordinator result for native phone invalidation.</summary>
internal sealed record NativePhonePairingInvalidateResult(bool Accepted, string? Reason);
