/*
 * Checks the evidence for one timed calibration pass between two sensor inputs and derives a
 * locomotive speed measurement from it. NativeSensorCalibrationReceipt copies a transport
 * receipt's epoch, read sequence, timestamp and clock frequency into a strict JSON shape and
 * range-checks them. NativeSensorCalibrationPass.Create validates addresses, command, clock,
 * distance and baselines. It then asks NativeSensorCalibrationReducer.Reduce for the start and end
 * sequences, finds those transitions, and builds the measurement from their timestamp gap.
 * Validate rebuilds a pass from its stored fields through Create and requires record equality,
 * while QualifyEvent checks a single transition's receipt against the pass clock, start time and
 * baseline epoch.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// With Disallow, deserialization fails on any JSON property not declared here, and every
/// JsonRequired property must be present.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationReceipt(
    Guid InputEpoch,
    long ReadSequence,
    long Timestamp,
    long Frequency,
    DateTimeOffset ReceivedAtUtc)
{
    [JsonRequired]
    public Guid InputEpoch { get; init; } = InputEpoch;

    [JsonRequired]
    public long ReadSequence { get; init; } = ReadSequence;

    [JsonRequired]
    public long Timestamp { get; init; } = Timestamp;

    [JsonRequired]
    public long Frequency { get; init; } = Frequency;

    [JsonRequired]
    public DateTimeOffset ReceivedAtUtc { get; init; } = ReceivedAtUtc;

    /// <summary>
    /// A null receipt maps to null, and the transport receipt's TimestampFrequency becomes
    /// Frequency here.
    /// </summary>
    internal static NativeSensorCalibrationReceipt? From(SensorTransportReceipt? receipt) =>
        receipt is null
            ? null
            : new NativeSensorCalibrationReceipt(
                receipt.InputEpoch,
                receipt.ReadSequence,
                receipt.Timestamp,
                receipt.TimestampFrequency,
                receipt.ReceivedAtUtc);

    internal void Validate()
    {
        // The offset must be exactly zero, so 12:00+02:00 is rejected even though it names a valid
        // instant, and UtcTicks <= 0 excludes default(DateTimeOffset). Timestamp is not
        // range-checked here; QualifyEvent compares it with the pass start.
        if (
            InputEpoch == Guid.Empty
            || ReadSequence <= 0
            || Frequency <= 0
            || ReceivedAtUtc.Offset != TimeSpan.Zero
            || ReceivedAtUtc.UtcTicks <= 0
        )
        {
            throw new InvalidDataException("sensor_calibration_receipt_invalid");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationPass
{
    internal const int MaximumEvents = 256;

    /// <summary>
    /// The constructor assigns every value as given, with no checks; the rules are enforced only by
    /// Create and Validate.
    /// </summary>
    public NativeSensorCalibrationPass(
        Guid CaptureId,
        NativeSensorCalibrationAddress FirstAddress,
        NativeSensorCalibrationAddress SecondAddress,
        SensorReading FirstBaseline,
        SensorReading SecondBaseline,
        long StartedTimestamp,
        DateTimeOffset StartedAtUtc,
        long TimestampFrequency,
        bool StartAtFirst,
        double DistanceMm,
        NativeSensorCalibrationCommand Command,
        ImmutableArray<NativeSensorCalibrationTransition> Transitions,
        long StartSequence,
        long EndSequence,
        NativeLocomotiveSpeedMeasurement Measurement
    )
    {
        this.CaptureId = CaptureId;
        this.FirstAddress = FirstAddress;
        this.SecondAddress = SecondAddress;
        this.FirstBaseline = FirstBaseline;
        this.SecondBaseline = SecondBaseline;
        this.StartedTimestamp = StartedTimestamp;
        this.StartedAtUtc = StartedAtUtc;
        this.TimestampFrequency = TimestampFrequency;
        this.StartAtFirst = StartAtFirst;
        this.DistanceMm = DistanceMm;
        this.Command = Command;
        this.Transitions = Transitions;
        this.StartSequence = StartSequence;
        this.EndSequence = EndSequence;
        this.Measurement = Measurement;
    }

    [JsonRequired]
    public Guid CaptureId { get; init; }

    [JsonRequired]
    public NativeSensorCalibrationAddress FirstAddress { get; init; }

    [JsonRequired]
    public NativeSensorCalibrationAddress SecondAddress { get; init; }

    [JsonRequired]
    public SensorReading FirstBaseline { get; init; }

    [JsonRequired]
    public SensorReading SecondBaseline { get; init; }

    [JsonRequired]
    public long StartedTimestamp { get; init; }

    [JsonRequired]
    public DateTimeOffset StartedAtUtc { get; init; }

    [JsonRequired]
    public long TimestampFrequency { get; init; }

    [JsonRequired]
    public bool StartAtFirst { get; init; }

    [JsonRequired]
    public double DistanceMm { get; init; }

    [JsonRequired]
    public NativeSensorCalibrationCommand Command { get; init; }

    [JsonRequired]
    public ImmutableArray<NativeSensorCalibrationTransition> Transitions { get; init; }

    [JsonRequired]
    public long StartSequence { get; init; }

    [JsonRequired]
    public long EndSequence { get; init; }

    [JsonRequired]
    public NativeLocomotiveSpeedMeasurement Measurement { get; init; }

    internal static NativeSensorCalibrationPass Create(
        Guid captureId,
        NativeSensorCalibrationAddress firstAddress,
        NativeSensorCalibrationAddress secondAddress,
        SensorReading firstBaseline,
        SensorReading secondBaseline,
        long startedTimestamp,
        DateTimeOffset startedAtUtc,
        long timestampFrequency,
        bool startAtFirst,
        double distanceMm,
        NativeSensorCalibrationCommand command,
        ImmutableArray<NativeSensorCalibrationTransition> transitions,
        long startSequence,
        long endSequence
    )
    {
        // Nulls are rejected before the Validate calls below dereference these objects.
        ArgumentNullException.ThrowIfNull(firstAddress);
        ArgumentNullException.ThrowIfNull(secondAddress);
        ArgumentNullException.ThrowIfNull(command);
        firstAddress.Validate();
        secondAddress.Validate();
        command.Validate();
        // A pass needs two distinct addresses, so an address equal to the other one is rejected
        // together with an empty capture id.
        if (captureId == Guid.Empty || firstAddress.Equals(secondAddress))
        {
            throw new InvalidDataException("sensor_calibration_address_invalid");
        }
        if (timestampFrequency <= 0)
        {
            throw new InvalidDataException("sensor_calibration_clock_invalid");
        }
        if (startedAtUtc.Offset != TimeSpan.Zero || startedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("sensor_calibration_clock_invalid");
        }
        // This rejects NaN, infinities, zero and negative distances.
        if (!double.IsFinite(distanceMm) || distanceMm <= 0)
        {
            throw new InvalidDataException("sensor_calibration_distance_invalid");
        }
        // Each baseline must be a known, inactive reading with a non-empty input epoch. The
        // patterns bind the epochs only to test them, and the two epochs are not required to
        // match.
        if (
            firstBaseline is null
            || !firstBaseline.Known
            || firstBaseline.Active
            || firstBaseline.InputEpoch is not { } inputEpoch
            || inputEpoch == Guid.Empty
            || secondBaseline is null
            || !secondBaseline.Known
            || secondBaseline.Active
            || secondBaseline.InputEpoch is not { } secondEpoch
            || secondEpoch == Guid.Empty
        )
        {
            throw new InvalidDataException("sensor_calibration_baseline_unknown");
        }
        // The reducer's returned StartSequence and EndSequence decide which transitions bound the
        // timed interval.
        var reduction = NativeSensorCalibrationReducer.Reduce(
            transitions,
            firstAddress,
            secondAddress,
            firstBaseline,
            secondBaseline,
            timestampFrequency,
            startedTimestamp,
            startAtFirst,
            startSequence,
            endSequence
        );
        // In a linear scan, if two transitions share a sequence number, the later one wins.
        NativeSensorCalibrationTransition? startTransition = null;
        NativeSensorCalibrationTransition? endTransition = null;
        foreach (var transition in transitions)
        {
            if (transition.Sequence == reduction.StartSequence)
            {
                startTransition = transition;
            }
            if (transition.Sequence == reduction.EndSequence)
            {
                endTransition = transition;
            }
        }
        // The end transition must also be the last element, so the evidence cannot carry
        // transitions after timing ends. An empty array fails here through the null check before
        // transitions[^1] is read.
        if (
            startTransition is null
            || endTransition is null
            || transitions[^1].Sequence != reduction.EndSequence
        )
        {
            throw new InvalidDataException("sensor_calibration_sequence_invalid");
        }
        var startReceipt = startTransition.TransportReceipt!;
        var endReceipt = endTransition.TransportReceipt!;
        // When both ends come from the same input, its read sequence must strictly advance; for
        // different inputs only the timestamp order below applies.
        if (
            startTransition.Address.SameInput(endTransition.Address)
            && endReceipt.ReadSequence <= startReceipt.ReadSequence
        )
        {
            throw new InvalidDataException("sensor_calibration_receipt_unresolved");
        }
        // Equal timestamps are rejected, which keeps elapsed strictly positive before the
        // division.
        if (endReceipt.Timestamp <= startReceipt.Timestamp)
        {
            throw new InvalidDataException("sensor_calibration_receipt_unresolved");
        }
        // Subtracting as Int128 keeps the difference of two longs from overflowing. For example,
        // end 3,000,000, start 1,000,000 and frequency 1,000,000 give 2.0 seconds.
        var elapsed =
            (double)((Int128)endReceipt.Timestamp - startReceipt.Timestamp) / timestampFrequency;
        if (!double.IsFinite(elapsed) || elapsed <= 0)
        {
            throw new InvalidDataException("sensor_calibration_elapsed_invalid");
        }
        // The measurement is built from the command's speed step, the given distance in
        // millimetres and the elapsed seconds.
        var measurement = new NativeLocomotiveSpeedMeasurement(
            command.Command.SpeedStep!.Value,
            distanceMm,
            elapsed
        );
        // The measurement is stored alongside its inputs so that Validate can recompute it and
        // compare.
        return new NativeSensorCalibrationPass(
            captureId,
            firstAddress,
            secondAddress,
            firstBaseline,
            secondBaseline,
            startedTimestamp,
            startedAtUtc,
            timestampFrequency,
            startAtFirst,
            distanceMm,
            command,
            transitions,
            startSequence,
            endSequence,
            measurement
        );
    }

    /// <summary>
    /// Validate reruns Create on the stored fields, so any failing rule throws its own code.
    /// Transitions and the other inputs are passed back unchanged, so a mismatch here comes from a
    /// recomputed Measurement that differs from the stored one.
    /// </summary>
    internal void Validate()
    {
        if (
            Create(
                CaptureId,
                FirstAddress,
                SecondAddress,
                FirstBaseline,
                SecondBaseline,
                StartedTimestamp,
                StartedAtUtc,
                TimestampFrequency,
                StartAtFirst,
                DistanceMm,
                Command,
                Transitions,
                StartSequence,
                EndSequence
            ) != this
        )
        {
            throw new InvalidDataException("sensor_calibration_evidence_invalid");
        }
    }

    /// <summary>
    /// This checks one transition on its own: the receipt must be present and valid, share the pass
    /// clock frequency, not precede the start, belong to one of the two addresses, and carry that
    /// address's baseline epoch.
    /// </summary>
    internal static void QualifyEvent(
        NativeSensorCalibrationTransition transition,
        NativeSensorCalibrationAddress firstAddress,
        NativeSensorCalibrationAddress secondAddress,
        SensorReading firstBaseline,
        SensorReading secondBaseline,
        long frequency,
        long startedTimestamp
    )
    {
        ArgumentNullException.ThrowIfNull(transition);
        if (transition.TransportReceipt is null)
        {
            throw new InvalidDataException("sensor_calibration_receipt_missing");
        }
        var receipt = transition.TransportReceipt;
        receipt.Validate();
        // Ticks are only comparable with the pass clock when the frequencies are identical.
        if (receipt.Frequency != frequency)
        {
            throw new InvalidDataException("sensor_calibration_receipt_invalid");
        }
        // A receipt stamped exactly at the start timestamp is accepted; only earlier ones count as
        // stale.
        if (receipt.Timestamp < startedTimestamp)
        {
            throw new InvalidDataException("sensor_calibration_receipt_stale");
        }
        SensorReading expectedBaseline;
        // The address selects which baseline the epoch must match, and any third address is
        // rejected.
        if (transition.Address.Equals(firstAddress))
        {
            expectedBaseline = firstBaseline;
        }
        else if (transition.Address.Equals(secondAddress))
        {
            expectedBaseline = secondBaseline;
        }
        else
        {
            throw new InvalidDataException("sensor_calibration_address_invalid");
        }
        // The receipt epoch must equal the baseline's epoch and the After reading's epoch. The
        // Before reading is compared only when it is known, so an unknown Before with any epoch
        // passes.
        if (
            receipt.InputEpoch != expectedBaseline.InputEpoch
            || transition.After.InputEpoch != receipt.InputEpoch
            || (
                transition.Before.Known
                && transition.Before.InputEpoch != receipt.InputEpoch
            )
        )
        {
            throw new InvalidDataException("sensor_calibration_receipt_invalid");
        }
    }
}
