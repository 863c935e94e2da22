/*
 * Immutable result records that carry the outcomes of cloud calls. Each pairs a success flag or
 * outcome value with optional organization, layout or receipt data and a failure reason, and some
 * add a message meant for the operator.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed record InstallRegistrationResult(
    bool Registered,
    Guid? OrganizationId,
    string? Reason)
{
    /// <summary>
    /// OperatorMessage sits outside the positional parameters, so callers set it with an object
    /// initializer.
    /// </summary>
    public string? OperatorMessage { get; init; }
}

internal sealed record CloudLayoutsResult(
    bool Success,
    Guid? OrganizationId,
    ImmutableArray<CloudLayoutRow> Layouts,
    string? Reason);

internal sealed record DemoRailroadAnswer(
    bool Success,
    Guid? OrganizationId,
    string Outcome,
    Guid? LayoutId,
    string? Reason = null,
    string? OperatorMessage = null);

internal sealed record DesktopTrainSyncUploadAnswer(
    DesktopTrainSyncUploadOutcome Outcome,
    DesktopTrainSyncReceipt? Receipt = null,
    string? Reason = null,
    string? OperatorMessage = null);

/// <summary>
/// The inserted counts default to zero, so failure answers can leave them out.
/// </summary>
internal sealed record DriverUsageUploadAnswer(
    DriverUsageUploadOutcome Outcome,
    string? Reason = null,
    int ConfigurationInserted = 0,
    int UsageInserted = 0);
