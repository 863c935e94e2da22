using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Small shared pieces the payload readers and the client call: reason tokens, closed-shape
/// bounds, and the failure results the hardware and file calls answer with.
/// </summary>
internal sealed partial class UserAccountHttpTransport
{
    internal const int MaximumOrganizationRows = 4096;
    // Bounds on the automation and operations excerpts a simulation or physical reply may carry.
    internal const int AutomationMaximumExcerpt = 64;
    internal const int AutomationMaximumDecisions = 256;
    internal const int AutomationMaximumTreeExcerpt = 512;
    internal const int PhysicalOperationsMaximumJsonDepth = 16;
    // Bounds on the allowed-action list of one job row and on one action name.
    internal const int MaximumAllowedActionsPerJob = 32;
    internal const int MaximumActionLength = 64;

    /// <summary>
    /// 1 to 120 characters of lowercase ASCII letters, digits or underscores: "auth_required"
    /// passes, "Auth-Required" and text with spaces fail.
    /// </summary>
    internal static bool IsBoundedReasonToken(string? reason) =>
        reason is { Length: > 0 and <= 120 } &&
        reason.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>Null stays null; a reason that is not a bounded token reads as account_payload_invalid.</summary>
    internal static string? SafeReason(string? reason) =>
        reason is null ? null : IsBoundedReasonToken(reason) ? reason : "account_payload_invalid";

    internal static string? SafeDetectionReason(string? reason) => SafeReason(reason);

    private static bool Finite(double? value) => value is null || double.IsFinite(value.Value) && value >= 0;

    private static bool KnownMeasurementReason(string? reason) =>
        IsBoundedReasonToken(reason) &&
        (reason!.StartsWith("organization_measurement_", StringComparison.Ordinal) ||
         reason.StartsWith("track_measurements_", StringComparison.Ordinal));

    private static bool KnownHardwareConnectionsReason(string? reason) =>
        IsBoundedReasonToken(reason) &&
        reason!.StartsWith("organization_hardware_connections_", StringComparison.Ordinal);

    private static bool KnownLocomotiveSpeedProfileReason(string? reason) =>
        IsBoundedReasonToken(reason) &&
        reason!.StartsWith("native_speed_profile_", StringComparison.Ordinal);

    private static bool KnownSensorCalibrationReason(string? reason) =>
        IsBoundedReasonToken(reason) &&
        reason!.StartsWith("sensor_calibration_", StringComparison.Ordinal);

    /// <summary>An absent or null operatingStyle reads as null; otherwise a known style name.</summary>
    private static bool OperatingStyle(JsonElement entry, out string? operatingStyle)
    {
        operatingStyle = null;
        if (!entry.TryGetProperty("operatingStyle", out var value) || value.ValueKind == JsonValueKind.Null)
            return true;
        if (value.ValueKind != JsonValueKind.String) return false;
        operatingStyle = value.GetString();
        return operatingStyle is { Length: > 0 and <= 64 } && IsBoundedReasonToken(operatingStyle);
    }

    /// <summary>An absent simulationOnly reads as false; otherwise it must be a boolean.</summary>
    private static bool SimulationOnly(JsonElement entry, out bool simulationOnly)
    {
        simulationOnly = false;
        if (!entry.TryGetProperty("simulationOnly", out var value)) return true;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        simulationOnly = value.GetBoolean();
        return true;
    }

    /// <summary>
    /// An import names an existing-looking absolute .rspkg path of at most 4096 characters with no
    /// control characters, against a catalog revision that is not negative.
    /// </summary>
    internal static bool IsValidImportRequest(string? sourcePath, long? expectedCatalogRevision) =>
        sourcePath is { Length: > 0 and <= 4096 } &&
        !sourcePath.Any(char.IsControl) &&
        Path.IsPathFullyQualified(sourcePath) &&
        expectedCatalogRevision is >= 0;

    /// <summary>
    /// A shape check that found a fault: the fault is traced and the reply is rejected.
    /// </summary>
    internal static bool RefusedCheck(string check, string fault)
    {
        RuntimeDiagnostics.Trace($"payload check {check} refused: {fault}");
        return true;
    }

    private static UserAccountSnapshot FailedAccount(string reason) =>
        new(UserAccountStatus.Indeterminate, null, null, null, reason, false);

    internal static SensorCalibrationResult SensorCalibrationFailure(string reason) =>
        new(false, FailedAccount(reason), OrganizationFilesSnapshot.Empty, null, null, reason);

    internal static TrackMeasurementsResult MeasurementsFailure(string reason) =>
        new(false, FailedAccount(reason), OrganizationFilesSnapshot.Empty, null, reason);

    internal static LocomotiveSpeedProfilesResult LocomotiveSpeedProfilesFailure(string reason) =>
        new(false, FailedAccount(reason), OrganizationFilesSnapshot.Empty, null, reason);

    internal static HardwareConnectionsResult HardwareConnectionsFailure(string reason) =>
        new(false, FailedAccount(reason), OrganizationFilesSnapshot.Empty, null, reason);

    internal static LocoNetInventoryResult LocoNetInventoryFailure(string reason) =>
        new(false, false, null, reason);

    internal static HardwareDetectionResult HardwareDetectionFailure(string reason) =>
        new(false, HardwareDetectionSnapshot.Empty, reason);

    internal static HardwareLearnResult HardwareLearnFailure(string reason) =>
        new(false, false, HardwareLearnSessionSnapshot.Empty, reason);

    internal static HardwareLearnStoreResult HardwareLearnStoreFailure(string reason) =>
        new(false, false, null, reason);

    internal static HardwareLearnUnplacedResult HardwareLearnUnplacedFailure(string reason) =>
        new(false, ImmutableArray<HardwareLearnUnplacedObject>.Empty, reason);

    internal static HardwareLearnRosterResult HardwareLearnRosterFailure(string reason) =>
        new(false, ImmutableArray<HardwareLearnRosterItem>.Empty, reason);

    /// <summary>
    /// Dispatcher (or ground-coordinator) staffing: at most 64 candidate personas with distinct,
    /// non-empty ids and names of 1 to 240 characters, an assignment (when held) naming a persona
    /// and a generation that is not negative, and a bounded reason token.
    /// </summary>
    internal static bool ValidDispatcherStaffing(SimulationDispatcherStaffing? staffing) =>
        staffing is not null && !staffing.Candidates.IsDefault && staffing.Candidates.Length <= 64 &&
        staffing.Candidates.All(candidate => candidate is not null && candidate.PersonaId != Guid.Empty &&
            candidate.Name is { Length: > 0 and <= 240 } && candidate.TemplateId != Guid.Empty) &&
        staffing.Candidates.Select(candidate => candidate.PersonaId).Distinct().Count() == staffing.Candidates.Length &&
        (staffing.Assignment is null ||
         staffing.Assignment.PersonaId != Guid.Empty && staffing.Assignment.Generation >= 0) &&
        (staffing.Reason is null || IsBoundedReasonToken(staffing.Reason));
}
