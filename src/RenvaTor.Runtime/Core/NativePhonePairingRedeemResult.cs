using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded coordinator result for the tiny native phone redemption helper.</summary>
internal sealed record NativePhonePairingRedeemResult(
    bool Accepted,
    PairResponse? Response,
    PairingErrorReason? Error,
    string? Reason);
