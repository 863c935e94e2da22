/*
 * Tracks per-block occupancy for one layout from detector samples, logical conditions and consist
 * claims, with every mutation and most reads serialised on one lock object. The constructor
 * validates the block, switch and contact definitions. It seeds each block either as
 * unknown-and-occupied or as known-and-clear. Readers such as Read, Snapshot, CaptureForSignals
 * and the route views take the gate and rebuild a current view by re-combining the latest samples
 * with the stored state through Current, CurrentLogical and Project, without writing anything
 * back. Settle is the per-pass hysteresis step that the ticking path calls, and
 * CaptureRouteInputEpochs must be entered with the gate already held.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.InteropServices;

/// <summary>Non-blocking O(block + switch). Lifecycle: one instance per layout; replaced wholesale on config activation.</summary>
/// <remarks>Single-writer contract: exactly one ticker advances it, but readers and hot-userdata injection may run concurrently.</remarks>
internal sealed partial class BlockOccupancyEngine
{
    /// <summary>
    /// Fallback entry age returned by EntryAgeTicks for any block whose own stable count does not
    /// apply.
    /// </summary>
    internal const int DebounceTicks = 2;
    /// <summary>
    /// Multiplier in SettlingTicksBoundFor: a block whose slowest detector debounces over 3 steps
    /// gets a settling bound of 12 ticks.
    /// </summary>
    private const int SettlingSettleTimes = 4;
    /// <summary>
    /// Bound reported by LongestSettlingTicksBound when no detector-bound, non-logical block exists
    /// to derive one from.
    /// </summary>
    internal const int SettlingTicksBound = 8;
    private readonly SensorFeedbackStore feedback;
    private readonly Dictionary<Guid, BlockOccupancyDefinition> definitions;
    private readonly Dictionary<Guid, BlockOccupancyState> states;
    /// <summary>
    /// Baseline for the consecutive-sequence check while lastTick is still null, so the first pass
    /// must be initialTick + 1.
    /// </summary>
    private readonly long initialTick;
    /// <summary>
    /// Latest published pass; RequirePassLocked, CaptureForSignals and ApplyLogical accept only its
    /// sequence.
    /// </summary>
    private BlockOccupancyTick? lastTick;
    /// <summary>
    /// Sequence of the last ApplyLogical in the current tenure; 0 means no logical pass has run
    /// since the ticker was acquired or detached.
    /// </summary>
    private long logicalTick;
    private BlockOccupancyTicker? ticker;
    /// <summary>
    /// Per-address debounce filters advanced once per pass by StepContacts; an address with no
    /// entry reads as DetectorFilter.Unknown.
    /// </summary>
    private readonly Dictionary<SensorAddress, DetectorFilter> filters = [];
    private readonly DetectorTimingTable timings;
    private readonly ImmutableDictionary<Guid, ImmutableArray<SensorAddress>> contacts;
    /// <summary>
    /// Previous combined reading per contact id, used as the "before" side when ChangedContacts
    /// reports edges.
    /// </summary>
    private readonly Dictionary<Guid, SensorReading> contactReadings = [];
    /// <summary>
    /// Every method that touches the mutable fields below locks this object, except ReadSwitch,
    /// which reads the volatile switchSnapshot instead.
    /// </summary>
    private readonly object gate = new(); // Counter advance, snapshot publication, map reconfiguration, and injection are atomic.
    /// <summary>
    /// Claim map from block to its occupant consists; kept in step with consistToBlocks only by
    /// SetOccupants and RestoreStationary.
    /// </summary>
    private readonly Dictionary<Guid, ImmutableArray<string>> blockToConsists = [];
    /// <summary>
    /// Reverse claim map; a consist's key is removed once its last block is released, so an empty
    /// set is never stored.
    /// </summary>
    private readonly Dictionary<string, HashSet<Guid>> consistToBlocks = new(StringComparer.Ordinal);
    private readonly Guid epoch = Guid.NewGuid(); // Process-local ticker identity; not persisted.
    private FreightTrackProtection freightProtection = FreightTrackProtection.Empty;
    /// <summary>
    /// Readings handed to the last ApplyLogical; they are compared against later samples to decide
    /// whether logical states are still current.
    /// </summary>
    private IReadOnlyDictionary<SensorAddress, SensorReading> logicalInputs = new Dictionary<SensorAddress, SensorReading>();
    /// <summary>
    /// Last flagman truth values seen by ChangedFlagmen, keyed by flagman id; null means the value
    /// was unreadable.
    /// </summary>
    private Dictionary<Guid, bool?> logicalFlagmen = [];
    /// <summary>
    /// Active vanish holds by block: a known-clear report is held as occupied until the hold
    /// expires or its occupants are seen elsewhere.
    /// </summary>
    private readonly Dictionary<Guid, OccupancyHoldState> holds = [];
    /// <summary>
    /// Blocks whose claims Commit keeps when they go from occupied to clear; replaced as a whole by
    /// SyncClaims.
    /// </summary>
    private readonly HashSet<Guid> standingHeads = [];
    /// <summary>
    /// Switch nodes modelled as single-kind pseudo-blocks so that Settle and Current can be reused
    /// for them.
    /// </summary>
    private readonly Dictionary<Guid, BlockOccupancyDefinition> switches = [];
    private readonly Dictionary<Guid, BlockOccupancyState> switchStates = [];
    /// <summary>
    /// Whole-map snapshot written with Volatile.Write after each pass, so ReadSwitch needs no lock.
    /// </summary>
    private ImmutableDictionary<Guid, SwitchOccupancy> switchSnapshot = ImmutableDictionary<Guid, SwitchOccupancy>.Empty;
    private TrackWorkTrackProtection trackWorkProtection = TrackWorkTrackProtection.Empty;

    /// <summary>
    /// Validates every argument before any state is built, so a bad definition leaves no partly
    /// built engine behind.
    /// </summary>
    internal BlockOccupancyEngine(Guid layoutId, IEnumerable<BlockOccupancyDefinition> blocks,
                                 SensorFeedbackStore feedback, DateTimeOffset createdAt,
                                 long lastCompletedTick = 0,
                                 IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>>? switchDetectors = null,
                                 DetectorTimingTable? timings = null,
                                 IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>>? contacts = null)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(feedback);
        UsageJson.RequireUtc(createdAt);
        // A zero reconciled tick is allowed; the first pass is then sequence 1.
        if (layoutId == Guid.Empty || lastCompletedTick < 0)
        {
            throw new InvalidDataException("Runtime layout identity or reconciled tick is invalid.");
        }

        LayoutId = layoutId;
        initialTick = lastCompletedTick;
        this.timings = timings ?? DetectorTimingTable.Defaults;
        // Contacts are validated first because AllDetectors later folds their addresses into each
        // capture.
        this.contacts = InitializeContacts(contacts);
        this.feedback = feedback;
        definitions = [];
        foreach (var block in blocks)
        {
            // TryAdd doubles as the duplicate check, so a repeated BlockId throws instead of
            // silently replacing the earlier definition.
            if (block.BlockId == Guid.Empty || !Enum.IsDefined(block.Kind) || !definitions.TryAdd(block.BlockId, block))
            {
                throw new InvalidDataException("Block occupancy definition is invalid or duplicated.");
            }
            foreach (var address in block.Detectors)
            {
                address.Validate();
            }
            // An overlay is only valid on a bridge block and must name that same block as its
            // node.
            if (block.BridgeOverlay is { } overlay
                    && (!block.IsBridge || overlay.NodeId != block.BlockId))
            {
                throw new InvalidDataException("bridge_occupancy_definition_invalid");
            }
        }

        // StartsUnknown true gives Occupied true with Known false; otherwise the block starts
        // known clear, stamped with createdAt.
        states = definitions.Values.ToDictionary(b => b.BlockId,
            b => new BlockOccupancyState(b.BlockId,
                b.StartsUnknown,
                !b.StartsUnknown,
                createdAt));
        // Runs after definitions are filled because InitializeSwitches rejects a switch node whose
        // id is also a block id.
        InitializeSwitches(switchDetectors, createdAt);
    }

    /// <summary>
    /// Returns the stored state as it stands, with no recombination against live samples and no
    /// claim overlay.
    /// </summary>
    internal BlockOccupancyState Read(Guid blockId)
    {
        lock (gate)
        {
            return RequireBlock(blockId);
        }
    }

    internal IReadOnlyList<BlockOccupancyState> Snapshot()
    {
        lock (gate)
        {
            // Ordered by id so that repeated snapshots of the same state list blocks in the same
            // order.
            return Array.AsReadOnly(states.Values.OrderBy(s => s.BlockId).ToArray());
        }
    }

    /// <summary>Occupancy as seen by signal calculation at exactly this engine's latest tick.</summary>
    internal BlockOccupancySnapshot CaptureForSignals(long sequence, SignalFeedbackSnapshot snapshot)
    {
        lock (gate)
        {
            // The caller's sequence must equal the latest pass, and the feedback snapshot must
            // come from this engine's own store, otherwise the signal inputs could mix two passes.
            if (lastTick?.TickSequence != sequence || !ReferenceEquals(snapshot.Source, feedback))
            {
                throw new InvalidDataException("Signal calculation requires this tick's occupancy and input owner.");
            }
            var samples = snapshot.Readings;
            // Logical blocks go through CurrentLogical only; detector blocks through Current and
            // then Project; unbound blocks only through Project, so a claimed known-clear block
            // appears occupied by placement.
            var currentStates = states.ToDictionary(p => p.Key, p =>
                definitions[p.Key].Logical is not null ? CurrentLogical(p.Value, samples)
                    : Project(definitions[p.Key].HasDetectors ? Current(definitions[p.Key], p.Value, samples) : p.Value));
            return new BlockOccupancySnapshot(LayoutId, epoch, sequence,
                new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, BlockOccupancyState>(currentStates))
            {
                FreightProtection = freightProtection,
                TrackWorkProtection = trackWorkProtection,
                Contacts = CurrentContacts(samples),
            };
        }
    }

    /// <summary>Bridge-only senses verified by the caller's expected attempt and runtime epochs.</summary>
    internal BridgeOccupancyObservation CaptureBridgeOccupancy(Guid blockId) =>
        UseCurrentBridgeOccupancy(blockId, observation => observation);

    /// <summary>Keeps one bridge-sense snapshot current while a pass consumes it.</summary>
    internal T UseCurrentBridgeOccupancy<T>(Guid blockId,
                                            Func<BridgeOccupancyObservation, T> read)
    {
        // The delegate runs inside the gate and inside both reading scopes, so it must not
        // re-enter the engine from another thread.
        ArgumentNullException.ThrowIfNull(read);
        lock (gate)
        {
            if (!definitions.TryGetValue(blockId, out var definition)
                    || !definition.IsBridge)
            {
                throw new InvalidDataException("bridge_occupancy_identity_invalid");
            }
            var addresses = definition.Detectors;
            // The outer scope builds the observation and runs the consumer; the inner scope
            // observes again and throws bridge_occupancy_changed if the observation no longer
            // matches, so the result is returned only for an observation that was still current
            // afterwards.
            return feedback.UseCurrentReadings(addresses, current =>
            {
                var observation = ObserveCurrentBridge(definition, current);
                var result = read(observation);
                // Keep the bridge-only sensor generations current until the
                // completed pass has finished using the observation.
                return feedback.UseCurrentReadings(addresses, latest =>
                {
                    if (ObserveCurrentBridge(definition, latest) != observation)
                    {
                        throw new InvalidOperationException(
                            "bridge_occupancy_changed");
                    }
                    return result;
                });
            });
        }
    }

    /// <summary>
    /// Recombines the bridge's stored state with the given samples when it has detectors; an
    /// unbound bridge reports its stored state.
    /// </summary>
    private BridgeOccupancyObservation ObserveCurrentBridge(
        BlockOccupancyDefinition definition,
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        var state = states[definition.BlockId];
        if (definition.HasDetectors)
        {
            state = Current(definition, state, samples);
        }
        return new BridgeOccupancyObservation(definition.BlockId, state,
                                              definition.Detectors,
                                              definition.BridgeOverlay);
    }

    /// <summary>
    /// Builds bridge observations from states already derived for a view, so they match that view's
    /// blocks rather than a fresh read.
    /// </summary>
    private ImmutableDictionary<Guid, BridgeOccupancyObservation> ObserveBridges(
        IReadOnlyDictionary<Guid, BlockOccupancyState> current) =>
        definitions.Values.Where(definition => definition.IsBridge)
            .ToImmutableDictionary(definition => definition.BlockId,
                definition => new BridgeOccupancyObservation(
                    definition.BlockId,
                    current[definition.BlockId],
                    definition.Detectors,
                    definition.BridgeOverlay));

    /// <summary>
    /// A null source means no contacts; an entry with an empty id or no addresses rejects the whole
    /// table.
    /// </summary>
    private static ImmutableDictionary<Guid, ImmutableArray<SensorAddress>> InitializeContacts(
        IReadOnlyDictionary<Guid, ImmutableArray<SensorAddress>>? source)
    {
        if (source is null)
        {
            return ImmutableDictionary<Guid, ImmutableArray<SensorAddress>>.Empty;
        }
        foreach (var (id, addresses) in source)
        {
            if (id == Guid.Empty || addresses.IsDefaultOrEmpty)
            {
                throw new InvalidDataException("contact_definition_invalid");
            }
            foreach (var address in addresses)
            {
                address.Validate();
            }
        }
        return source.ToImmutableDictionary();
    }

    /// <summary>
    /// Lets callers check whether a new timing table differs from this engine's before deciding to
    /// rebuild.
    /// </summary>
    internal bool UsesTimings(DetectorTimingTable other) => timings.SameAs(other);

    /// <summary>
    /// The longest debounce among the block's detectors times SettlingSettleTimes; for example 2
    /// steps gives 8.
    /// </summary>
    private int SettlingTicksBoundFor(BlockOccupancyDefinition definition) =>
        timings.LongestDebounceSteps(definition.Detectors) * SettlingSettleTimes;

    internal int LongestDetectorDebounceSteps { get { lock (gate) { return timings.LongestDebounceSteps(AllDetectors); } } }
    /// <summary>
    /// A detector-bound, non-logical block whose raw sense is currently active reports its stable
    /// tick count; every other case, including unknown ids, reports DebounceTicks (2).
    /// </summary>
    internal int EntryAgeTicks(BlockOccupancyState after)
    {
        ArgumentNullException.ThrowIfNull(after);
        lock (gate)
        {
            return definitions.TryGetValue(after.BlockId, out var definition)
                   && definition.HasDetectors && definition.Logical is null && after.RawSensorState
                ? after.StableTicks : DebounceTicks;
        }
    }

    /// <summary>
    /// Maximum per-block settling bound over the detector-bound, non-logical blocks; when there are
    /// none, DefaultIfEmpty makes it SettlingTicksBound.
    /// </summary>
    internal int LongestSettlingTicksBound
    {
        get
        {
            lock (gate)
            {
                return definitions.Values.Where(row => row.HasDetectors && row.Logical is null)
                    .Select(SettlingTicksBoundFor)
                    .DefaultIfEmpty(SettlingTicksBound)
                    .Max();
            }
        }
    }

    /// <summary>
    /// Advances every distinct detector filter once with this pass's sample; samples must contain
    /// every address in AllDetectors or the indexer throws.
    /// </summary>
    private void StepContacts(IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        foreach (var address in AllDetectors)
        {
            filters[address] = Filter(address).Step(samples[address], timings.For(address));
        }
    }

    /// <summary>
    /// A missing filter counts as Unknown, so a detector that has never been stepped never reads as
    /// settled.
    /// </summary>
    private DetectorFilter Filter(SensorAddress address)
    {
        return filters.TryGetValue(address, out var filter) ? filter : DetectorFilter.Unknown;
    }

    /// <summary>
    /// Walks contacts in id order. It combines each contact's filtered readings, stores the result
    /// as the next baseline and reports the edge only when ContactOccupancyChange.Reported accepts
    /// the pair. The first pass compares against an unknown, inactive reading.
    /// </summary>
    private IReadOnlyList<ContactOccupancyChange> ChangedContacts(
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        List<ContactOccupancyChange> changes = [];
        foreach (var (id, addresses) in contacts.OrderBy(pair => pair.Key))
        {
            // An address missing from samples contributes an unknown, inactive reading instead of
            // throwing.
            var current = Combine(addresses, addresses.Distinct().ToDictionary(address => address,
                address => samples.TryGetValue(address, out var sample)
                    ? Filter(address).Current(sample)
                    : new SensorReading(false, false)));
            SensorReading before = contactReadings.TryGetValue(id, out var previous)
                ? previous : new SensorReading(false, false);
            contactReadings[id] = current;
            if (ContactOccupancyChange.Reported(before, current))
            {
                changes.Add(new ContactOccupancyChange(id, before, current));
            }
        }
        return changes.AsReadOnly();
    }

    /// <summary>
    /// One hysteresis step. A changed input epoch zeroes the stable count and raw sense. An unknown
    /// combined reading yields unknown-and-occupied. A repeated raw sense counts up, capped at the
    /// longest settle steps, and a flipped one restarts at zero. Known/Occupied are then taken from
    /// the detector filters, not from the raw sense.
    /// </summary>
    private BlockOccupancyState Settle(BlockOccupancyDefinition definition,
                                       BlockOccupancyState current,
                                       IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        var combined = Combine(definition, samples);
        var candidate = current;
        if (current.InputEpoch != combined.InputEpoch)
        {
            // Replacement feedback is new evidence, not a persisted raw sense:
            // retained contradiction must not masquerade as progress.
            candidate = candidate with { StableTicks = 0, RawSensorState = false, InputEpoch = combined.InputEpoch };
        }
        if (!combined.Known)
        {
            return candidate with { StableTicks = 0, Known = false, Occupied = true };
        }

        // Example: raw sense already active, StableTicks 3, settle cap 5, sample still active
        // gives 4; a clear sample instead gives raw false and 0.
        candidate = combined.Active == candidate.RawSensorState
            ? candidate with { StableTicks = Math.Min(
                timings.LongestSettleSteps(definition.Detectors),
                candidate.StableTicks + 1) }
            : candidate with { RawSensorState = combined.Active, StableTicks = 0 };

        var filters = definition.Detectors.Select(Filter).ToArray();
        // Any single settled, known, active filter is enough for known-occupied, whatever the
        // other detectors say.
        bool member = filters.Any(filter => filter.Settled && filter.Known && filter.Active);
        // A clear result needs every filter settled and known; until then the previous
        // Known/Occupied values carry over.
        if (member || filters.All(filter => filter.Settled && filter.Known))
        {
            return candidate with { Known = true, Occupied = member };
        }
        // A genuine replacement remains lost until its own profile settles
        // unanimously clear. The old input epoch is not evidence for it.
        return current.InputEpoch != combined.InputEpoch
            ? candidate with { Known = false, Occupied = true }
            : candidate;
    }

    /// <summary>
    /// Read-side projection that never advances filters. Known survives only if the stored state,
    /// the sample and the input epoch all agree. Occupied is true when unknown, when already stored
    /// as occupied, or when any sample is active, so a raw clear sample can never clear a block
    /// here; only a tick can.
    /// </summary>
    private BlockOccupancyState Current(BlockOccupancyDefinition definition,
                                        BlockOccupancyState state,
                                        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        var combined = Combine(definition, samples);
        var epochKnown = state.Known && combined.Known && state.InputEpoch == combined.InputEpoch;
        var current = state with
        {
            Known = epochKnown,
            Occupied = !epochKnown || state.Occupied || combined.Active,
            HeldUntilUtc = !epochKnown || combined.Active ? null : state.HeldUntilUtc,
            Settling = state.Settling && combined.Known && state.InputEpoch == combined.InputEpoch,
        };
        return current;
    }
    /// <summary>
    /// Filtered current readings for each detector address present in samples; addresses absent
    /// from the samples are left out rather than defaulted.
    /// </summary>
    private ImmutableDictionary<SensorAddress, SensorReading> CurrentContacts(
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        return AllDetectors.Where(samples.ContainsKey).ToImmutableDictionary(address => address,
            address => Filter(address).Current(samples[address]));
    }

    /// <summary>Observation-only public contact evidence for an exact runtime acquisition.</summary>
    internal ImmutableDictionary<SensorAddress, SensorReading> ContactReadings(
        IReadOnlyDictionary<SensorAddress, SensorReading> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        lock (gate)
        {
            // Same projection as the signal snapshot's Contacts, taken under the gate so that the
            // filters cannot step in between.
            return CurrentContacts(samples);
        }
    }
    /// <summary>Observation-only public contacts for distinct runtime edge understanding and motion.</summary>
    internal ImmutableDictionary<Guid, ImmutableArray<SensorAddress>> Contacts => contacts;

    /// <summary>
    /// Fixed at construction and validated as non-empty.
    /// </summary>
    internal Guid LayoutId { get; }

    /// <summary>
    /// Identity comparison: a different store with equal content still counts as different.
    /// </summary>
    internal bool UsesFeedback(SensorFeedbackStore source) => ReferenceEquals(feedback, source);

    /// <summary>Same final read and route-specific logical-block inputs published at one exact pass.</summary>
    internal T UseCurrentRouteView<T>(Func<RouteOccupancyView, T> read)
    {
        lock (gate)
        {
            // Reads detectors plus the recorded logical input addresses in one current-reading
            // scope and builds the view from that set.
            return feedback.UseCurrentReadings(ObservedSensors, samples => RouteView(samples, read));
        }
    }

    /// <summary>One pass returned by this engine's ticker, complete with sensors and logical inputs.</summary>
    internal T UseRouteViewAt<T>(BlockOccupancyTick pass,
                                 Func<RouteOccupancyView, T> read)
    {
        lock (gate)
        {
            // Rejects any pass other than the latest one, so the view is built from that pass's
            // own recorded readings.
            RequirePassLocked(pass);
            return RouteView(pass.Readings, read);
        }
    }

    /// <summary>
    /// A pass is accepted only if it carries this engine's process-local epoch and the sequence of
    /// the latest pass.
    /// </summary>
    private void RequirePassLocked(BlockOccupancyTick pass)
    {
        ArgumentNullException.ThrowIfNull(pass);
        if (lastTick is null || pass.RuntimeEpoch != epoch
                || pass.TickSequence != lastTick.TickSequence)
        {
            throw new InvalidOperationException("occupancy_pass_stale");
        }
    }

    /// <summary>
    /// Called only from inside the gate. Every block state is passed through Project, including
    /// logical and unbound blocks, unlike CaptureForSignals.
    /// </summary>
    private T RouteView<T>(IReadOnlyDictionary<SensorAddress, SensorReading> samples,
                           Func<RouteOccupancyView, T> read)
    {
            var currentStates = states.ToDictionary(p => p.Key, p =>
                definitions[p.Key].Logical is not null ? CurrentLogical(p.Value, samples)
                    : definitions[p.Key].HasDetectors ? Current(definitions[p.Key], p.Value, samples)
                    : p.Value)
                .ToDictionary(p => p.Key, p => Project(p.Value));
            var view = new RouteOccupancyView(
                new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, BlockOccupancyState>(
                    currentStates),
                new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, ImmutableArray<string>>(
                    new Dictionary<Guid, ImmutableArray<string>>(blockToConsists)))
            {
                // Bridge observations are built from the projected states, so a claimed bridge
                // appears occupied in both places.
                BridgeOccupancy = ObserveBridges(currentStates),
                FreightProtection = freightProtection,
                TrackWorkProtection = trackWorkProtection,
                Switches = CurrentSwitches(samples),
            };
            // The reader runs while the gate is still held, so the view cannot change underneath
            // it.
            return read(view);
    }

    internal IReadOnlyList<KeyValuePair<SensorInputKey, Guid>> CaptureRouteInputEpochs(
        IReadOnlySet<Guid> blocks,
        RouteOccupancyView view)
    {
        // Monitor.IsEntered checks the calling thread's ownership of the gate, so this guard holds
        // only for a caller already inside a lock on it.
        if (!Monitor.IsEntered(gate))
        {
            throw new InvalidOperationException(
                "Route input capture requires the occupancy gate.");
        }
        // Register each exact provider before validation or snapshot reuse.
        // This closes the interval in which a half-written later input could
        // otherwise stamp an already complete action snapshot as fresh.
        var epochs = new Dictionary<SensorInputKey, Guid>();
        // Builds a map from each hardware input to the epoch its state was derived from, failing
        // with route_hardware_input_stale as soon as any block's evidence cannot be matched to
        // current feedback.
        foreach (var blockId in blocks)
        {
            // An id outside the layout is a definition error, not stale input.
            if (!definitions.TryGetValue(blockId, out var definition))
            {
                throw new InvalidDataException("route_definition_invalid");
            }
            // For a logical block every known recorded logical input, not only the block's own,
            // must still be current; unknown inputs are skipped.
            if (definition.Logical is not null)
            {
                if (!view.Blocks.TryGetValue(blockId, out var logicalBlock)
                        || !logicalBlock.Known)
                {
                    throw new InvalidOperationException("route_hardware_input_stale");
                }
                foreach (var (address, reading) in logicalInputs)
                {
                    if (!reading.Known)
                    {
                        continue;
                    }
                    if (reading.InputEpoch is not { } latestEpoch
                        || !feedback.IsCurrent(address.Input, latestEpoch))
                    {
                        throw new InvalidOperationException("route_hardware_input_stale");
                    }
                    epochs[address.Input] = latestEpoch;
                }
                continue;
            }
            // Unbound blocks contribute no hardware inputs.
            if (!definition.HasDetectors)
            {
                continue;
            }
            // A detector block must be known in the view and carry an input epoch; unknown state
            // cannot be stamped as fresh.
            if (!view.Blocks.TryGetValue(blockId, out var block)
                    || !block.Known || block.InputEpoch is not { } epoch)
            {
                throw new InvalidOperationException("route_hardware_input_stale");
            }
            // Re-captures the detectors now, independently of the samples the view was built from.
            var parts = feedback.Capture(definition.Detectors);
            foreach (var address in definition.Detectors)
            {
                // Each part must carry an epoch that the store still calls current. Two blocks
                // that share an input must also agree on its epoch.
                if (parts[address].InputEpoch is not { } partEpoch
                    || !feedback.IsCurrent(address.Input, partEpoch)
                    || (epochs.TryGetValue(address.Input, out var claimed)
                        && claimed != partEpoch))
                {
                    throw new InvalidOperationException("route_hardware_input_stale");
                }
                epochs[address.Input] = partEpoch;
            }
            // The fresh parts must recombine to the epoch the view's state holds; otherwise that
            // state was derived from different readings.
            if (CombinedEpoch(definition.Detectors.Select(
                    detector => parts[detector].InputEpoch)) != epoch)
            {
                throw new InvalidOperationException("route_hardware_input_stale");
            }
        }
        return Array.AsReadOnly(epochs.ToArray());
    }
}
