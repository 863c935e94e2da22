using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded coordinator result for the tiny native mint helper.</summary>
internal sealed record NativePhonePairingMintResult(
    bool Accepted,
    NativePhoneTrainGrant? Grant,
    string? Code,
    DateTimeOffset ExpiresAt,
    string? Reason);
