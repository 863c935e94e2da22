/*
 * Keeps live sensor and turnout feedback for each input source behind one lock. Opening a source
 * creates a tenure, and its object reference and epoch are stamped on every reading it supplies.
 * Closing the source drops that source's sensor and turnout readings and ends any captures bound
 * to it, so reports and writes from a closed tenure are refused by the currency check those
 * methods run first. Sensor reports update readings and feed up to sixteen two-address captures,
 * each buffering transitions until drained. Turnout writes snapshot feedback, run the hardware
 * call outside the lock, and commit only if nothing changed in the meantime.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class SensorFeedbackStore
{
    /// <summary>
    /// Open capture handles count toward this limit until they are retired, including handles
    /// already ended by overflow or a lost input.
    /// </summary>
    internal const int MaximumLiveCaptures = 16;
    /// <summary>
    /// Once a handle holds this many undrained transitions, the next transition for it is dropped
    /// and the handle ends with CaptureOverflowReason.
    /// </summary>
    internal const int MaximumPendingCaptureEvents = 256;
    internal const string CaptureOverflowReason = "sensor_capture_overflow";
    internal const string CaptureDisposedReason = "sensor_capture_disposed";
    internal const string CaptureInputLostReason = "sensor_input_tenure_lost";

    /// <summary>
    /// Open capture handles keyed by capture id. Entries are removed only by RetireCapture.
    /// </summary>
    private readonly Dictionary<Guid, CaptureHandle> captures = [];
    private readonly object gate = new();
    /// <summary>
    /// Maps each open source to its one current tenure. IsCurrentCore compares by reference, so a
    /// reopened source makes every older tenure stale.
    /// </summary>
    private readonly Dictionary<SensorInputKey, SensorInputTenure> inputs = [];
    /// <summary>
    /// Sensor states present only for addresses with a known reading. A missing entry under an open
    /// source reads as unknown.
    /// </summary>
    private readonly Dictionary<SensorAddress, bool> readings = [];
    private readonly Dictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> turnoutReadings = [];
    /// <summary>
    /// Reasons recorded for incomplete outputs, one per address. This map changes independently of
    /// turnoutReadings.
    /// </summary>
    private readonly Dictionary<TurnoutFeedbackAddress, string> incompleteOutputs = [];
    private readonly TimeProvider clock;
    /// <summary>
    /// Advances by one on each change to incompleteOutputs, letting callers detect changes by
    /// comparing versions.
    /// </summary>
    private long incompleteOutputVersion;
    /// <summary>
    /// Advances on every turnout reading stored, and that value is put into the reading. Checked
    /// arithmetic makes an overflow throw rather than wrap.
    /// </summary>
    private long turnoutVersion;

    /// <summary>
    /// The addresses are validated outside the lock. Both sources must be open, and their current
    /// epochs are bound into the handle. The baseline readings are taken under the same lock that
    /// later records transitions, so no change can fall between the baseline and the first queued
    /// event.
    /// </summary>
    internal SensorFeedbackCapture BeginCapture(SensorAddress first, SensorAddress second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        first.Validate(); second.Validate();
        if (first.Equals(second)) throw new InvalidDataException("Sensor capture requires two distinct addresses.");
        CaptureHandle handle;
        lock (gate)
        {
            if (captures.Count is >= MaximumLiveCaptures) throw new InvalidOperationException("Sensor capture handle limit reached.");
            if (!inputs.TryGetValue(first.Input, out var firstTenure) ||
                !inputs.TryGetValue(second.Input, out var secondTenure)) throw new InvalidOperationException("Sensor capture requires current input owners.");
            var frequency = clock.TimestampFrequency;
            if (frequency <= 0) throw new InvalidDataException("Sensor capture clock is invalid.");
            var scope = new SensorFeedbackCaptureScope(
                Guid.NewGuid(), first, second, ReadCore(first), ReadCore(second),
                frequency, clock.GetTimestamp(), clock.GetUtcNow());
            handle = new CaptureHandle(scope, first.Input, firstTenure.Epoch, second.Input, secondTenure.Epoch);
            captures.Add(scope.CaptureId, handle);
        }
        // The returned capture reaches the store only through these two callbacks, which drain or
        // retire this exact handle.
        return new SensorFeedbackCapture(handle.Scope, () => DrainCapture(handle), () => RetireCapture(handle));
    }

    /// <summary>
    /// Moves every queued transition into an immutable batch and empties the queue. The batch also
    /// carries the last sequence issued, whether both bound epochs are still current, and any
    /// terminal reason. A retired handle can still be drained for whatever it held.
    /// </summary>
    private SensorFeedbackCaptureBatch DrainCapture(CaptureHandle handle)
    {
        lock (gate)
        {
            var transitions = ImmutableArray.CreateRange(handle.Pending);
            handle.Pending.Clear();
            return new SensorFeedbackCaptureBatch(handle.Scope, transitions, handle.LastSequence, CaptureInputsCurrent(handle), handle.TerminalReason);
        }
    }

    /// <summary>
    /// Idempotent. A reason set earlier, such as overflow or input loss, is kept instead of the
    /// disposed reason, and the handle frees its slot in the live-capture limit.
    /// </summary>
    private void RetireCapture(CaptureHandle handle)
    {
        lock (gate)
        {
            if (handle.Disposed) return;
            handle.Disposed = true;
            handle.TerminalReason ??= CaptureDisposedReason;
            captures.Remove(handle.Scope.CaptureId);
        }
    }

    /// <summary>
    /// Called with the gate held, during CloseInputAndCaptureDrain. Only handles bound to the
    /// closing tenure's input and epoch are ended. They stay in captures until retired.
    /// </summary>
    private void InvalidateCaptures(SensorInputTenure tenure)
    {
        foreach (var handle in captures.Values)
            if (handle.Binds(tenure)) handle.TerminalReason ??= CaptureInputLostReason;
    }

    /// <summary>
    /// Called with the gate held, after a sensor change. The clock is read at most once per call,
    /// so every handle receiving this change gets the same timestamp. Ended handles are skipped. A
    /// handle that is full is ended with the overflow reason instead of receiving the event.
    /// </summary>
    private void RecordCaptureEvents(SensorAddress key, SensorInputTenure tenure,
        SensorReading before, SensorReading after, SensorTransportReceipt? receipt)
    {
        long sequenceTimestamp = 0;
        DateTimeOffset sequenceTime = default;
        var sampled = false;
        foreach (var handle in captures.Values)
        {
            if (!handle.Watches(key) || !handle.Binds(tenure) || handle.TerminalReason is not null) continue;
            if (handle.Pending.Count >= MaximumPendingCaptureEvents)
            {
                handle.TerminalReason = CaptureOverflowReason;
                continue;
            }
            if (!sampled)
            {
                sequenceTimestamp = clock.GetTimestamp(); sequenceTime = clock.GetUtcNow(); sampled = true;
            }
            // Sequences start at 1 per handle and have no gaps, so a gap a consumer sees between
            // batches can only come from the handle ending.
            handle.Pending.Enqueue(new SensorFeedbackTransition(checked(++handle.LastSequence), key, before, after,
                sequenceTimestamp, sequenceTime, receipt));
        }
    }

    /// <summary>
    /// Called with the gate held. Both bound sources must still be open at the epoch captured when
    /// the capture began. A source that closed and reopened under a new epoch fails this check.
    /// </summary>
    private bool CaptureInputsCurrent(CaptureHandle handle)
    {
        return inputs.TryGetValue(handle.FirstInput, out var first) && first.Epoch == handle.FirstEpoch &&
               inputs.TryGetValue(handle.SecondInput, out var second) && second.Epoch == handle.SecondEpoch;
    }

    internal long TurnoutVersion { get { lock (gate) return turnoutVersion; } }

    internal DateTimeOffset UtcNow => clock.GetUtcNow();

    /// <summary>
    /// Falls back to the system clock when none is given. A clock with a non-positive timestamp
    /// frequency is rejected at construction and again before each use.
    /// </summary>
    internal SensorFeedbackStore(TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("Sensor capture clock is invalid.");
    }
    internal SensorInputTenure OpenInput(Guid connectionId) { return OpenInput(new SensorInputKey(connectionId)); }
    /// <summary>
    /// Only one tenure may own a source at a time. A second open for the same key throws until the
    /// current tenure is closed.
    /// </summary>
    internal SensorInputTenure OpenInput(SensorInputKey input)
    {
        ArgumentNullException.ThrowIfNull(input);
        lock (gate)
        {
            if (inputs.ContainsKey(input)) throw new InvalidOperationException("A sensor input already owns this source.");
            var tenure = new SensorInputTenure(input);
            inputs.Add(input, tenure);
            return tenure;
        }
    }

    internal bool CloseInput(SensorInputTenure tenure) { return CloseInputAndCaptureDrain(tenure).Withdrawn; }

    /// <summary>
    /// Reads the tenure's write drain without taking the gate and without checking that the tenure
    /// is still current.
    /// </summary>
    internal HardwareWriteDrain CaptureInputDrain(SensorInputTenure tenure)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        return tenure.Writes.Capture();
    }

    /// <summary>
    /// Validates a set of expected source epochs and reserves one write use on each dependency
    /// except the output's own tenure. Refusal starts as the generic invalid reason and changes
    /// only as later checks are reached. On success it is null.
    /// </summary>
    internal HardwareWriteUseGroup? TryTrackCurrentDependencies(
        IReadOnlyList<KeyValuePair<SensorInputKey, Guid>>? expected,
        SensorInputTenure excludedOutput,
        out string? refusal)
    {
        refusal = "route_input_dependencies_invalid";
        if (expected is null || excludedOutput is null || excludedOutput.Input is null) return null;
        var dependencyCount = expected.Count;
        if (dependencyCount > 65536)
        {
            refusal = "route_input_dependency_limit";
            return null;
        }
        if (dependencyCount <= 0) return null;
        // The caller's list is copied once by index, so the checks below all work on one fixed set
        // of values.
        var values = new KeyValuePair<SensorInputKey, Guid>[dependencyCount];
        for (var index = 0; index < dependencyCount; index++) values[index] = expected[index];
        var expectedByInput = new Dictionary<SensorInputKey, Guid>();
        // Duplicate keys are allowed only when they name the same epoch. For example, A:e1, B:e2,
        // A:e1 collapses to {A:e1, B:e2}, while a second A:e3 refuses.
        foreach (var item in values)
        {
            if (item.Key is null || item.Value == Guid.Empty) return null;
            if (expectedByInput.TryGetValue(item.Key, out var epoch))
            {
                if (epoch != item.Value) return null;
            }
            else expectedByInput.Add(item.Key, item.Value);
        }
        // The output's own source must be among the expected entries, and its epoch is checked
        // under the lock below.
        if (!expectedByInput.TryGetValue(excludedOutput.Input, out var outputEpoch)) return null;
        lock (gate)
        {
            refusal = "route_hardware_input_stale";
            if (!IsCurrentCore(excludedOutput) || excludedOutput.Epoch != outputEpoch) return null;
            // Capacity is count minus one because the output tenure is itself one of the expected
            // entries and is skipped. With {A, B} and A as the output, only B receives a use.
            var inputTenures = new List<SensorInputTenure>(expectedByInput.Count - 1);
            foreach (var item in expectedByInput)
            {
                if (!inputs.TryGetValue(item.Key, out var tenure) || tenure.Epoch != item.Value) return null;
                if (!ReferenceEquals(tenure, excludedOutput)) inputTenures.Add(tenure);
            }
            // All dependencies and the write tenure have been validated under one
            // lock.
            var uses = new List<HardwareWriteUse>(inputTenures.Count);
            // If any TryEnter fails, the finally block disposes the uses taken so far in reverse
            // order. On success the list is cleared first, so the group alone owns the uses and
            // the finally block disposes nothing.
            try
            {
                foreach (var tenure in inputTenures)
                {
                    var use = tenure.Writes.TryEnter();
                    if (use is null)
                    {
                        refusal = "route_input_write_capacity";
                        return null;
                    }
                    uses.Add(use);
                }
                var group = new HardwareWriteUseGroup(uses);
                uses.Clear();
                refusal = null;
                return group;
            }
            finally
            {
                for (var index = uses.Count - 1; index >= 0; index--) uses[index].Dispose();
            }
        }
    }

    /// <summary>
    /// A stale tenure still gets its write drain, but Withdrawn is false and no state changes. For
    /// the current tenure, the proof is retired and the tenure removed, then its sensor and turnout
    /// readings are purged and its captures ended. All of this happens under one lock.
    /// </summary>
    internal SensorInputRetirement CloseInputAndCaptureDrain(SensorInputTenure tenure)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        lock (gate)
        {
            if (!IsCurrentCore(tenure))
                return new SensorInputRetirement(false, tenure.Writes.Capture());
            tenure.Proof.Retire();
            inputs.Remove(tenure.Input);
            // The keys are copied with ToArray before removal, because the dictionary cannot be
            // modified while it is being enumerated.
            foreach (var address in readings.Keys.Where(k => k.Input == tenure.Input).ToArray()) readings.Remove(address);
            foreach (var address in turnoutReadings.Keys.Where(k => k.Input == tenure.Input).ToArray()) turnoutReadings.Remove(address);
            InvalidateCaptures(tenure);
            return new SensorInputRetirement(true, tenure.Writes.Capture());
        }
    }

    /// <summary>
    /// Returns null when the tenure is no longer current. The read sequence must be positive, and
    /// the clock frequency is stored in the receipt alongside the raw timestamp.
    /// </summary>
    internal SensorTransportReceipt? CreateTransportReceipt(SensorInputTenure tenure, long readSequence)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        if (readSequence <= 0) throw new InvalidDataException("Sensor transport read sequence is invalid.");
        var frequency = clock.TimestampFrequency;
        if (frequency <= 0) throw new InvalidDataException("Sensor capture clock is invalid.");
        // Both marks deliberately precede the lock.
        var timestamp = clock.GetTimestamp();
        var receivedAtUtc = clock.GetUtcNow();
        lock (gate)
        {
            return IsCurrentCore(tenure)
                ? new SensorTransportReceipt(this, tenure, readSequence, timestamp, frequency, receivedAtUtc)
                : null;
        }
    }

    internal bool Report(SensorInputTenure tenure, int address, bool active)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        // A numeric address is built under the tenure's own connection id, so this overload cannot
        // report for another source.
        return Report(tenure, new NumericSensorAddress(tenure.ConnectionId, address), active);
    }

    internal bool Report(SensorInputTenure tenure, SensorAddress key, bool active)
    { return ReportCore(tenure, key, active, null); }

    internal bool Report(SensorInputTenure tenure, int address, bool active,
        SensorTransportReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        ArgumentNullException.ThrowIfNull(receipt);
        return Report(tenure, new NumericSensorAddress(tenure.ConnectionId, address), active, receipt);
    }

    internal bool Report(SensorInputTenure tenure, SensorAddress key, bool active,
        SensorTransportReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return ReportCore(tenure, key, active, receipt);
    }

    /// <summary>
    /// Shared path for every sensor report. Arguments are validated before the lock. A report from
    /// a stale tenure returns false and changes nothing.
    /// </summary>
    private bool ReportCore(SensorInputTenure tenure, SensorAddress key, bool active,
        SensorTransportReceipt? receipt)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        if (key.Input != tenure.Input) throw new InvalidDataException("Sensor report belongs to another input source.");
        // The transport acknowledgement must have been minted by this store
        // for this tenure.
        if (receipt is not null && !receipt.Matches(this, tenure))
            throw new InvalidDataException("Sensor transport receipt does not belong to this input.");
        lock (gate)
        {
            if (!IsCurrentCore(tenure)) return false;
            var before = ReadCore(key);
            readings[key] = active;
            var after = ReadCore(key);
            // A transition is queued only for the first known reading or a real change. Reporting
            // true twice in a row stores the value again but queues nothing the second time.
            if (!before.Known || before.Active != after.Active)
                RecordCaptureEvents(key, tenure, before, after, receipt);
            return true;
        }
    }

    /// <summary>
    /// A protocol's "unknown" terminal state removes evidence instead of inventing
    /// an occupied or clear observation.
    /// </summary>
    internal bool ReportUnknown(SensorInputTenure tenure, SensorAddress key)
    {
        ArgumentNullException.ThrowIfNull(tenure);
        ArgumentNullException.ThrowIfNull(key);
        key.Validate();
        if (key.Input != tenure.Input) throw new InvalidDataException("Sensor report belongs to another input source.");
        lock (gate)
        {
            if (!IsCurrentCore(tenure)) return false;
            // Removing the entry makes ReadCore return unknown under the current epoch. No capture
            // transition is recorded.
            readings.Remove(key);
            return true;
        }
    }

    internal SensorReading Read(SensorAddress address)
    {
        address.Validate();
        lock (gate) { return ReadCore(address); }
    }

    /// <summary>
    /// AddressLocked reports are stored as confirmed when the position is Thrown or Closed, and
    /// then also clear any incomplete output at that address. Other kinds store an unconfirmed
    /// reading that carries the command time.
    /// </summary>
    internal bool ReportTurnout(SensorInputTenure tenure, TurnoutFeedbackAddress address,
        TurnoutPosition position, TurnoutReportKind kind)
    {
        address.Validate();
        if (address.Input != tenure.Input || !Enum.IsDefined(position) || !Enum.IsDefined(kind))
            throw new InvalidDataException("Turnout report has an invalid source, position or kind.");
        var positionKnown = position is TurnoutPosition.Thrown or TurnoutPosition.Closed;
        lock (gate)
        {
            if (!IsCurrentCore(tenure)) return false;
            if (kind == TurnoutReportKind.AddressLocked)
            {
                turnoutReadings[address] = new TurnoutFeedbackReading(position, positionKnown, tenure.Epoch, checked(++turnoutVersion), null)
                { ReportsPosition = true };
                if (positionKnown) ReleaseIncompleteOutputCore(address);
                return true;
            }
            var existing = ReadTurnoutCore(address);
            // Existing feedback counts only when it is stored for this same epoch. The default
            // reading built for an absent address does not count.
            var sameInput = existing.InputEpoch == tenure.Epoch && turnoutReadings.ContainsKey(address);
            var reportsPosition = sameInput && existing.ReportsPosition;
            // A repeat that adds nothing is skipped without advancing the version. It must be the
            // same position with no reason, and the stored reading must be confirmed or commanded,
            // or the repeat is unknown while no acceptance is pending.
            if (sameInput && existing.Position == position && existing.Reason is null &&
                (existing.Confirmed || existing.CommandedAtUtc is not null ||
                (!positionKnown && !existing.AwaitingAcceptance))) return true;
            var issuedAt = clock.GetUtcNow();
            turnoutReadings[address] = new TurnoutFeedbackReading(position, false, tenure.Epoch, checked(++turnoutVersion), null)
            {
                CommandedAtUtc = positionKnown ? issuedAt : null,
                ReportsPosition = reportsPosition,
                CommandedByAnotherDevice = kind is TurnoutReportKind.AnotherDevicesCommand
            };
            return true;
        }
    }

    /// <summary>
    /// Single-address form of WriteTurnoutsWhileCurrent.
    /// </summary>
    internal HardwareWriteResult WriteTurnoutWhileCurrent(
        SensorInputTenure tenure,
        TurnoutFeedbackAddress address,
        TurnoutPosition position,
        TurnoutWriteAcceptance acceptance,
        Func<HardwareWriteResult> write)
    { return WriteTurnoutsWhileCurrent(tenure, new[] { (address, position) }, acceptance, write); }

    /// <summary>
    /// Each address may appear once, and every target must be Thrown or Closed on this tenure's
    /// source.
    /// </summary>
    internal HardwareWriteResult WriteTurnoutsWhileCurrent(
        SensorInputTenure tenure,
        IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> readings,
        TurnoutWriteAcceptance acceptance,
        Func<HardwareWriteResult> write)
    {
        if (readings.Count == 0 || readings.Select(row => row.Address).Distinct().Count() != readings.Count)
            throw new InvalidDataException("Turnout write has no readings or repeats one.");
        if (!Enum.IsDefined(acceptance)) throw new InvalidDataException("Turnout write has no acceptance rule.");
        foreach (var (outputAddress, outputPosition) in readings)
        {
            outputAddress.Validate();
            if (outputAddress.Input != tenure.Input || outputPosition is not TurnoutPosition.Thrown and not TurnoutPosition.Closed)
                throw new InvalidDataException("Turnout write has an invalid source or position.");
        }
        HardwareWriteUse? use;
        TurnoutFeedbackReading[] before;
        // The write use and the feedback snapshot are taken under the same lock, and then the lock
        // is released so the hardware call does not hold the gate.
        lock (gate)
        {
            if (!IsCurrentCore(tenure)) return HardwareWriteResult.Refuse(CaptureInputLostReason);
            use = tenure.Writes.TryEnter();
            if (use is null) return HardwareWriteResult.Refuse("sensor_input_write_capacity");
            before = readings.Select(row => ReadTurnoutCore(row.Address)).ToArray();
        }
        // Disposing the use after the commit keeps the tenure's write use held until the
        // bookkeeping below has finished.
        using (use)
        {
            var result = write();
            lock (gate)
            {
                // Compare-and-set: nothing is recorded if the tenure went stale, if the write was
                // refused outright, or if any target's feedback changed while the write ran. The
                // result is returned unchanged in every case.
                if (IsCurrentCore(tenure) && (result.Accepted || result.EffectUncertain) &&
                    readings.Select((row, index) => ReadTurnoutCore(row.Address) == before[index]).All(same => same))
                {
                    // Accepted and certain with StationAnswers: each target waits for acceptance,
                    // with no command time. Accepted and certain otherwise: command time is now.
                    // Uncertain: position Unknown unless also accepted, reason kept, not awaiting.
                    var committed = result.Accepted && !result.EffectUncertain;
                    var awaiting = committed && acceptance == TurnoutWriteAcceptance.StationAnswers;
                    var now = clock.GetUtcNow();
                    DateTimeOffset? commandedAt = committed && !awaiting ? now : null;
                    for (var index = 0; index < readings.Count; index++)
                    {
                        var (address, position) = readings[index];
                        turnoutReadings[address] = new TurnoutFeedbackReading(
                            result.Accepted ? position : TurnoutPosition.Unknown, false,
                            tenure.Epoch, checked(++turnoutVersion),
                            result.EffectUncertain ? result.Reason : null)
                        {
                            CommandedAtUtc = commandedAt,
                            AwaitingAcceptance = awaiting,
                            AwaitingSinceUtc = awaiting ? now : null,
                            ReportsPosition = before[index].ReportsPosition &&
                                before[index].InputEpoch == tenure.Epoch
                        };
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Resolves a command that was answered with acceptance deferred behind a
    /// turnout's own actuation.
    /// </summary>
    internal void SettleTurnoutAcceptance(
        SensorInputTenure tenure, TurnoutFeedbackAddress address, TurnoutPosition position,
        bool accepted, string? reason, TimeSpan onRailsAfter = default) =>
        SettleTurnoutAcceptance(tenure, new[] { (address, position) }, accepted, reason, onRailsAfter);

    /// <summary>
    /// Only a reading still awaiting acceptance, at the same position and the same epoch, is
    /// settled. Any other reading is left untouched. For example, accepting at T with onRailsAfter
    /// of 200 ms stores a command time of T plus 200 ms.
    /// </summary>
    internal void SettleTurnoutAcceptance(
        SensorInputTenure tenure, IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> readings,
        bool accepted, string? reason, TimeSpan onRailsAfter = default)
    {
        if (onRailsAfter < TimeSpan.Zero)
            throw new InvalidDataException("A command cannot reach the rails before it was accepted.");
        foreach (var row in readings) row.Address.Validate();
        lock (gate)
        {
            if (!IsCurrentCore(tenure)) return;
            var now = clock.GetUtcNow();
            foreach (var (address, position) in readings)
            {
                var before = ReadTurnoutCore(address);
                // The position is part of the compare-and-fence: a later command
                // for the same address with another position must not inherit
                // this command's acceptance.
                if (before is null || !before.AwaitingAcceptance || before.Position != position ||
                    before.InputEpoch != tenure.Epoch) continue;
                // A rejection stores Unknown together with the given reason. In both outcomes the
                // awaiting flag is dropped, because the new reading leaves it unset.
                turnoutReadings[address] = new TurnoutFeedbackReading(
                    accepted ? position : TurnoutPosition.Unknown, false,
                    tenure.Epoch, checked(++turnoutVersion), accepted ? null : reason)
                {
                    CommandedAtUtc = accepted ? now + onRailsAfter : null,
                    ReportsPosition = before.ReportsPosition
                };
            }
        }
    }

    /// <summary>
    /// Records why an output at an address is incomplete. Repeating the same
    /// reason does not advance the version.
    /// </summary>
    internal void RecordIncompleteOutput(TurnoutFeedbackAddress address, string reason)
    {
        address.Validate();
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        lock (gate)
        {
            // Recording the same reason again returns early, so the version moves only when the
            // stored reason is new or different.
            if (incompleteOutputs.TryGetValue(address, out var current) && current == reason) return;
            incompleteOutputs[address] = reason;
            incompleteOutputVersion = checked(incompleteOutputVersion + 1);
        }
    }

    internal string? IncompleteOutput(TurnoutFeedbackAddress address)
    {
        address.Validate();
        lock (gate) return incompleteOutputs.GetValueOrDefault(address);
    }

    /// <summary>
    /// Addresses without a recorded reason are omitted. Duplicate inputs are removed before the
    /// lookup.
    /// </summary>
    internal IReadOnlyDictionary<TurnoutFeedbackAddress, string> CaptureIncompleteOutputs(
        IEnumerable<TurnoutFeedbackAddress> addresses)
    {
        lock (gate)
            return new ReadOnlyDictionary<TurnoutFeedbackAddress, string>(addresses.Distinct()
                .Where(incompleteOutputs.ContainsKey)
                .ToDictionary(address => address, address => incompleteOutputs[address]));
    }

    internal long IncompleteOutputVersion { get { lock (gate) return incompleteOutputVersion; } }

    /// <summary>
    /// Releases a recorded incomplete output for an address.
    /// </summary>
    internal bool AcknowledgeIncompleteOutput(TurnoutFeedbackAddress address)
    {
        address.Validate();
        lock (gate) return ReleaseIncompleteOutputCore(address);
    }

    /// <summary>
    /// Called with the gate held. The version advances only when an entry was actually removed.
    /// </summary>
    private bool ReleaseIncompleteOutputCore(TurnoutFeedbackAddress address)
    {
        if (!incompleteOutputs.Remove(address)) return false;
        incompleteOutputVersion = checked(incompleteOutputVersion + 1);
        return true;
    }

    /// <summary>
    /// Every requested address appears in the result. Addresses with no stored feedback get the
    /// default Unknown reading at version 0.
    /// </summary>
    internal IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> CaptureTurnouts(
        IEnumerable<TurnoutFeedbackAddress> addresses)
    {
        var unique = addresses.Distinct().ToArray();
        foreach (var address in unique) address.Validate();
        lock (gate)
            return new ReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading>(
                unique.ToDictionary(k => k, ReadTurnoutCore));
    }

    /// <summary>
    /// The action runs while holding the gate, so no report or write can change turnout feedback
    /// between the check and the action. The first mismatch throws, with the stale address carried
    /// in the inner exception.
    /// </summary>
    internal T UseCurrentTurnouts<T>(IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> expected, Func<T> action)
    {
        lock (gate)
        {
            foreach (var pair in expected)
            {
                var current = ReadTurnoutCore(pair.Key);
                if (current != pair.Value) throw new InvalidDataException("Powered turnout feedback is stale.", new TurnoutFeedbackChangedException(
                            this, expected, pair.Key, pair.Value, current));
            }
            return action();
        }
    }

    /// <summary>
    /// Called with the gate held. Stored feedback is returned only while the address's source is
    /// open. Otherwise the result is an unconfirmed Unknown reading at version 0, with a null epoch
    /// when the source is closed.
    /// </summary>
    private TurnoutFeedbackReading ReadTurnoutCore(TurnoutFeedbackAddress address)
    {
        var epoch = inputs.GetValueOrDefault(address.Input)?.Epoch;
        return epoch.HasValue && turnoutReadings.TryGetValue(address, out var reading)
            ? reading : new TurnoutFeedbackReading(TurnoutPosition.Unknown, false, epoch, 0, null);
    }

    internal IReadOnlyDictionary<SensorAddress, SensorReading> Capture(IEnumerable<SensorAddress> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        var unique = addresses.Distinct().ToArray();
        foreach (var address in unique) address.Validate();
        lock (gate)
        {
            return new ReadOnlyDictionary<SensorAddress, SensorReading>(
                unique.ToDictionary(key => key, ReadCore));
        }
    }

    /// <summary>
    /// The callback runs under the gate and receives readings captured in that same lock hold, so
    /// it sees a consistent view.
    /// </summary>
    internal T UseCurrentReadings<T>(IEnumerable<SensorAddress> addresses,
        Func<IReadOnlyDictionary<SensorAddress, SensorReading>, T> read)
    {
        var unique = addresses.Distinct().ToArray();
        foreach (var address in unique) address.Validate();
        lock (gate)
            return read(new ReadOnlyDictionary<SensorAddress, SensorReading>(
                unique.ToDictionary(key => key, ReadCore)));
    }

    internal bool IsCurrent(Guid connectionId, Guid inputEpoch)
    { return IsCurrent(new SensorInputKey(connectionId), inputEpoch); }

    /// <summary>
    /// The write runs outside the lock while holding a write use. Both a stale tenure and exhausted
    /// write capacity lead to the same lost-input refusal.
    /// </summary>
    internal HardwareWriteResult WriteWhileCurrent(SensorInputTenure tenure, Func<HardwareWriteResult> write)
    {
        using var use = TryEnter(tenure);
        return use is not null ? write()
            : HardwareWriteResult.Refuse(CaptureInputLostReason);
    }

    internal bool TryUseCurrentInput(SensorInputTenure tenure, Action action)
    {
        using var use = TryEnter(tenure);
        if (use is null) return false;
        action();
        return true;
    }

    /// <summary>
    /// Checks currency and reserves the use in one lock hold. The caller disposes the use it
    /// returns.
    /// </summary>
    private HardwareWriteUse? TryEnter(SensorInputTenure tenure)
    {
        lock (gate)
        {
            return IsCurrentCore(tenure) ? tenure.Writes.TryEnter() : null;
        }
    }

    /// <summary>
    /// Atomically captures scoped signal readings together with the current
    /// epochs of their input tenures and of any additional inputs.
    /// </summary>
    internal SignalFeedbackSnapshot CaptureForSignals(
        IEnumerable<SensorAddress> addresses,
        IEnumerable<SensorInputKey> additionalInputs)
    {
        // The epochs cover each scoped address's source plus the additional inputs, deduplicated.
        // A source that is not open maps to a null epoch.
        var addressesCopy = addresses.Distinct().ToArray();
        foreach (var address in addressesCopy) address.Validate();
        var inputsCopy = addressesCopy.Select(k => k.Input)
            .Concat(additionalInputs).Distinct().ToArray();
        lock (gate)
        {
            return new SignalFeedbackSnapshot(this,
                new ReadOnlyDictionary<SensorAddress, SensorReading>(
                    addressesCopy.ToDictionary(key => key, ReadCore)),
                new ReadOnlyDictionary<SensorInputKey, Guid?>(inputsCopy.ToDictionary(
                    key => key, key => inputs.GetValueOrDefault(key)?.Epoch)));
        }
    }

    internal bool IsCurrent(SensorInputKey input, Guid inputEpoch)
    {
        lock (gate) return inputs.TryGetValue(input, out var tenure) && tenure.Epoch == inputEpoch;
    }
    /// <summary>
    /// Called with the gate held. A matching key alone is not enough: the stored tenure must be
    /// this very object.
    /// </summary>
    private bool IsCurrentCore(SensorInputTenure tenure) { return inputs.TryGetValue(tenure.Input, out var current) && ReferenceEquals(current, tenure); }

    /// <summary>
    /// Called with the gate held. There are three outcomes: the source is not open (unknown, no
    /// epoch), no reading yet (unknown, current epoch), or known with its value.
    /// </summary>
    private SensorReading ReadCore(SensorAddress address)
    {
        if (!inputs.TryGetValue(address.Input, out var tenure)) return new SensorReading(false, false, null);
        if (!readings.TryGetValue(address, out var active)) return new SensorReading(false, false, tenure.Epoch);
        return new SensorReading(true, active, tenure.Epoch);
    }

    /// <summary>
    /// Whether the expected turnout feedback of one move is still current,
    /// waiting for the store no longer than the speed point gate allows.
    /// </summary>
    internal string? MovementTurnoutRefusal(
        IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> expected)
    {
        // Waits at most TurnoutSpeedPointGate.Wait for the gate. Timing out returns a busy refusal
        // instead of blocking, and any mismatch returns a changed refusal.
        if (!Monitor.TryEnter(gate, TurnoutSpeedPointGate.Wait)) return "turnout_speed_point_busy";
        try { return expected.Any(pair => ReadTurnoutCore(pair.Key) != pair.Value) ? "turnout_speed_point_changed" : null; }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>
    /// Per-capture state. It is read and mutated only with the store's gate held, through the
    /// store's callbacks and event recording.
    /// </summary>
    private sealed class CaptureHandle
    {
        internal long LastSequence;
        internal string? TerminalReason;
        internal bool Disposed;

        public CaptureHandle(SensorFeedbackCaptureScope scope, SensorInputKey firstInput, Guid firstEpoch,
            SensorInputKey secondInput, Guid secondEpoch)
        {
            Scope = scope;
            FirstInput = firstInput;
            FirstEpoch = firstEpoch;
            SecondInput = secondInput;
            SecondEpoch = secondEpoch;
            Pending = new Queue<SensorFeedbackTransition>();
        }

        internal SensorFeedbackCaptureScope Scope { get; }
        internal SensorInputKey FirstInput { get; }
        internal Guid FirstEpoch { get; }
        internal SensorInputKey SecondInput { get; }
        internal Guid SecondEpoch { get; }
        internal Queue<SensorFeedbackTransition> Pending { get; }

        internal bool Watches(SensorAddress address)
        { return address.Equals(Scope.FirstAddress) || address.Equals(Scope.SecondAddress); }

        /// <summary>
        /// A handle matches a tenure through either of its two bound source epochs, so closing
        /// either source ends the capture.
        /// </summary>
        internal bool Binds(SensorInputTenure tenure)
        {
            return tenure.Input == FirstInput && tenure.Epoch == FirstEpoch ||
                   tenure.Input == SecondInput && tenure.Epoch == SecondEpoch;
        }
    }
}
