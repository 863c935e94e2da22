/*
 * Replays detector transitions in order, checking each row against the tracked reading of its
 * detector, which starts from a known clear baseline. It records the sequences at which the start
 * detector, and then the end detector, first went from clear to occupied. Any broken rule throws
 * InvalidDataException with a reason code. Examples are a sequence gap, a timestamp or receipt
 * that moves backward, a row that doesn't match the tracked state, the end seen before the start,
 * or a row after the end. Optional expected sequences and requireComplete let a caller pin the
 * results and demand that both edges were seen.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Replays an ordered, bounded list of detector transitions against both
/// baselines and derives where the start and end detector were first occupied.
/// </summary>
internal static class NativeSensorCalibrationReducer
{
    /// <summary>
    /// Any list longer than this is rejected as a whole.
    /// </summary>
    private const int MaxTransitions = 256;

    internal static Result Reduce(
        ImmutableArray<NativeSensorCalibrationTransition> transitions,
        NativeSensorCalibrationAddress firstAddress,
        NativeSensorCalibrationAddress secondAddress,
        SensorReading firstBaseline,
        SensorReading secondBaseline,
        long timestampFrequency,
        long startedTimestamp,
        bool startAtFirst,
        long? expectedStartSequence = null,
        long? expectedEndSequence = null,
        bool requireComplete = false)
    {
        ArgumentNullException.ThrowIfNull(firstAddress);
        ArgumentNullException.ThrowIfNull(secondAddress);
        firstAddress.Validate();
        secondAddress.Validate();
        // Start and end must be distinct detectors, or their edges could not be told apart.
        if (firstAddress.Equals(secondAddress))
        {
            throw new InvalidDataException("sensor_calibration_address_invalid");
        }
        if (timestampFrequency <= 0)
        {
            throw new InvalidDataException("sensor_calibration_clock_invalid");
        }
        if (!IsKnownClearBaseline(firstBaseline) || !IsKnownClearBaseline(secondBaseline))
        {
            throw new InvalidDataException("sensor_calibration_baseline_unknown");
        }
        // A default ImmutableArray is rejected, whereas an empty one passes unless requireComplete
        // is set.
        if (transitions.IsDefault || transitions.Length > MaxTransitions)
        {
            throw new InvalidDataException("sensor_calibration_events_invalid");
        }
        if (requireComplete && transitions.Length == 0)
        {
            throw new InvalidDataException("sensor_calibration_events_invalid");
        }

        // When startAtFirst is false, the second address is the detector expected to be occupied
        // first.
        var startAddress = startAtFirst ? firstAddress : secondAddress;
        var endAddress = startAtFirst ? secondAddress : firstAddress;
        var firstCurrent = firstBaseline;
        var secondCurrent = secondBaseline;
        NativeSensorCalibrationTransition? previous = null;
        // Sequences must begin at 1 and rise by exactly one: 1,2,3 passes, but a list starting at
        // 2 or jumping from 2 to 4 throws sequence_lost.
        long nextSequence = 1;
        long? startSequence = null;
        long? endSequence = null;

        foreach (var row in transitions)
        {
            ArgumentNullException.ThrowIfNull(row);
            row.Validate();
            if (row.Sequence != nextSequence)
            {
                throw new InvalidDataException("sensor_calibration_sequence_lost");
            }
            nextSequence++;
            NativeSensorCalibrationPass.QualifyEvent(
                row,
                firstAddress,
                secondAddress,
                firstBaseline,
                secondBaseline,
                timestampFrequency,
                startedTimestamp);
            if (previous is not null)
            {
                // Equal timestamps are allowed and only strictly earlier ones fail.
                if (row.Timestamp < previous.Timestamp)
                {
                    throw new InvalidDataException("sensor_calibration_timestamp_backward");
                }
                QualifyReceiptChronology(previous, row);
            }

            // The tracked reading is the After of the last row for this detector, or its baseline
            // if no row has come yet, and any address not equal to firstAddress is tracked as the
            // second.
            var current = row.Address.Equals(firstAddress) ? firstCurrent : secondCurrent;
            if (row.Before != current)
            {
                throw new InvalidDataException("sensor_calibration_event_invalid");
            }
            // Each row must be a real edge between known states within the tracked input epoch, so
            // a repeated state or an epoch change fails.
            if (!row.Before.Known
                || !row.After.Known
                || row.Before.Active == row.After.Active
                || row.After.InputEpoch != current.InputEpoch)
            {
                throw new InvalidDataException("sensor_calibration_event_invalid");
            }
            if (row.Address.Equals(firstAddress))
            {
                firstCurrent = row.After;
            }
            else
            {
                secondCurrent = row.After;
            }

            // Only clear-to-occupied edges mark positions, and clearing edges just update the
            // tracked state.
            if (row.IsKnownClearToOccupied())
            {
                if (row.Address.Equals(startAddress))
                {
                    // ??= keeps the first occupation of the start detector, so later reoccupations
                    // don't move it.
                    startSequence ??= row.Sequence;
                }
                else if (row.Address.Equals(endAddress))
                {
                    // An end edge before any start edge, or a second end edge, is an order error.
                    if (!startSequence.HasValue)
                    {
                        throw new InvalidDataException("sensor_calibration_detector_order");
                    }
                    if (endSequence.HasValue)
                    {
                        throw new InvalidDataException("sensor_calibration_detector_order");
                    }
                    endSequence = row.Sequence;
                }
            }
            previous = row;
            // After the end edge, any further row throws, so the end must be the last row: with
            // start at 2 and end at 5, a row 6 fails here.
            if (endSequence.HasValue && row.Sequence != endSequence)
            {
                throw new InvalidDataException("sensor_calibration_sequence_invalid");
            }
        }

        if (endSequence.HasValue && transitions[transitions.Length - 1].Sequence != endSequence)
        {
            throw new InvalidDataException("sensor_calibration_sequence_invalid");
        }
        // A given expectation also fails when nothing was seen, because null compared with 3
        // counts as unequal.
        if (expectedStartSequence.HasValue && startSequence != expectedStartSequence)
        {
            throw new InvalidDataException("sensor_calibration_sequence_invalid");
        }
        if (expectedEndSequence.HasValue && endSequence != expectedEndSequence)
        {
            throw new InvalidDataException("sensor_calibration_sequence_invalid");
        }
        if (requireComplete && (!startSequence.HasValue || !endSequence.HasValue))
        {
            throw new InvalidDataException("sensor_calibration_detector_order");
        }
        // Unseen sequences come back as 0, so the flags decide whether they are meaningful, since
        // real sequences start at 1.
        return new Result(
            startSequence.HasValue,
            endSequence.HasValue,
            startSequence.GetValueOrDefault(),
            endSequence.GetValueOrDefault());
    }

    private static bool IsKnownClearBaseline(SensorReading? baseline)
    {
        // The pattern also rejects a null baseline and a null epoch.
        return baseline is { Known: true, Active: false, InputEpoch: { } epoch }
            && epoch != Guid.Empty;
    }

    /// <summary>
    /// Every row after the first needs a receipt, and receipts must not go backward in time across
    /// rows.
    /// </summary>
    private static void QualifyReceiptChronology(
        NativeSensorCalibrationTransition previous,
        NativeSensorCalibrationTransition next)
    {
        var previousReceipt = previous.TransportReceipt
            ?? throw new InvalidDataException("sensor_calibration_receipt_missing");
        var nextReceipt = next.TransportReceipt
            ?? throw new InvalidDataException("sensor_calibration_receipt_missing");
        // Equal receipt timestamps pass.
        if (nextReceipt.Timestamp < previousReceipt.Timestamp)
        {
            throw new InvalidDataException("sensor_calibration_receipt_unresolved");
        }
        // Read sequences are compared only between rows on the same input.
        if (previous.Address.SameInput(next.Address)
            && nextReceipt.ReadSequence < previousReceipt.ReadSequence)
        {
            throw new InvalidDataException("sensor_calibration_receipt_unresolved");
        }
    }

    /// <summary>
    /// StartSequence and EndSequence hold values only when StartObserved and Completed are true.
    /// </summary>
    internal readonly record struct Result(
        bool StartObserved,
        bool Completed,
        long StartSequence,
        long EndSequence);
}
