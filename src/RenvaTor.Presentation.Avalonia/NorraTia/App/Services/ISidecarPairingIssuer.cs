namespace NorraTia.App.Services;

/// <summary>Sidecar pairing issuer boundary.</summary>
public interface ISidecarPairingIssuer
{
    /// <summary>Mints one manual pairing code for an operator role and consist.</summary>
    Task<PairingMintResult> MintAsync(string role, string consist, int? ttlSeconds, CancellationToken cancellationToken = default);

    /// <summary>Invalidates a previously handed out pairing code.</summary>
    Task<PairingInvalidationResult> InvalidateAsync(string code, CancellationToken cancellationToken = default);
}
