
/*
 * Declares immutable records that hold the results of cloud account operations; most pair an
 * outcome flag with optional reason text, which is null when omitted.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed record CloudDemoRailroad(
    bool Success,
    string Outcome,
    Guid? LayoutId,
    string Name,
    string? Reason = null,
    string? OperatorMessage = null);

/// <summary>
/// Has no outcome flag; it holds a nullable receipt and an optional refusal that defaults to null.
/// </summary>
internal sealed record CloudDesktopTrainSyncReceipt(
    DesktopTrainSyncReceipt? Receipt,
    DesktopTrainSyncRefusal? Refusal = null);

internal sealed record CloudDriverUsageReceipt(
    bool Accepted,
    int ConfigurationInserted,
    int UsageInserted,
    string? Reason = null);

internal sealed record CloudInstallMilestoneReceipt(
    bool Success,
    bool Recorded,
    string? Reason = null,
    string? OperatorMessage = null);

/// <summary>
/// The rotation time is nullable.
/// </summary>
internal sealed record CloudMeshPairingRotation(
    bool Rotated,
    DateTimeOffset? RotatedAtUtc,
    string? Reason = null);

internal sealed record CloudMeshRegistryReceipt(
    bool Success,
    bool Recorded,
    string? Reason = null,
    string? OperatorMessage = null);
