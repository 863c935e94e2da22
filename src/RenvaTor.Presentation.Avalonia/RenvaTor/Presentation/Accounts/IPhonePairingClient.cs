namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0205 §7.2/§14.2 native phone-pairing mint client. Each call is the completed
/// outcome of one presentation-owned mint episode: a refusal finishes while the extended
/// surface remains usable, and the shell later calls the matching retire receipt.
/// </summary>
public interface IPhonePairingClient
{
    /// <summary>
    /// A refusal finishes the episode while the extended surface stays usable.
    /// </summary>
    Task<PhonePairingMintOutcome> MintPhonePairingAsync(
        NativePhonePairingMintRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The shell calls this later as the matching retire receipt for a minted code.
    /// </summary>
    Task<PhonePairingInvalidateOutcome> InvalidatePhonePairingAsync(
        string code,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits any in-flight mint episode to its outcome.
    /// </summary>
    Task DrainPhonePairingAsync();
}
