/*
 * Gives package acquisition its outside effects through one seam: requesting an export job,
 * polling its status, fetching and admitting the artifact, naming, progress reports, delays, a
 * cancellation flag and a clock.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal interface IPackageAcquisitionPort
{
    Task<PackageExportAnswer> RequestJobAsync(CancellationToken cancellationToken);

    Task<PackageStatusAnswer> ReadStatusAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>
    /// The fetch takes the expected byte size and SHA-256 digest along with the URL and
    /// destination, and reports bytes transferred through progress.
    /// </summary>
    Task<PackageArtifactAnswer> FetchArtifactAsync(
        string url, string destination, long sizeBytes, string sha256,
        Action<long> progress, CancellationToken cancellationToken);

    Task<string> AdmitAsync(string stagedPath, CancellationToken cancellationToken);

    Task NameAsync(CancellationToken cancellationToken);

    void Report(OrganizationAcquisitionStage stage, long transferred, long total);

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);

    bool IsCancelled { get; }

    TimeProvider Clock { get; }
}
