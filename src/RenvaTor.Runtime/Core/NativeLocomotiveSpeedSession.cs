/*
 * Holds the evidence from one sensor-timed speed calibration run and the acknowledged command
 * behind each pass, and checks that evidence before use. Every check throws InvalidDataException
 * with a short code. The evidence's Validate checks the run scope, the binding, the one-locomotive
 * formation, the detector pair, the clocks and the origin. It then checks each accepted pass
 * against the run's distance, detectors and decoder, and collects the distinct speed steps for
 * each direction. A direction must have either no passes or exactly three, and any direction with
 * passes is then handed to NativeLocomotiveSpeedCurves.RequireDirection. The overload that takes a
 * binding runs that full check and then compares the derived Forward and Reverse measurement
 * arrays with the ones supplied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>Command-intent acknowledgement for one pass.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationCommand(
    Guid AcknowledgementId,
    long ControlGeneration,
    NativeManualUnitCommand Command,
    DateTimeOffset AcknowledgedAtUtc)
{
    /// <summary>
    /// The positional parameters are declared again as properties so that JsonRequired applies to
    /// them. JSON that leaves out any of these members, or carries an unknown one, fails to
    /// deserialize.
    /// </summary>
    [JsonRequired] public Guid AcknowledgementId { get; init; } = AcknowledgementId;
    [JsonRequired] public long ControlGeneration { get; init; } = ControlGeneration;
    [JsonRequired] public NativeManualUnitCommand Command { get; init; } = Command;
    [JsonRequired] public DateTimeOffset AcknowledgedAtUtc { get; init; } = AcknowledgedAtUtc;

    /// <summary>
    /// The acknowledgement header is checked first: the id must be non-empty, the generation
    /// non-negative, and the timestamp must have a zero offset and positive ticks.
    /// </summary>
    internal void Validate()
    {
        if (AcknowledgementId == Guid.Empty ||
            ControlGeneration < 0 ||
            AcknowledgedAtUtc.Offset != TimeSpan.Zero ||
            AcknowledgedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("sensor_calibration_command_invalid");
        }
        // The null check on Command runs only after the header checks pass, so a bad header
        // reports the invalid code before a null command can raise ArgumentNullException.
        ArgumentNullException.ThrowIfNull(Command);
        // Only a speed-only command passes: the speed step must be set and between 2 and 128, the
        // direction must be set, and Function and On must both be unset. For example, speed step 1
        // or 129 is rejected.
        if (Command.LocomotiveId == Guid.Empty ||
            Command.ConnectionId == Guid.Empty ||
            Command.Address < 0 ||
            Command.SpeedStep is null or < 2 or > 128 ||
            Command.Forward is null || Command.Function is not null || Command.On is not null)
        {
            throw new InvalidDataException("sensor_calibration_command_invalid");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationEvidence(
    Guid RunId,
    NativeSessionScope Scope,
    Guid SessionId,
    Guid TrainId,
    Guid OperatorId,
    NativeLocomotiveSpeedBinding OriginalBinding,
    NativeDynamicCalibrationFormation OriginalFormation,
    NativeSensorCalibrationAddress FirstDetector,
    NativeSensorCalibrationAddress SecondDetector,
    double DistanceMm,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string Origin,
    ImmutableArray<NativeSensorCalibrationPass> AcceptedPasses)
{
    /// <summary>
    /// Validate compares Origin with this exact string and rejects any other value.
    /// </summary>
    internal const string HostTransportReceiptOrigin = "host-transport-receipt";
    /// <summary>
    /// Validate allows at most three distinct speed steps per direction and requires exactly three
    /// for any direction that has passes, so the six-pass total limit matches two full directions.
    /// </summary>
    internal const int MaximumPassesPerDirection = 3;
    internal const int MaximumAcceptedPasses = 6;

    [JsonRequired] public Guid RunId { get; init; } = RunId;
    [JsonRequired] public NativeSessionScope Scope { get; init; } = Scope;
    [JsonRequired] public Guid SessionId { get; init; } = SessionId;
    [JsonRequired] public Guid TrainId { get; init; } = TrainId;
    [JsonRequired] public Guid OperatorId { get; init; } = OperatorId;
    [JsonRequired] public NativeLocomotiveSpeedBinding OriginalBinding { get; init; } = OriginalBinding;
    [JsonRequired] public NativeDynamicCalibrationFormation OriginalFormation { get; init; } = OriginalFormation;
    [JsonRequired] public NativeSensorCalibrationAddress FirstDetector { get; init; } = FirstDetector;
    [JsonRequired] public NativeSensorCalibrationAddress SecondDetector { get; init; } = SecondDetector;
    [JsonRequired] public double DistanceMm { get; init; } = DistanceMm;
    [JsonRequired] public DateTimeOffset StartedAtUtc { get; init; } = StartedAtUtc;
    [JsonRequired] public DateTimeOffset CompletedAtUtc { get; init; } = CompletedAtUtc;
    [JsonRequired] public string Origin { get; init; } = Origin;
    [JsonRequired] public ImmutableArray<NativeSensorCalibrationPass> AcceptedPasses { get; init; } = AcceptedPasses;
    /// <summary>
    /// These lists are rebuilt from AcceptedPasses on every access. JsonIgnore keeps them out of
    /// the serialized form.
    /// </summary>
    [JsonIgnore] internal ImmutableArray<NativeLocomotiveSpeedMeasurement> Forward => Measurements(true);
    [JsonIgnore] internal ImmutableArray<NativeLocomotiveSpeedMeasurement> Reverse => Measurements(false);

    internal void Validate()
    {
        if (RunId == Guid.Empty || SessionId == Guid.Empty || TrainId == Guid.Empty || OperatorId == Guid.Empty)
            throw new InvalidDataException("sensor_calibration_scope_invalid");
        ArgumentNullException.ThrowIfNull(Scope);
        if (Scope.MountId == Guid.Empty || Scope.OrganizationId == Guid.Empty ||
            Scope.LayoutId == Guid.Empty || Scope.RuntimeId == Guid.Empty ||
            Scope.CatalogRevision < 0 || Scope.DefinitionRevision < 0)
        {
            throw new InvalidDataException("sensor_calibration_scope_invalid");
        }
        ArgumentNullException.ThrowIfNull(OriginalBinding);
        // The binding is validated against its own locomotive id. The formation checks below then
        // tie that id to the formation's single member.
        OriginalBinding.Validate(OriginalBinding.LocomotiveId);
        if (OriginalBinding.UnavailableReason is not null)
            throw new InvalidDataException("sensor_calibration_binding_unavailable");
        ArgumentNullException.ThrowIfNull(OriginalFormation);
        // IsDefault is tested before Length because reading Length on a default ImmutableArray
        // throws.
        if (OriginalFormation.Members.IsDefault ||
            OriginalFormation.Members.Length != 1 ||
            OriginalFormation.PoweredLocomotiveIds.IsDefault ||
            OriginalFormation.PoweredLocomotiveIds.Length != 1)
            throw new InvalidDataException("sensor_calibration_formation_invalid");
        var unit = OriginalFormation.Members[0];
        if (!unit.IsLocomotive || unit.RollingStockId != OriginalBinding.LocomotiveId ||
            OriginalFormation.PoweredLocomotiveIds[0] != unit.RollingStockId ||
            unit.DecoderAddress is null or < 0 || unit.ConnectionId is null || unit.ConnectionId == Guid.Empty)
        {
            throw new InvalidDataException("sensor_calibration_formation_invalid");
        }
        ArgumentNullException.ThrowIfNull(FirstDetector); ArgumentNullException.ThrowIfNull(SecondDetector);
        FirstDetector.Validate(); SecondDetector.Validate();
        // The two detectors must not be equal by Equals. A NaN or infinite distance fails
        // IsFinite, and zero or a negative distance is also rejected.
        if (FirstDetector.Equals(SecondDetector) || !double.IsFinite(DistanceMm) || DistanceMm <= 0)
            throw new InvalidDataException("sensor_calibration_distance_invalid");
        if (StartedAtUtc.Offset != TimeSpan.Zero || StartedAtUtc.UtcTicks <= 0 ||
            CompletedAtUtc.Offset != TimeSpan.Zero || CompletedAtUtc.UtcTicks <= 0 ||
            CompletedAtUtc < StartedAtUtc)
            throw new InvalidDataException("sensor_calibration_clock_invalid");
        if (Origin != HostTransportReceiptOrigin)
            throw new InvalidDataException("sensor_calibration_origin_invalid");
        // An empty pass list, or one with more than six passes, is rejected.
        if (AcceptedPasses.IsDefault || AcceptedPasses.Length is > MaximumAcceptedPasses or 0)
            throw new InvalidDataException("sensor_calibration_pass_limit");
        var forwardSteps = new HashSet<int>(); var reverseSteps = new HashSet<int>();
        foreach (var pass in AcceptedPasses)
        {
            ArgumentNullException.ThrowIfNull(pass); pass.Validate();
            // The distance comparison uses exact double equality, so each pass must carry the
            // run's distance value unchanged.
            if (pass.DistanceMm != DistanceMm || !pass.FirstAddress.Equals(FirstDetector) ||
                !pass.SecondAddress.Equals(SecondDetector))
                throw new InvalidDataException("sensor_calibration_evidence_invalid");
            var command = pass.Command.Command;
            if (command.LocomotiveId != unit.RollingStockId ||
                command.ConnectionId != unit.ConnectionId ||
                command.Address != unit.DecoderAddress)
                throw new InvalidDataException("sensor_calibration_command_invalid");
            // Any direction value other than true is counted in the reverse step set.
            var steps = command.Forward == true ? forwardSteps : reverseSteps;
            // Add returns false when a speed step repeats within the same direction, and a fourth
            // distinct step pushes the count past three. For example, forward steps 10, 40 and 80
            // are accepted, but another forward 40 or a forward 120 fails. The same step may still
            // appear once in each direction.
            if (command.SpeedStep is not { } step || !steps.Add(step) || steps.Count > MaximumPassesPerDirection)
                throw new InvalidDataException("sensor_calibration_duplicate_step");
        }
        if (forwardSteps.Count == 0 && reverseSteps.Count == 0)
            throw new InvalidDataException("sensor_calibration_direction_incomplete");
        // Each direction must be either absent or complete. Three forward passes with no reverse
        // passes are accepted, while two forward passes fail as incomplete.
        RequireComplete(forwardSteps.Count, Forward);
        RequireComplete(reverseSteps.Count, Reverse);
        if (!Forward.IsDefaultOrEmpty)
            NativeLocomotiveSpeedCurves.RequireDirection(Forward, OriginalBinding.ScaleRatio, false);
        if (!Reverse.IsDefaultOrEmpty)
            NativeLocomotiveSpeedCurves.RequireDirection(Reverse, OriginalBinding.ScaleRatio, false);
    }

    internal void Validate(
        NativeLocomotiveSpeedBinding binding,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> forward,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> reverse)
    {
        // The full self-check runs first, so a binding or measurement mismatch is reported only
        // for evidence that is valid on its own.
        ArgumentNullException.ThrowIfNull(binding); Validate();
        if (!OriginalBinding.Matches(binding)) throw new InvalidDataException("sensor_calibration_binding_mismatch");
        if (!Equal(Forward, forward) || !Equal(Reverse, reverse))
            throw new InvalidDataException("sensor_calibration_measurement_mismatch");
    }

    /// <summary>
    /// Passes are filtered on the nullable direction flag and sorted by ascending speed step. This
    /// fixes the order that Equal compares, whatever the order of AcceptedPasses.
    /// </summary>
    private ImmutableArray<NativeLocomotiveSpeedMeasurement> Measurements(bool forward) =>
        AcceptedPasses.IsDefaultOrEmpty ? [] :
        AcceptedPasses.Where(row => row.Command.Command.Forward == forward)
            .OrderBy(row => row.Command.Command.SpeedStep).Select(row => row.Measurement).ToImmutableArray();

    /// <summary>
    /// The count of distinct steps and the length of the derived list must both be three. When the
    /// count is zero, the derived list must be empty, or the evidence is rejected as invalid.
    /// </summary>
    private static void RequireComplete(int count, ImmutableArray<NativeLocomotiveSpeedMeasurement> measurements)
    {
        if (count == 0) { if (!measurements.IsDefaultOrEmpty) throw new InvalidDataException("sensor_calibration_evidence_invalid"); return; }
        if (count != MaximumPassesPerDirection || measurements.Length != MaximumPassesPerDirection)
            throw new InvalidDataException("sensor_calibration_direction_incomplete");
    }

    /// <summary>
    /// A default array and an empty array count as equal. Otherwise the two lists are compared
    /// element by element, in order, using the measurement type's equality.
    /// </summary>
    private static bool Equal(
        ImmutableArray<NativeLocomotiveSpeedMeasurement> left,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> right) =>
        left.IsDefaultOrEmpty ? right.IsDefaultOrEmpty :
        !right.IsDefaultOrEmpty && left.SequenceEqual(right);
}
