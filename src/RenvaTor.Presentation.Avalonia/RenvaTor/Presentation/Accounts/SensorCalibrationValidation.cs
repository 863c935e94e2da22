/*
 * Checks that sensor calibration requests are well formed and that a calibration result plausibly
 * answers the request sent to a given path. The `ValidRequest` overloads gate each of the six
 * request kinds. `Matches` first checks the result's own shape through `ValidSnapshot`. It then
 * resolves the path and intent into one typed request through `TypedRequest` and applies that
 * kind's expectations: an echoed scope, a revision that moves forward, a status, or the saved
 * library row. Detector rules and protocol normalization are shared by request checks and result
 * checks, and the methods shown keep no state.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SensorCalibrationValidation
{
    /// <summary>
    /// Inclusive bounds on a snapshot's scale ratio, applied in `ValidSnapshot`.
    /// </summary>
    private const double MinimumScaleRatio = 1;
    private const double MaximumScaleRatio = 1_000_000;
    private const string HostTransportReceiptOrigin = "host-transport-receipt";

    /// <summary>
    /// A begin request must name all startup identities, carry a positive finite distance and give
    /// two valid, distinct detectors. The startup must leave rolling stock, output connection,
    /// train, current block and occupied blocks unset; the train comes from `request.TrainId`
    /// instead.
    /// </summary>
    public static bool ValidRequest(BeginSensorCalibrationRequest request)
    {
        if (request is null || request.Startup is null || request.FirstDetector is null
            || request.SecondDetector is null)
        {
            return false;
        }

        PhysicalStartupRequest startup = request.Startup;
        // `ExpectedSessionId` is nullable, and the pattern rejects null before the empty check.
        // `OccupiedBlockIds` passes both when default and when empty.
        if (startup.MountId == Guid.Empty || startup.LayoutId == Guid.Empty
            || startup.ExpectedRuntimeId == Guid.Empty
            || startup.ExpectedSessionId is not { } expectedSession || expectedSession == Guid.Empty
            || startup.ExpectedCatalogRevision < 0 || startup.ExpectedDefinitionRevision < 0
            || request.RunId == Guid.Empty || request.TrainId == Guid.Empty
            || !double.IsFinite(request.DistanceMm) || request.DistanceMm <= 0
            || startup.RollingStockId is not null || startup.OutputConnectionId is not null
            || startup.TrainId is not null || startup.CurrentBlockId is not null
            || !startup.OccupiedBlockIds.IsDefaultOrEmpty)
        {
            return false;
        }

        return ValidDetector(request.FirstDetector) && ValidDetector(request.SecondDetector)
            && !SameDetector(request.FirstDetector, request.SecondDetector);
    }

    /// <summary>
    /// Arm, finish and cancel refer to a run that already exists, so their expected revision is at
    /// least 1, the revision a successful begin reports. Read carries no revision at all.
    /// </summary>
    public static bool ValidRequest(ArmSensorCalibrationRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;
    public static bool ValidRequest(ReadSensorCalibrationRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.RunId != Guid.Empty;
    public static bool ValidRequest(FinishSensorCalibrationRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;
    public static bool ValidRequest(CancelSensorCalibrationRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;
    /// <summary>
    /// Save's revisions may be 0 because they refer to the catalog and library, not the run.
    /// </summary>
    public static bool ValidRequest(SaveSensorCalibrationRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedCatalogRevision >= 0 && request.ExpectedLibraryRevision >= 0
        && ValidName(request.Name);

    /// <summary>
    /// The path and intent must resolve to exactly one valid typed request, and the result must be
    /// well shaped on its own. Failures are then accepted once they are tied to the right run, or
    /// when they carry no calibration at all. Successes must show the state change expected for
    /// their kind.
    /// </summary>
    public static bool Matches(SensorCalibrationResult result, string path, object intent)
    {
        if (!ValidSnapshot(result) || !TypedRequest(path, intent,
            out BeginSensorCalibrationRequest? begin,
            out ArmSensorCalibrationRequest? arm,
            out ReadSensorCalibrationRequest? read,
            out FinishSensorCalibrationRequest? finish,
            out CancelSensorCalibrationRequest? cancel,
            out SaveSensorCalibrationRequest? save))
        {
            return false;
        }

        SensorCalibrationSnapshot? calibration = result.Calibration;
        if (calibration is null)
        {
            // A missing calibration is acceptable only on failure; a successful result must carry
            // one.
            return !result.Success;
        }
        if (begin is not null)
        {
            return MatchesBegin(result, calibration, begin);
        }

        // `TypedRequest` sets exactly one output on success. When begin is null, one of the other
        // five is set, so the `save!` fallbacks are reached only when save holds the request.
        if (!SameRun(calibration,
            arm?.MountId ?? read?.MountId ?? finish?.MountId ?? cancel?.MountId ?? save!.MountId,
            arm?.RunId ?? read?.RunId ?? finish?.RunId ?? cancel?.RunId ?? save!.RunId))
        {
            return false;
        }
        if (!result.Success)
        {
            // A failure whose mount and run match is accepted without checking revision or status.
            return true;
        }
        if (arm is not null)
        {
            // Arm must move the revision strictly forward. For example, expected 3 accepts
            // revision 4 but rejects 3.
            return Monotonic(calibration.Revision, arm.ExpectedRevision);
        }
        if (read is not null)
        {
            // A successful read returns the calibration alone, with no profile library attached.
            return result.Profiles is null;
        }
        if (finish is not null)
        {
            // Unlike arm and cancel, finish accepts a revision equal to the expected one, as long
            // as the run reports finished.
            return calibration.Finished && finish.ExpectedRevision != long.MaxValue
                && calibration.Revision >= finish.ExpectedRevision;
        }
        if (cancel is not null)
        {
            return Monotonic(calibration.Revision, cancel.ExpectedRevision)
                && calibration.Status == "cancelled"
                && calibration.Reason == "sensor_calibration_cancelled";
        }
        // Every other kind has returned by now, so save is the one left.
        return MatchesSave(result, calibration, save!);
    }

    /// <summary>
    /// A result's own shape: a success carries no error and a failure a known reason; the account
    /// and files are present; a calibration, when present, names a run with a non-negative revision,
    /// a status, a known reason or none, two distinct valid detectors, a finite positive distance, a
    /// scale ratio within bounds, a UTC start no later than its completion, and accepted passes
    /// that are valid at its distance with no decoder step taken twice in one direction.
    /// </summary>
    private static bool ValidSnapshot(SensorCalibrationResult result)
    {
        // A success must have a null error message, and a failure must have one drawn from
        // `KnownReason`.
        if (result is null || result.Account is null || result.Files is null ||
            (result.Success ? result.ErrorMessage is not null : result.ErrorMessage is null || !KnownReason(result.ErrorMessage)))
        {
            return false;
        }
        if (result.Calibration is not { } calibration)
        {
            return true;
        }
        // The final `Distinct` count catches a step repeated in one direction. For example, passes
        // (10, forward), (10, forward), (20, reverse) give 2 distinct pairs against a length of 3,
        // so the snapshot fails.
        return calibration.Scope is not null && calibration.RunId != Guid.Empty && calibration.Revision >= 0 &&
            !string.IsNullOrEmpty(calibration.Status) &&
            (string.IsNullOrEmpty(calibration.Reason) || KnownReason(calibration.Reason)) &&
            calibration.FirstDetector is not null && calibration.SecondDetector is not null &&
            ValidDetector(calibration.FirstDetector) && ValidDetector(calibration.SecondDetector) &&
            !SameDetector(calibration.FirstDetector, calibration.SecondDetector) &&
            double.IsFinite(calibration.DistanceMm) && calibration.DistanceMm > 0 &&
            calibration.ScaleRatio is >= MinimumScaleRatio and <= MaximumScaleRatio &&
            calibration.StartedAtUtc.Offset == TimeSpan.Zero &&
            (calibration.CompletedAtUtc is not { } completed ||
                completed.Offset == TimeSpan.Zero && completed >= calibration.StartedAtUtc) &&
            !calibration.AcceptedPasses.IsDefault &&
            calibration.AcceptedPasses.All(pass => ValidPass(pass, calibration.DistanceMm)) &&
            calibration.AcceptedPasses.Select(pass => (pass.DecoderSpeedStep, pass.DecoderForward)).Distinct().Count() ==
                calibration.AcceptedPasses.Length;
    }

    /// <summary>
    /// An exact, case-sensitive match against a fixed set of reason codes. It checks both
    /// `ErrorMessage` and a calibration's `Reason`.
    /// </summary>
    public static bool KnownReason(string reason) => reason is
        "sensor_calibration_address_invalid"
        or "sensor_calibration_command_changed"
        or "sensor_calibration_command_invalid"
        or "sensor_calibration_control_changed"
        or "sensor_calibration_elapsed_invalid"
        or "sensor_calibration_payload_invalid"
        or "sensor_calibration_receipt_invalid"
        or "sensor_calibration_receipt_missing"
        or "sensor_calibration_request_invalid"
        or "sensor_calibration_authority_changed"
        or "sensor_calibration_formation_invalid"
        or "sensor_calibration_revision_conflict"
        or "sensor_calibration_baseline_unknown"
        or "sensor_calibration_binding_mismatch"
        or "sensor_calibration_distance_invalid"
        or "sensor_calibration_evidence_invalid"
        or "sensor_calibration_sequence_invalid"
        or "sensor_calibration_binding_unavailable"
        or "sensor_calibration_command_unavailable"
        or "sensor_calibration_cancelled"
        or "physical_startup_unavailable"
        or "sensor_calibration_capacity"
        or "sensor_calibration_finished"
        or "sensor_calibration_released"
        or "sensor_calibration_capture_failed"
        or "sensor_calibration_detector_order"
        or "sensor_calibration_duplicate_step"
        or "sensor_calibration_events_invalid"
        or "sensor_calibration_origin_invalid"
        or "sensor_calibration_clock_invalid"
        or "sensor_calibration_event_invalid"
        or "sensor_calibration_receipt_stale"
        or "sensor_calibration_scope_invalid"
        or "sensor_calibration_sequence_lost"
        or "sensor_calibration_direction_incomplete"
        or "sensor_calibration_measurement_mismatch"
        or "sensor_calibration_not_finished"
        or "sensor_calibration_other_train"
        or "sensor_calibration_run_missing"
        or "sensor_calibration_pass_limit"
        or "sensor_calibration_pending"
        or "sensor_calibration_receipt_unresolved"
        or "sensor_calibration_timestamp_backward"
        or "sensor_calibration_stop"
        or "sensor_capture_disposed"
        or "sensor_capture_overflow"
        or "physical_startup_changed"
        or "sensor_input_tenure_lost";

    /// <summary>
    /// The path must match one endpoint exactly, with case and slashes as written. The intent must
    /// be that endpoint's request type and pass its `ValidRequest`, so a valid arm request posted
    /// to the read path fails.
    /// </summary>
    private static bool TypedRequest(
        string path,
        object intent,
        out BeginSensorCalibrationRequest? begin,
        out ArmSensorCalibrationRequest? arm,
        out ReadSensorCalibrationRequest? read,
        out FinishSensorCalibrationRequest? finish,
        out CancelSensorCalibrationRequest? cancel,
        out SaveSensorCalibrationRequest? save)
    {
        // Every output is cleared first, so a false return leaves all six null and a true return
        // leaves exactly one set.
        begin = null;
        arm = null;
        read = null;
        finish = null;
        cancel = null;
        save = null;
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/begin"
            && intent is BeginSensorCalibrationRequest requestedBegin
            && ValidRequest(requestedBegin))
        {
            begin = requestedBegin;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/arm"
            && intent is ArmSensorCalibrationRequest requestedArm && ValidRequest(requestedArm))
        {
            arm = requestedArm;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/read"
            && intent is ReadSensorCalibrationRequest requestedRead && ValidRequest(requestedRead))
        {
            read = requestedRead;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/finish"
            && intent is FinishSensorCalibrationRequest requestedFinish
            && ValidRequest(requestedFinish))
        {
            finish = requestedFinish;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/cancel"
            && intent is CancelSensorCalibrationRequest requestedCancel
            && ValidRequest(requestedCancel))
        {
            cancel = requestedCancel;
            return true;
        }
        if (path == "/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/save"
            && intent is SaveSensorCalibrationRequest requestedSave
            && ValidRequest(requestedSave))
        {
            save = requestedSave;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The calibration must echo the run, the startup's expected scope, the train, both detectors
    /// in the same order, and the distance. Distance uses exact `Equals`, so 1000.0 against
    /// 1000.0000001 fails.
    /// </summary>
    private static bool MatchesBegin(
        SensorCalibrationResult result,
        SensorCalibrationSnapshot calibration,
        BeginSensorCalibrationRequest request)
    {
        PhysicalStartupRequest startup = request.Startup;
        if (calibration.RunId != request.RunId
            || calibration.Scope.MountId != startup.MountId
            || calibration.Scope.LayoutId != startup.LayoutId
            || calibration.Scope.CatalogRevision != startup.ExpectedCatalogRevision
            || calibration.Scope.DefinitionRevision != startup.ExpectedDefinitionRevision
            || calibration.Scope.RuntimeId != startup.ExpectedRuntimeId
            || calibration.Scope.SessionId != startup.ExpectedSessionId
            || calibration.Scope.TrainId != request.TrainId
            || !SameDetector(calibration.FirstDetector, request.FirstDetector)
            || !SameDetector(calibration.SecondDetector, request.SecondDetector)
            || !calibration.DistanceMm.Equals(request.DistanceMm))
        {
            return false;
        }
        // A failure that echoes the request is accepted. A success must describe a fresh run:
        // revision 1, status "prepared", no flags set, no passes, and no profile library.
        return !result.Success
            || result.Profiles is null && calibration.Revision == 1
                && calibration.Status == "prepared" && !calibration.Finished
                && !calibration.Retained && !calibration.Saved && !calibration.Pending
                && !calibration.StartObserved && calibration.AcceptedPasses.IsEmpty;
    }

    private static bool MatchesSave(
        SensorCalibrationResult result,
        SensorCalibrationSnapshot calibration,
        SaveSensorCalibrationRequest request)
    {
        // The long.MaxValue guards keep the following +1 checks from overflowing. With expected
        // catalog revision 5, the library must report 6. The library must also be the first
        // unfiltered page and select the calibrated locomotive. It must contain a variant keyed by
        // the run id that carries the request name, the account's user and the calibration's
        // timings.
        if (!calibration.Saved || !calibration.Finished || result.Profiles is not { } library
            || request.ExpectedCatalogRevision == long.MaxValue
            || request.ExpectedLibraryRevision == long.MaxValue
            || library.MountId != request.MountId || library.Offset != 0 || library.Filter is not null
            || library.CatalogRevision != request.ExpectedCatalogRevision + 1
            || library.LibraryRevision != request.ExpectedLibraryRevision + 1
            || library.SelectedLocomotive?.LocomotiveId != calibration.Scope.LocomotiveId
            || !library.Variants.Any(row => row.VariantId == request.RunId
                && row.Name == request.Name && row.OperatorId == result.Account.UserId
                && row.RecordedAtUtc == calibration.CompletedAtUtc
                && row.ScaleRatio.Equals(calibration.ScaleRatio)
                && row.MetadataDigest == calibration.MetadataDigest
                && row.Forward.SequenceEqual(Timings(calibration.AcceptedPasses, true))
                && row.Reverse.SequenceEqual(Timings(calibration.AcceptedPasses, false))))
        {
            return false;
        }
        // `Matches` has already returned on failure, so `result.Success` is true here. The
        // library's own shape is left to `LocomotiveSpeedProfilesValidation.ValidSnapshot`,
        // wrapped with the same account, files and error.
        return LocomotiveSpeedProfilesValidation.ValidSnapshot(
            new LocomotiveSpeedProfilesResult(result.Success, result.Account, result.Files,
                library, result.ErrorMessage));
    }

    /// <summary>
    /// Keeps one direction and sorts it by step. Forward passes at steps 40 and 10 yield [10, 40],
    /// the order the saved variant rows are compared in.
    /// </summary>
    private static ImmutableArray<LocomotiveSpeedTiming> Timings(
        ImmutableArray<SensorCalibrationPass> passes, bool forward) =>
        [.. passes.Where(row => row.DecoderForward == forward)
            .OrderBy(row => row.DecoderSpeedStep)
            .Select(row => new LocomotiveSpeedTiming(row.DecoderSpeedStep, row.DistanceMm,
                row.ElapsedSeconds))];
    private static bool SameRun(SensorCalibrationSnapshot calibration, Guid mountId, Guid runId) =>
        calibration.Scope.MountId == mountId && calibration.RunId == runId;
    /// <summary>
    /// The revision must be strictly greater than expected, and an expected revision of
    /// long.MaxValue is rejected.
    /// </summary>
    private static bool Monotonic(long revision, long expected) =>
        expected != long.MaxValue && revision > expected;

    /// <summary>
    /// Leading or trailing whitespace fails the `Trim` equality, so " Fast" is rejected. Length
    /// counts UTF-16 units, from 1 to 100, and any control character is rejected.
    /// </summary>
    private static bool ValidName(string? name) =>
        name is not null && name == name.Trim() && name.Length is > 0 and <= 100
        && !name.Any(char.IsControl);

    /// <summary>
    /// A detector takes one of two forms. Without a protocol, it needs a non-negative numeric
    /// address and no node or symbolic address. With a protocol, it needs no numeric address, two
    /// valid segments and a recognized protocol name.
    /// </summary>
    private static bool ValidDetector(SensorCalibrationDetector detector)
    {
        if (detector.ConnectionId == Guid.Empty)
        {
            return false;
        }
        if (detector.Protocol is null)
        {
            return detector.NumericAddress is { } numeric and >= 0 && detector.NodeId is null
                && detector.SymbolicAddress is null;
        }
        return detector.NumericAddress is null && ValidSegment(detector.NodeId)
            && ValidSegment(detector.SymbolicAddress)
            && NormalizeProtocol(detector.Protocol) is not null;
    }

    /// <summary>
    /// Connections must match first. Protocols compare after normalization, so "mqtt" equals
    /// "MQTT", but node and symbolic addresses compare case-sensitively. Callers validate both
    /// detectors first, so both protocols normalize to non-null.
    /// </summary>
    private static bool SameDetector(
        SensorCalibrationDetector left, SensorCalibrationDetector right)
    {
        if (left.ConnectionId != right.ConnectionId)
        {
            return false;
        }
        if (left.Protocol is null)
        {
            return right.Protocol is null && left.NumericAddress == right.NumericAddress;
        }
        return right.Protocol is not null && NormalizeProtocol(left.Protocol) == NormalizeProtocol(right.Protocol)
            && left.NodeId == right.NodeId && left.SymbolicAddress == right.SymbolicAddress;
    }

    /// <summary>
    /// Matching is case-insensitive through `ToUpperInvariant`. For example, "json-ws" becomes
    /// "JSON-WS" and then "JsonWebSocket". Null or unrecognized names yield null.
    /// </summary>
    private static string? NormalizeProtocol(string? value) => value?.ToUpperInvariant() switch
    {
        "MQTT" => "Mqtt",
        "JSONWEBSOCKET" or "JSON-WS" => "JsonWebSocket",
        "BINARYSERIAL" or "BINARY-SERIAL" => "BinarySerial",
        _ => null
    };

    /// <summary>
    /// Allows 1 to 32 characters of letters, digits, '-' or '_'. `char.IsLetterOrDigit` accepts
    /// Unicode letters, not only ASCII.
    /// </summary>
    private static bool ValidSegment(string? value) =>
        value is { Length: > 0 and <= 32 }
        && value.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// A pass needs a capture id, a decoder step from 2 to 128, and a distance exactly equal to the
    /// calibration's. Its elapsed time must be finite and positive.
    /// </summary>
    private static bool ValidPass(SensorCalibrationPass? pass, double distanceMm) =>
        pass is not null && pass.CaptureId != Guid.Empty
        && pass.DecoderSpeedStep is >= 2 and <= 128 && pass.DistanceMm.Equals(distanceMm)
        && double.IsFinite(pass.ElapsedSeconds)
        && pass.ElapsedSeconds > 0;
}
