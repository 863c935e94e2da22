using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>Module 30 bind-a-locally-observed-throttle boundary (write-capable).</summary>
public interface ILocalCrewPairingBinder
{
    /// <summary>Binds an already-connected throttle discovered over the local network; carries no pairing code by design.</summary>
    Task<CrewWriteResult> BindThrottleAsync(
        Guid assignmentId,
        Guid opsSessionId,
        Guid trainId,
        Guid deviceId,
        CrewRole role,
        CancellationToken cancellationToken = default);
}
