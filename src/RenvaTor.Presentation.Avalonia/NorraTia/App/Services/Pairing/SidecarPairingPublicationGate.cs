namespace NorraTia.App.Services.Pairing;

/// <summary>
/// One-slot publication boundary for signed server control atoms.
/// </summary>
public sealed class SidecarPairingPublicationGate
{
    /// <summary>
    /// One slot, maximum one: each successful WaitAsync needs exactly one Release.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal Task WaitAsync(CancellationToken cancellationToken) => _gate.WaitAsync(cancellationToken);
    internal void Release() => _gate.Release();
}
