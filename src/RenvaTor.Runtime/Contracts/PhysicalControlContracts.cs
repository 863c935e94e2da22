/*
 * Defines the wire contract for physical train control: the endpoint paths, size and range limits,
 * status strings, validators for requests, function roles and restricted reports, and the position
 * and receipt records. ValidRequest first checks the fields shared by every path, including the
 * embedded startup scope, and only then applies the requirements of the given path. IsSafety and
 * IsPositive sort paths into stopping and acting groups, and read belongs to neither.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Offset and facing are measured along the given edge; the block fields are optional init-only
/// extras.
/// </summary>
public sealed record PhysicalControlPosition(
    Guid EdgeId, double OffsetMm, bool FacingIncreasing,
    string Source, DateTimeOffset UpdatedAtUtc)
{
    public Guid? BlockId { get; init; }
    public Guid? BlockEntryEdgeId { get; init; }
    public bool AwaitingBlockEntry { get; init; }
}

public static class PhysicalControlProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-control/read";
    public const string ClaimTrainPath = "/api/v1/organization-files/physical-control/claim-train";
    public const string ReportRestrictedPath = "/api/v1/organization-files/physical-control/report-restricted";
    public const string DrivePath = "/api/v1/organization-files/physical-control/drive";
    public const string FunctionPath = "/api/v1/organization-files/physical-control/function";
    public const string StopTrainPath = "/api/v1/organization-files/physical-control/stop-train";
    public const string StopAllPath = "/api/v1/organization-files/physical-control/stop-all";
    public const string EndPath = "/api/v1/organization-files/physical-control/end";
    public const int MaximumRequestBytes = 4096;
    public const int MaximumResponseBytes = 512 * 1024;
    public const int MaximumCatalogEntries = 500;
    /// <summary>
    /// Inclusive upper bound: ValidRequest accepts speed steps 0 through 128.
    /// </summary>
    public const int MaximumSpeedStep = 128;
    /// <summary>
    /// Inclusive upper bound on function numbers, so 0 through 28 pass.
    /// </summary>
    public const int MaximumFunction = 28;
    public const string SafetyStopServiceStatus = "safety-stop-service";
    public const string SafetyStopEmergencyStatus = "safety-stop-emergency";
    public const string BrakingConsistChangedNote = "measured-braking-consist-changed";

    /// <summary>
    /// Exact, case-sensitive comparison against the two safety-stop strings.
    /// </summary>
    public static bool IsSafetyStopStatus(string status) =>
        status == SafetyStopServiceStatus || status == SafetyStopEmergencyStatus;

    /// <summary>
    /// Stop-train, stop-all and end form the safety group, while read is in neither group.
    /// </summary>
    public static bool IsSafety(string path) =>
        path == StopTrainPath || path == StopAllPath || path == EndPath;

    public static bool IsPositive(string path) =>
        path == ClaimTrainPath || path == DrivePath || path == FunctionPath ||
        path == ReportRestrictedPath;

    /// <summary>
    /// A control request rides on a startup scope with a session and suits its path: read,
    /// stop-all and end may act on no train; every other path names a train; drive needs a speed step
    /// (0..MaximumSpeedStep), function a function number (0..MaximumFunction), report-restricted
    /// the report. Ids that are given are never empty and an offset is finite and not negative.
    /// </summary>
    public static bool ValidRequest(PhysicalControlRequest? request, string path)
    {
        // The startup scope must carry a session id and is always checked against the startup read
        // path, whatever the control path is. A null SpeedStep or Function does not match the
        // range patterns, so absence passes here and is enforced per path below.
        if (request?.Startup is not { ExpectedSessionId: not null } startup ||
            !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") ||
            request.TrainId == Guid.Empty || request.EngineerJobId == Guid.Empty ||
            request.HostlerJobId == Guid.Empty || request.EdgeId == Guid.Empty ||
            request.BlockId == Guid.Empty || request.BlockEntryEdgeId == Guid.Empty ||
            request.OffsetMm is { } offset && (!double.IsFinite(offset) || offset < 0) ||
            request.SpeedStep is < 0 or > MaximumSpeedStep || request.Function is < 0 or > MaximumFunction ||
            request.EngineerAssignmentGeneration < 0 || request.HostlerAssignmentGeneration < 0)
            return false;
        // These three paths are accepted without a train id.
        if (path == ReadPath || path == StopAllPath || path == EndPath) return true;
        // && binds tighter than ||, so the request fails if the path is in none of the positive,
        // safety or lap groups, or if it names no train.
        if (!IsPositive(path) && !IsSafety(path) && !TrainLapProtocol.IsPhysicalPath(path) ||
            request.TrainId is null)
            return false;
        // The default arm covers claim-train, stop-train and the lap paths, which need only the
        // train id.
        return path switch
        {
            DrivePath => request.SpeedStep is not null,
            FunctionPath => request.Function is not null,
            ReportRestrictedPath => request.RestrictedReport is not null,
            _ => true,
        };
    }

    /// <summary>
    /// Returns the text after the last slash, so DrivePath yields "drive"; a string with no slash
    /// comes back whole because -1 + 1 is 0.
    /// </summary>
    public static string Action(string path) => path[(path.LastIndexOf('/') + 1)..];

    public const int MaximumFunctionDecoderCars = 64;
    public const int MaximumFunctionRoleLength = 256;

    /// <summary>
    /// Needs 1 to 256 characters, not all whitespace, with no control characters.
    /// </summary>
    public static bool ValidFunctionRole(string? role) =>
        role is { Length: > 0 and <= MaximumFunctionRoleLength } &&
        role.Trim().Length > 0 &&
        !role.Any(char.IsControl);

    private static bool NoRole(PhysicalControlRequest value) => value.FunctionRole is null;

    /// <summary>
    /// The revision must lie strictly between 0 and long.MaxValue. Visible-clearance needs a finite
    /// distance above 0 and at most 100,000,000 mm, while the other three kinds need both the
    /// distance and the target train to be null.
    /// </summary>
    public static bool ValidRestrictedReport(PhysicalRestrictedReport? report) =>
        report is not null && report.EncounterId != Guid.Empty &&
        report.ExpectedRevision is > 0 and < long.MaxValue &&
        report.TargetTrainId != Guid.Empty &&
        (
        (report.Kind is "visible-clearance" &&
         report.VisibleDistanceMm is { } distance and > 0 and <= 100_000_000d &&
         double.IsFinite(distance)) ||
        (report.Kind is "stopped-here" or "renew-passed-stop" or "revoke" &&
         report.VisibleDistanceMm is null &&
         report.TargetTrainId is null));
}

public sealed record PhysicalControlReceipt(
    Guid CommandId, string Action, Guid OperatorId, Guid? TrainId,
    int? RequestedSpeedStep, int? AppliedSpeedStep, bool? Forward,
    int? Function, bool? FunctionOn, string? Status, string? Reason)
{
    public PhysicalRestrictedReport? RestrictedReport { get; init; }
    /// <summary>
    /// With this attribute a null value is left out of the serialized receipt, whereas
    /// RestrictedReport has no attribute and is written even when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? EngineerJobId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EngineerAssignmentGeneration { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HostlerJobId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? HostlerAssignmentGeneration { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DeviceId { get; init; }
}
