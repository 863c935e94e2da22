namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System;

/// <summary>
/// The push response.
/// </summary>
internal sealed record CloudPackageExportOutcome(
    Guid? JobId,
    int RetryAfterSeconds,
    string? ReasonCode,
    string? OperatorMessage);
