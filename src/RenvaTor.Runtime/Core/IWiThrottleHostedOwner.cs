using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The runtime owner that WiThrottle listeners hand their hosted cabs to: it opens sources and
/// clients, grants and releases cab addresses, and projects what a hosted cab may show.
/// </summary>
internal interface IWiThrottleHostedOwner
{
    HostedCabSourceOpenResult OpenHostedCabSource(
        Guid connectionId,
        Guid connectionEpoch,
        Guid inputEpoch,
        SourceTenureProof connectionProof,
        SourceTenureProof inputProof);

    HostedCabClientOpenResult OpenHostedCabClient(
        HostedCabSourceHandle source,
        string hu);

    HostedCabAcquireResult AcquireHostedCab(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress,
        string dialKey);

    Task<HostedCabAcquireResult> TakeOverHostedCabAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress,
        string dialKey);

    Task<HostedCabReleaseResult> ReleaseHostedCabDialAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken custody,
        string dialKey);

    Task<HostedCabReleaseResult> ReleaseHostedCabAddressAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken custody);

    Task<HostedCabReleaseResult> RetireHostedCabClientAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client);

    Task<HostedCabReleaseResult> RetireHostedCabSourceAsync(
        HostedCabSourceHandle source);

    Task<HostedCabStopResult> StopHostedCabEmergencyAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        int virtualAddress);

    Task<HostedCabStopResult> PowerOffLayoutFromHostedCabAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client);

    /// <summary>Commands a turnout a hosted cab named, through the owner's turnout authority.</summary>
    Task<PhysicalDispatchResult> CommandHostedTurnoutAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        string resourceId,
        TurnoutPosition position,
        CancellationToken cancellation = default);

    HostedCabProjectionResult CaptureHostedCabProjection(int virtualAddress);

    /// <summary>
    /// No owner builds a hosted catalog yet, so this reports the Unavailable catalog (empty lists,
    /// Unknown power), the same view a failing owner gives.
    /// </summary>
    WiThrottleHostedCatalog CaptureHostedCatalog() => WiThrottleHostedCatalog.Unavailable;
}
