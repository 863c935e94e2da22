using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Module 30 composed Pair-online write operation. Mints a sidecar pairing code and then binds it to the
/// crew assignment, returning an honest combined outcome; a minted-but-unbound code is never shown as paired.
/// </summary>
public interface IOnlineCrewPairingWorkflow
{
    /// <summary>Mints a pairing code (never auto) and performs the bind; <see cref="PairingMintResult"/> carries the displayable code.</summary>
    Task<PairingMintResult> MintAndBindAsync(Guid assignmentId, Guid trainId, CrewRole role, CancellationToken cancellationToken = default);
}
