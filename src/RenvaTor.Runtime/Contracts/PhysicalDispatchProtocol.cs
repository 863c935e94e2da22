/*
 * Defines the contract for physical-dispatch commands: endpoint paths, size limits, request
 * validation, and the request and receipt records serialized with System.Text.Json. ValidRequest
 * checks the embedded startup request, the train id and the expected revision, then hands off to
 * ValidDispatchPath. ValidDispatchPath applies per-path rules about which of ResourceId, TrainId,
 * Position, ManualReport, Symbol and Reason may be present. IsMutation separates state-changing
 * paths from the read path, and Action reduces a path to its last segment.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public static class PhysicalDispatchProtocol
{
    /// <summary>
    /// ReadPath is the only path that ValidRequest accepts with ExpectedRevision 0, and IsMutation
    /// leaves it out.
    /// </summary>
    public const string ReadPath = "/api/v1/organization-files/physical-dispatch/read";
    public const string BeginPath = "/api/v1/organization-files/physical-dispatch/begin";
    public const string RoutePath = "/api/v1/organization-files/physical-dispatch/route";
    public const string ReleaseRoutePath = "/api/v1/organization-files/physical-dispatch/release-route";
    public const string TurnoutPath = "/api/v1/organization-files/physical-dispatch/turnout";
    public const string HoldSignalPath = "/api/v1/organization-files/physical-dispatch/hold-signal";
    public const string ReleaseSignalPath = "/api/v1/organization-files/physical-dispatch/release-signal";
    public const string AttestTurnoutPath = "/api/v1/organization-files/physical-dispatch/attest-turnout";
    public const string TurnoutOutputIncomplete = "turnout_output_incomplete";
    public const string ControlPath = "/api/v1/organization-files/physical-dispatch/control";
    public const string TrainSymbolPath = "/api/v1/organization-files/physical-dispatch/train-symbol";
    public const int MaximumResources = 500;
    public const int MaximumRequests = 128;
    public const int MaximumReports = 256;
    public const int MaximumOccupancyObservations = 4096;
    /// <summary>
    /// ValidEvidence uses this as its cap, counted in UTF-16 chars.
    /// </summary>
    public const int MaximumEvidenceLength = 240;
    public const int MaximumRequestBytes = 4096;
    public const int MaximumResponseBytes = 1572864;

    /// <summary>
    /// Several mutation paths here have no named constant. ReadPath is absent, so this returns
    /// false for it and for any unknown path.
    /// </summary>
    public static bool IsMutation(string path) => path is BeginPath or RoutePath or ReleaseRoutePath or
        "/api/v1/organization-files/physical-dispatch/signal-aspect" or
        "/api/v1/organization-files/physical-dispatch/flagman-reset" or
        TurnoutPath or ControlPath or HoldSignalPath or ReleaseSignalPath or AttestTurnoutPath or
        "/api/v1/organization-files/physical-dispatch/block-end-lock" or TrainSymbolPath or
        "/api/v1/organization-files/physical-dispatch/block-end-unlock" or
        "/api/v1/organization-files/physical-dispatch/dark-block-clear" or
        "/api/v1/organization-files/physical-dispatch/clearance" or
        "/api/v1/organization-files/physical-dispatch/release-clearance";

    /// <summary>
    /// Returns the text after the last slash, so TurnoutPath gives "turnout". A string with no
    /// slash comes back whole, because LastIndexOf returns -1 and the slice then starts at 0.
    /// </summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];
    public static bool ValidIdentity(string? value, bool turnout = false)
    {
        if (value is null) return false;
        // Turnout identities may carry a trailing "/2", which is stripped before parsing, so
        // "<36-char guid>/2" validates like the bare guid.
        if (turnout && value.EndsWith("/2", StringComparison.Ordinal)) value = value[..^2];
        // Only two forms pass: 32 hex digits (format N) or the 36-char hyphenated form (format D).
        // Braces, parentheses and any other length are rejected before parsing.
        if ((value.Length != 32 && value.Length != 36) ||
            !Guid.TryParseExact(value, value.Length == 36 ? "D" : "N", out var parsed))
        {
            return false;
        }
        // The all-zero Guid parses but is refused.
        return parsed != Guid.Empty;
    }
    /// <summary>
    /// Evidence must be 1 to 240 chars and must equal its trimmed form, so it has no leading or
    /// trailing whitespace. It may hold no control chars or surrogates, so characters outside the
    /// Basic Multilingual Plane are refused.
    /// </summary>
    public static bool ValidEvidence(string? value) => value is
    {
        Length: > 0 and <= MaximumEvidenceLength
    } && value == value.Trim() && !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));

    /// <summary>
    /// Startup must exist with a session id, and QuickStart is allowed only on BeginPath. The
    /// startup is then checked with QuickStart cleared, against the startup read path. TrainId may
    /// be null but not the empty Guid. ReadPath needs revision 0, and every other path needs 1 or
    /// more, excluding long.MaxValue.
    /// </summary>
    public static bool ValidRequest(
        PhysicalDispatchRequest? value,
        string path) =>
        value?.Startup is { ExpectedSessionId: not null } startup &&
        (!startup.QuickStart || path == BeginPath) &&
        PhysicalStartupProtocol.ValidRequest(startup with { QuickStart = false },
            "/api/v1/organization-files/physical-startup/read") &&
        value.TrainId != Guid.Empty &&
        (path == ReadPath ? value.ExpectedRevision == 0 :
            value.ExpectedRevision is >= 1 and not long.MaxValue) &&
        ValidDispatchPath(value, path);

    private static bool ValidDispatchPath(PhysicalDispatchRequest value, string path)
    {
        // Train-symbol requests need the hyphenated 36-char resource id, no train, position or
        // report, and a symbol that TrainSymbolProtocol accepts. This branch returns before the
        // Reason check below.
        if (path == TrainSymbolPath)
        {
            return ValidIdentity(value.ResourceId)
                && value.ResourceId!.Length == 36
                && value.TrainId is null
                && value.Position is null
                && value.ManualReport is null
                && TrainSymbolProtocol.IsValid(value.Symbol);
        }

        // Outside the train-symbol path, any Symbol fails the request.
        if (value.Symbol is not null) return false;

        // A non-null Reason is allowed only on block-end-lock and dark-block-clear, and only if
        // that path's validator accepts it. A null Reason passes here for every path.
        if (value.Reason is not null &&
            !(path == "/api/v1/organization-files/physical-dispatch/block-end-lock" &&
            BlockEndLockProtocol.ValidReason(value.Reason)) &&
            !(path == "/api/v1/organization-files/physical-dispatch/dark-block-clear" &&
            DarkBlockClearProtocol.ValidReason(value.Reason)))
        {
            return false;
        }

        // Read and begin carry no target fields at all.
        if (path is ReadPath or BeginPath)
        {
            return value.ResourceId is null && value.TrainId is null &&
                value.Position is null && value.ManualReport is null;
        }

        // Every remaining path needs a valid ResourceId, and only the turnout and attest-turnout
        // paths accept the "/2" suffix.
        if (!ValidIdentity(value.ResourceId, path is TurnoutPath or AttestTurnoutPath)) return false;

        // Each path whitelists its fields, and RoutePath is the only case that leaves TrainId
        // unchecked. Attesting a turnout needs Normal or Reverse plus a manual report with a
        // non-empty RequestId and valid evidence. Clearance checks both ResourceId and Position as
        // dispatcher nodes. Any unlisted path fails.
        return path switch
        {
            RoutePath => value.Position is null && value.ManualReport is null,
            ReleaseRoutePath
                or HoldSignalPath
                or ReleaseSignalPath
                => value.TrainId is null && value.Position is null && value.ManualReport is null,
            TurnoutPath => value.TrainId is null &&
                ThreeWayTurnoutProtocol.IsCommandPosition(value.Position) && value.ManualReport is null,
            AttestTurnoutPath => value.TrainId is null &&
                value.Position is "Normal" or "Reverse" &&
                value.ManualReport is { } attestationReport &&
                attestationReport.RequestId != Guid.Empty &&
                ValidEvidence(attestationReport.Evidence),
            ControlPath => value.TrainId is null &&
                PanelControlObservation.ValidPosition(value.Position) && value.ManualReport is null,
            "/api/v1/organization-files/physical-dispatch/signal-aspect" => value.TrainId is null &&
                SignalAspectProtocol.ValidAspect(value.Position) && value.ManualReport is null,
            "/api/v1/organization-files/physical-dispatch/block-end-lock" or
                "/api/v1/organization-files/physical-dispatch/block-end-unlock" =>
                value.TrainId is null &&
                BlockEndLockProtocol.ParsePosition(value.Position) is not null && value.ManualReport is null,
            "/api/v1/organization-files/physical-dispatch/dark-block-clear" =>
                value.TrainId is null &&
                value.Position is null && value.ManualReport is null,
            "/api/v1/organization-files/physical-dispatch/flagman-reset" =>
                value.TrainId is null && value.Position is null && value.ManualReport is null,
            "/api/v1/organization-files/physical-dispatch/clearance" =>
                value.TrainId is null && value.ManualReport is null &&
                DispatcherClearanceProtocol.ValidNode(value.ResourceId) &&
                DispatcherClearanceProtocol.ValidNode(value.Position),
            "/api/v1/organization-files/physical-dispatch/release-clearance" =>
                value.TrainId is null && value.Position is null && value.ManualReport is null,
            _ => false
        };
    }
}

/// <summary>
/// The result of a dispatch command. Its three optional properties below are left out of the JSON
/// when null.
/// </summary>
public sealed record PhysicalDispatchReceipt(
    Guid CommandId,
    string Action,
    Guid OperatorId,
    string ResourceId,
    Guid? TrainId,
    string? Position,
    Guid? RequestId,
    string? Evidence,
    long? ReportSequence,
    string Status,
    string? Reason)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PhysicalTurnoutRuleObservation? TurnoutRules { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HostedClientId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HostedGrantId { get; init; }
}

/// <summary>
/// ExpectedRevision defaults to 0, which only ReadPath accepts. Symbol and Reason are init-only
/// extras that are omitted from JSON when null. ValidDispatchPath rejects a Symbol on every path
/// except train-symbol, and rejects a Reason on every path except block-end-lock and
/// dark-block-clear, other than on train-symbol, which returns before that check.
/// </summary>
public sealed record PhysicalDispatchRequest(
    PhysicalStartupRequest Startup,
    long ExpectedRevision = 0,
    string? ResourceId = null,
    Guid? TrainId = null,
    string? Position = null,
    PhysicalManualSwitchReportIntent? ManualReport = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Symbol { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}
