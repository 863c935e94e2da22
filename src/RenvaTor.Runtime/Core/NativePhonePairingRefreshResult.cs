using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded coordinator result for native phone refresh.</summary>
internal sealed record NativePhonePairingRefreshResult(
    bool Accepted,
    PairResponse? Response,
    string? Reason);
