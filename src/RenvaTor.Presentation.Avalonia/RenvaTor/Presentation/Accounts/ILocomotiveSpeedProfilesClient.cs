/*
 * Reads, saves and selects locomotive speed profiles. Each of these three calls takes its own
 * request type and returns LocomotiveSpeedProfilesResult. A synchronous property exposes the
 * current account observation and organization files together as one named tuple.
 */
using System.Collections.Concurrent;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface ILocomotiveSpeedProfilesClient
{
    Task<LocomotiveSpeedProfilesResult> ReadLocomotiveSpeedProfilesAsync(
        ReadLocomotiveSpeedProfilesRequest request,
        CancellationToken cancellationToken = default);

    Task<LocomotiveSpeedProfilesResult> SaveLocomotiveSpeedProfileAsync(
        SaveLocomotiveSpeedProfileRequest request,
        CancellationToken cancellationToken = default);

    Task<LocomotiveSpeedProfilesResult> SelectLocomotiveSpeedProfileAsync(
        SelectLocomotiveSpeedProfileRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the read, save and select calls, this takes no cancellation token and no arguments.
    /// </summary>
    Task DrainLocomotiveSpeedProfilesAsync();

    (
        UserAccountObservation Account,
        OrganizationFilesSnapshot Files)
        CurrentSpeedProfileContext { get; }
}
