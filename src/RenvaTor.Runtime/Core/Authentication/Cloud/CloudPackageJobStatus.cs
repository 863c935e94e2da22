/*
 * Holds a decoded package export job status and sorts its State string into active, ready, failed
 * or superseded.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System;

/// <summary>
/// A Cloud status response for a package export job.
/// </summary>
internal sealed record CloudPackageJobStatus(
    string State,
    string? Sha256,
    long? SizeBytes,
    string? Url,
    DateTimeOffset? ExpiresAt,
    string? ReasonCode,
    string? OperatorMessage,
    int RetryAfterSeconds)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so an unlisted State makes all four checks false.
    /// </summary>
    internal bool IsActive => State is "queued" or "deriving" or "packaging" or "signing";

    internal bool IsReady => State == "ready";

    internal bool IsFailed => State == "failed";

    internal bool IsSuperseded => State == "superseded";

    /// <summary>
    /// Prints "-" for missing values and leaves out Sha256, Url, ExpiresAt and OperatorMessage.
    /// </summary>
    public override string ToString() =>
        $"CloudPackageJobStatus {{ State = {State}, SizeBytes = {SizeBytes?.ToString() ?? "-"}, " +
        $"ReasonCode = {ReasonCode ?? "-"}, RetryAfterSeconds = {RetryAfterSeconds} }}";
}
