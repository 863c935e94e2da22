namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>
/// The install identity that chains and signs driver-usage records.
/// </summary>
internal interface IDriverUsageSigner
{
    Guid InstallId { get; }

    byte[] PublicKey { get; }

    byte[] ComputeHmac(ReadOnlySpan<byte> message);

    byte[] SignTelemetryBatch(ReadOnlySpan<byte> recordHashes);
}
