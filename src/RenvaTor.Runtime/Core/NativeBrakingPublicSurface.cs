/*
 * Immutable records describe one braking run: the acknowledged unit command, the load evidence,
 * the marked physical reference and the observed rest point. Each record is read and written
 * through System.Text.Json. Each has a Validate method that throws InvalidDataException with a
 * fixed code when its data breaks the rules. Deserialization does not call Validate, so code that
 * loads a record must call it before trusting the values.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Unknown JSON members make deserialization fail. Because every property is JsonRequired, a
/// missing member also fails.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeBrakingUnitReceipt
{
    public NativeBrakingUnitReceipt(
        Guid AcknowledgementId,
        long ControlGeneration,
        NativeManualUnitCommand Command,
        DateTimeOffset AcknowledgedAtUtc,
        bool StateConfirmed,
        bool AlreadySatisfied)
    {
        this.AcknowledgementId = AcknowledgementId;
        this.ControlGeneration = ControlGeneration;
        this.Command = Command;
        this.AcknowledgedAtUtc = AcknowledgedAtUtc;
        this.StateConfirmed = StateConfirmed;
        this.AlreadySatisfied = AlreadySatisfied;
    }

    [JsonRequired] public Guid AcknowledgementId { get; init; }
    [JsonRequired] public long ControlGeneration { get; init; }
    [JsonRequired] public NativeManualUnitCommand Command { get; init; } = null!;
    [JsonRequired] public DateTimeOffset AcknowledgedAtUtc { get; init; }
    [JsonRequired] public bool StateConfirmed { get; init; }
    [JsonRequired] public bool AlreadySatisfied { get; init; }

    /// <summary>
    /// Builds a receipt only from a fully accepted control result. Every unit must be accepted with
    /// a certain effect, there must be no stop rows, and the given unit must appear among the
    /// aggregate's units. The result is then passed through Validate, so both sets of rules apply.
    /// </summary>
    internal static NativeBrakingUnitReceipt FromAcknowledged(
        NativeManualControlResult aggregate,
        NativeManualUnitResult unit,
        Guid acknowledgementId,
        long controlGeneration,
        DateTimeOffset acknowledgedAtUtc,
        bool running)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        ArgumentNullException.ThrowIfNull(unit);
        if (!aggregate.Accepted || aggregate.EffectUncertain
            || aggregate.Units.IsDefaultOrEmpty
            || !aggregate.Stops.IsDefaultOrEmpty
            || aggregate.Units.Any(row => !row.Result.Accepted || row.Result.EffectUncertain)
            || !aggregate.Units.Contains(unit))
        {
            throw new InvalidDataException("native_braking_command_invalid");
        }
        // A stop command whose target state already held when it was sent is refused. Validate
        // enforces the same rule for deserialized receipts.
        if (!running && unit.AlreadySatisfied)
        {
            throw new InvalidDataException("native_braking_command_invalid");
        }
        var receipt = new NativeBrakingUnitReceipt(acknowledgementId, controlGeneration,
            unit.Command,
            acknowledgedAtUtc, unit.StateConfirmed, unit.AlreadySatisfied);
        receipt.Validate(running);
        return receipt;
    }

    /// <summary>
    /// The running flag selects the rule set. A running receipt needs a speed step from 2 to 128. A
    /// stop receipt needs step 0 and must not be already satisfied. For example, step 0 with
    /// running true fails, and so does step 1 in either mode.
    /// </summary>
    internal void Validate(bool running)
    {
        // The timestamp must carry a zero offset and a tick count above zero. The same time rules
        // appear in the other records below.
        if (AcknowledgementId == Guid.Empty || ControlGeneration < 0
            || AcknowledgedAtUtc.Offset != TimeSpan.Zero || AcknowledgedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("native_braking_command_invalid");
        }
        ArgumentNullException.ThrowIfNull(Command);
        // The command must be a pure speed command. It needs a direction, and its function and
        // on/off fields must be null. Step 1 is excluded outright.
        if (Command.LocomotiveId == Guid.Empty || Command.ConnectionId == Guid.Empty
            || Command.Address < 0 || Command.Forward is null || Command.Function is not null
            || Command.On is not null || Command.SpeedStep == 1)
        {
            throw new InvalidDataException("native_braking_command_invalid");
        }
        if (running)
        {
            if (Command.SpeedStep is not (>= 2 and <= 128))
            {
                throw new InvalidDataException("native_braking_command_invalid");
            }
        }
        else if (Command.SpeedStep != 0 || AlreadySatisfied)
        {
            throw new InvalidDataException("native_braking_command_invalid");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeBrakingLoadEvidence
{
    internal const string UnknownOrigin = "unknown";
    internal const string OperatorEnteredOrigin = "operator-entered";

    public NativeBrakingLoadEvidence(long? TotalMassGrams, string Origin)
    {
        this.TotalMassGrams = TotalMassGrams;
        this.Origin = Origin;
    }

    [JsonRequired] public long? TotalMassGrams { get; init; }
    [JsonRequired] public string Origin { get; init; } = null!;

    /// <summary>
    /// The origin sets which mass is allowed. With "unknown" the mass must be null. Otherwise the
    /// origin must be "operator-entered" and the mass must be positive. For example, ("unknown",
    /// 500) fails, ("operator-entered", null) fails, and ("operator-entered", 0) fails.
    /// </summary>
    internal void Validate()
    {
        // The || terms belong only to the false branch of the conditional. The unknown-origin case
        // therefore checks nothing but the null mass.
        if (Origin == UnknownOrigin ? TotalMassGrams is not null
            : Origin != OperatorEnteredOrigin
            || TotalMassGrams is null or <= 0)
        {
            throw new InvalidDataException("native_braking_load_invalid");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeBrakingPhysicalReference
{
    internal const string OperatorMarkedServiceRequestOrigin = "operator-marked-service-request";

    public NativeBrakingPhysicalReference(
        string Grade,
        string ZoneKey,
        ImmutableArray<Guid> EdgeIds,
        ImmutableArray<Guid> NodeIds,
        Guid SourceLayoutId,
        string Label,
        string Origin,
        DateTimeOffset TriggeredAtUtc)
    {
        this.Grade = Grade;
        this.ZoneKey = ZoneKey;
        this.EdgeIds = EdgeIds;
        this.NodeIds = NodeIds;
        this.SourceLayoutId = SourceLayoutId;
        this.Label = Label;
        this.Origin = Origin;
        this.TriggeredAtUtc = TriggeredAtUtc;
    }

    [JsonRequired] public string Grade { get; init; } = null!;
    [JsonRequired] public string ZoneKey { get; init; } = null!;
    [JsonRequired] public ImmutableArray<Guid> EdgeIds { get; init; }
    [JsonRequired] public ImmutableArray<Guid> NodeIds { get; init; }
    [JsonRequired] public Guid SourceLayoutId { get; init; }
    [JsonRequired] public string Label { get; init; } = null!;
    [JsonRequired] public string Origin { get; init; } = null!;
    [JsonRequired] public DateTimeOffset TriggeredAtUtc { get; init; }

    /// <summary>
    /// The layout id is checked against the caller's expected layout, and an empty id is refused
    /// even if the expected one is also empty. A bad timestamp reports a clock code, while every
    /// other failure reports the reference code.
    /// </summary>
    internal void Validate(Guid expectedLayoutId)
    {
        if (SourceLayoutId == Guid.Empty || SourceLayoutId != expectedLayoutId)
        {
            throw new InvalidDataException("native_braking_reference_invalid");
        }
        if (Origin != OperatorMarkedServiceRequestOrigin)
        {
            throw new InvalidDataException("native_braking_reference_invalid");
        }
        // The label must already be trimmed, hold 1 to 100 characters and contain no control
        // characters. " A" and an empty string both fail.
        if (Label is null || Label != Label.Trim() || Label.Length is 0 or > 100
            || Label.Any(char.IsControl))
        {
            throw new InvalidDataException("native_braking_reference_invalid");
        }
        if (TriggeredAtUtc.Offset != TimeSpan.Zero || TriggeredAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("native_braking_clock_invalid");
        }
        // A default node array is refused before the path check runs. The node count is capped at
        // 128, the same limit passed to MatchesRetained for the grade, zone, edge and node match.
        if (NodeIds.IsDefault || NodeIds.Length > 128 || !NativeCalibrationGradePath.MatchesRetained(
                Grade, ZoneKey, EdgeIds, NodeIds, 128))
        {
            throw new InvalidDataException("native_braking_reference_invalid");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeBrakingRestObservation
{
    internal const string OperatorObservedOrigin = "operator-observed";

    public NativeBrakingRestObservation(
        double DistanceFromReferenceMm,
        DateTimeOffset ObservedAtUtc,
        string Origin)
    {
        this.DistanceFromReferenceMm = DistanceFromReferenceMm;
        this.ObservedAtUtc = ObservedAtUtc;
        this.Origin = Origin;
    }

    [JsonRequired] public double DistanceFromReferenceMm { get; init; }
    [JsonRequired] public DateTimeOffset ObservedAtUtc { get; init; }
    [JsonRequired] public string Origin { get; init; } = null!;

    /// <summary>
    /// The distance from the reference must be finite and strictly positive, so 0, negative values,
    /// NaN and infinity all fail. A bad timestamp reports the clock code rather than the rest code.
    /// </summary>
    internal void Validate()
    {
        if (!double.IsFinite(DistanceFromReferenceMm) || DistanceFromReferenceMm <= 0)
        {
            throw new InvalidDataException("native_braking_rest_invalid");
        }
        if (ObservedAtUtc.Offset != TimeSpan.Zero || ObservedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("native_braking_clock_invalid");
        }
        if (Origin != OperatorObservedOrigin)
        {
            throw new InvalidDataException("native_braking_rest_invalid");
        }
    }
}
