using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

// The one owner of a session's automation objects: the fast clock, counters, flagmen and panel
// controls. Every change is a stamped transaction: a Prepare* call computes the next snapshot and
// the edges it produces against the stamp the caller read, ValidatePrepared checks that nothing
// committed meanwhile, and CommitPrepared publishes it under the next revision. Callers run the
// three steps inside UseGuard; Capture reads the published snapshot without the guard.
internal sealed class AutomationStateRuntime
{
    private readonly object gate = new();
    private readonly AutomationDefinitions definitions;
    private readonly bool rulesRelease;
    private Snapshot current;

    private AutomationStateRuntime(AutomationDefinitions definitions, Snapshot initial, bool rulesRelease)
    {
        this.definitions = definitions;
        this.rulesRelease = rulesRelease;
        current = initial;
    }

    internal sealed record ClockState(DateTimeOffset Time, float Ratio, bool Running);

    // A flagman's memory: whether it is on and for how long, whether its trigger is held, whether
    // it waits for the operator's reset, and whether a reset disarmed it until the trigger drops.
    internal sealed record FlagmanState(bool IsOn, TimeSpan OnElapsed, bool TriggerHeld, bool ManualResetRequested, bool Disarmed)
    {
        internal static FlagmanState Off { get; } = new(false, TimeSpan.Zero, false, false, false);
    }

    // A control's state: on or off, the lamp a rule set (null when none did), and how many times it
    // changed. A pressed push button carries the time left until it releases itself.
    internal sealed record ControlState(bool IsOn, AutomationDefinitions.LampState? Lamp, long Changes)
    {
        internal TimeSpan? ReleaseIn { get; init; }
    }

    // What a session starts from: the clock, counter values and flagman memory, with the control
    // positions and lamps a saved state left.
    internal sealed record Seed(ClockState Clock, ImmutableDictionary<Guid, int> Counters, ImmutableDictionary<Guid, FlagmanState> Flagmen)
    {
        internal ImmutableDictionary<Guid, bool> Controls { get; init; } = ImmutableDictionary<Guid, bool>.Empty;

        internal ImmutableDictionary<Guid, AutomationDefinitions.LampState> Lamps { get; init; } =
            ImmutableDictionary<Guid, AutomationDefinitions.LampState>.Empty;
    }

    internal sealed record Snapshot(
        AutomationStamp Stamp,
        ClockState Clock,
        ImmutableDictionary<Guid, int> Counters,
        ImmutableDictionary<Guid, long> CounterCrossings,
        ImmutableDictionary<Guid, FlagmanState> Flagmen,
        ImmutableDictionary<Guid, ControlState> Controls,
        bool Retired)
    {
        // The clock minute the flagmen last learnt; null before the first observation.
        internal DateTimeOffset? ObservedMinute { get; init; }
    }

    internal enum EdgeKind
    {
        Clock,
        ClockMinute,
        CounterEquals,
        FlagmanState,
        ControlState,
        ControlLamp,
        Retired,
    }

    // One thing a transaction changed: its kind, the object it touched, and a detail word ("on" or
    // "off" for counters, flagmen and controls; the minute for a clock minute).
    internal sealed record Edge(EdgeKind Kind, Guid? ObjectId, string? Detail);

    internal sealed record PreparedChange(AutomationStamp Expected, Snapshot Snapshot, ImmutableArray<Edge> Edges);

    internal abstract record Command;

    internal sealed record SetClock(ClockState Clock) : Command;

    internal sealed record ChangeControl(Guid Id, ControlChange Change) : Command;

    internal sealed record SetControlLamp(Guid Id, AutomationDefinitions.LampState? Lamp) : Command;

    internal sealed record ChangeCounter(Guid Id, CounterAction Action) : Command
    {
        internal int Amount { get; init; } = 1;

        internal int Value { get; init; }
    }

    internal sealed record TriggerFlagman(Guid Id) : Command;

    internal enum ControlChange
    {
        On,
        Off,
        Toggle,
        Press,
        PressAndHold,
        Release,
    }

    internal enum CounterAction
    {
        Increment,
        Decrement,
        Reset,
        Set,
    }

    // One memory step's inputs: each flagman's trigger level (null when unknown), block occupancy by
    // id text (null when unknown), the other flagmen's levels, and — when the caller decided them —
    // the flagmen whose trigger and condition fire this step.
    internal sealed record MemoryInputs(
        ImmutableDictionary<Guid, bool?> Levels,
        ImmutableDictionary<string, bool?> Blocks,
        ImmutableDictionary<Guid, bool>? Flagmen = null)
    {
        internal ImmutableHashSet<Guid>? FireDecisions { get; init; }
    }

    /// <summary>
    /// A fresh session: the clock stopped at now (or at the authored starting minute of that day)
    /// with the authored ratio, counters at their authored values, every flagman off, and every
    /// control in its normal position with no lamp set.
    /// </summary>
    internal static Seed FreshSession(AutomationDefinitions definitions, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        var utc = now.ToUniversalTime();
        var time = new DateTimeOffset(utc.UtcTicks - utc.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        if (definitions.InitialClockStartMinute is { } minute)
        {
            time = new DateTimeOffset(time.UtcDateTime.Date, TimeSpan.Zero).AddMinutes(minute);
        }
        return new Seed(
            new ClockState(time, definitions.InitialClockRatio, false),
            definitions.Counters.ToImmutableDictionary(item => item.Id, item => item.Value),
            definitions.Flagmen.ToImmutableDictionary(item => item.Id, _ => FlagmanState.Off))
        {
            Controls = definitions.Controls.ToImmutableDictionary(item => item.Id,
                item => item.Kind != AutomationDefinitions.ControlKind.PushButton && item.NormalOn),
        };
    }

    /// <summary>
    /// The owner at revision 1 of the lineage's generation. Counters, flagmen and controls the seed
    /// does not name start as a fresh session would; objects the definitions do not name are
    /// dropped.
    /// </summary>
    internal static AutomationStateRuntime Create(
        AutomationDefinitions definitions,
        Guid epoch,
        SimulationExecutionScope scope,
        AutomationLineage lineage,
        Seed seed,
        bool rulesRelease)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(lineage);
        ArgumentNullException.ThrowIfNull(seed);
        if (epoch == Guid.Empty || !scope.IsValid || lineage.OpsSessionId != scope.SessionId || lineage.Generation <= 0)
        {
            throw new InvalidDataException("automation_owner_identity_invalid");
        }
        var counters = definitions.Counters.ToImmutableDictionary(item => item.Id,
            item => seed.Counters.TryGetValue(item.Id, out var value) ? value : item.Value);
        var flagmen = definitions.Flagmen.ToImmutableDictionary(item => item.Id,
            item => seed.Flagmen.GetValueOrDefault(item.Id) ?? FlagmanState.Off);
        var controls = definitions.Controls.ToImmutableDictionary(item => item.Id,
            item => new ControlState(
                item.Kind != AutomationDefinitions.ControlKind.PushButton
                    && (seed.Controls.TryGetValue(item.Id, out var on) ? on : item.NormalOn),
                item.Lamp is not null && seed.Lamps.TryGetValue(item.Id, out var lamp) ? lamp : null,
                0));
        var snapshot = new Snapshot(
            new AutomationStamp(epoch, scope, lineage.Generation, 1),
            seed.Clock,
            counters,
            definitions.Counters.ToImmutableDictionary(item => item.Id, _ => 0L),
            flagmen,
            controls,
            false);
        return new AutomationStateRuntime(definitions, snapshot, rulesRelease);
    }

    /// <summary>
    /// Whether a counter is on at a value, as the panel-control rules decide it.
    /// </summary>
    internal static bool IsCounterOn(AutomationDefinitions.Counter counter, int value) =>
        NativePanelControlRules.CounterOn(counter, value);

    /// <summary>
    /// The lamp a control shows: none without a lamp; else the lamp a rule set, or lit (flashing
    /// when the lamp flashes when lit) while on, and the normal lamp or off while off.
    /// </summary>
    internal static AutomationDefinitions.LampState? EffectiveLamp(AutomationDefinitions.Control control, ControlState state)
    {
        if (control.Lamp is not { } lamp)
        {
            return null;
        }
        if (state.Lamp is { } set)
        {
            return set;
        }
        return state.IsOn
            ? lamp.Lit with { Flash = lamp.FlashWhenLit }
            : control.Normal ?? AutomationDefinitions.LampState.Off;
    }

    internal Snapshot Capture() => Volatile.Read(ref current);

    internal T UseGuard<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (gate)
        {
            return action();
        }
    }

    internal PreparedChange PrepareCommand(AutomationStamp expected, Command command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var before = Expect(expected);
        var edges = ImmutableArray.CreateBuilder<Edge>();
        var after = command switch
        {
            SetClock set => ApplyClock(before, set.Clock, edges),
            ChangeControl change => ApplyControl(before, change, edges),
            SetControlLamp lamp => ApplyLamp(before, lamp, edges),
            ChangeCounter counter => ApplyCounter(before, counter, edges),
            TriggerFlagman trigger => ApplyTrigger(before, trigger, edges),
            _ => throw new InvalidOperationException("automation_command_unknown"),
        };
        return new PreparedChange(expected, after, edges.ToImmutable());
    }

    /// <summary>
    /// Advances a running clock by the elapsed time times its ratio; a stopped or frozen clock
    /// stays.
    /// </summary>
    internal PreparedChange PrepareClock(AutomationStamp expected, TimeSpan elapsed)
    {
        var before = Expect(expected);
        if (elapsed < TimeSpan.Zero)
        {
            throw new InvalidOperationException("automation_clock_elapsed_invalid");
        }
        var clock = before.Clock;
        if (!clock.Running || clock.Ratio <= 0 || elapsed == TimeSpan.Zero)
        {
            return new PreparedChange(expected, before, ImmutableArray<Edge>.Empty);
        }
        var advanced = clock with { Time = clock.Time.AddTicks((long)(elapsed.Ticks * (double)clock.Ratio)) };
        return new PreparedChange(expected, before with { Clock = advanced },
            ImmutableArray.Create(new Edge(EdgeKind.Clock, null, null)));
    }

    /// <summary>
    /// Lets the flagmen learn the clock's minute: the next minute is an edge; a first reading or a
    /// jump (a set, a wrap, a rewind) only re-bases the observed minute.
    /// </summary>
    internal PreparedChange PrepareMinuteObservation(AutomationStamp expected)
    {
        var before = Expect(expected);
        var time = before.Clock.Time;
        var minute = new DateTimeOffset(time.UtcTicks - time.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
        if (before.ObservedMinute == minute)
        {
            return new PreparedChange(expected, before, ImmutableArray<Edge>.Empty);
        }
        var edges = before.ObservedMinute is { } observed && observed.AddMinutes(1) == minute
            ? ImmutableArray.Create(new Edge(EdgeKind.ClockMinute, null, minute.ToString("HH:mm")))
            : ImmutableArray<Edge>.Empty;
        return new PreparedChange(expected, before with { ObservedMinute = minute }, edges);
    }

    /// <summary>
    /// One memory step of tick: pressed push buttons count down and release themselves, and each
    /// flagman takes its trigger level into its memory mode.
    /// </summary>
    internal PreparedChange PrepareMemory(AutomationStamp expected, long tick, TimeSpan elapsed, MemoryInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var before = Expect(expected);
        if (tick <= 0 || elapsed < TimeSpan.Zero)
        {
            throw new InvalidOperationException("automation_memory_step_invalid");
        }
        var edges = ImmutableArray.CreateBuilder<Edge>();
        var controls = before.Controls.ToBuilder();
        foreach (var pair in before.Controls)
        {
            if (pair.Value.ReleaseIn is not { } left)
            {
                continue;
            }
            var remaining = left - elapsed;
            controls[pair.Key] = remaining > TimeSpan.Zero
                ? pair.Value with { ReleaseIn = remaining }
                : Switch(pair.Key, pair.Value, false, false, edges) with { ReleaseIn = null };
        }
        var flagmen = before.Flagmen.ToBuilder();
        foreach (var flagman in definitions.Flagmen)
        {
            if (!before.Flagmen.TryGetValue(flagman.Id, out var state))
            {
                continue;
            }
            var next = Remember(flagman, state, elapsed, inputs);
            if (next.IsOn != state.IsOn)
            {
                edges.Add(new Edge(EdgeKind.FlagmanState, flagman.Id, next.IsOn ? "on" : "off"));
            }
            flagmen[flagman.Id] = next;
        }
        return new PreparedChange(expected,
            before with { Controls = controls.ToImmutable(), Flagmen = flagmen.ToImmutable() },
            edges.ToImmutable());
    }

    /// <summary>
    /// The last transaction: the clock stops and the owner is retired, so no later one prepares.
    /// </summary>
    internal PreparedChange PrepareRetirement(AutomationStamp expected)
    {
        var before = Expect(expected);
        return new PreparedChange(expected,
            before with { Clock = before.Clock with { Running = false }, Retired = true },
            ImmutableArray.Create(new Edge(EdgeKind.Retired, null, null)));
    }

    internal void ValidatePrepared(PreparedChange prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        var now = Capture();
        if (now.Stamp != prepared.Expected)
        {
            throw new InvalidOperationException("automation_stamp_stale");
        }
        if (now.Retired)
        {
            throw new InvalidOperationException("automation_owner_retired");
        }
        if (now.Stamp.Revision == long.MaxValue)
        {
            throw new InvalidOperationException("automation_revision_overflow");
        }
    }

    internal void CommitPrepared(PreparedChange prepared)
    {
        lock (gate)
        {
            ValidatePrepared(prepared);
            var stamp = prepared.Expected with { Revision = prepared.Expected.Revision + 1 };
            Volatile.Write(ref current, prepared.Snapshot with { Stamp = stamp });
        }
    }

    /// <summary>
    /// The operator's reset: the flagman goes off at once and, while its trigger is still held,
    /// stays disarmed until the trigger drops. Returns the refusal, or null when committed.
    /// </summary>
    internal string? CommitFlagmanReset(Guid id)
    {
        lock (gate)
        {
            var before = Capture();
            if (before.Retired)
            {
                return "automation_owner_retired";
            }
            if (!before.Flagmen.TryGetValue(id, out var state))
            {
                return "automation_flagman_unknown";
            }
            var edges = state.IsOn
                ? ImmutableArray.Create(new Edge(EdgeKind.FlagmanState, id, "off"))
                : ImmutableArray<Edge>.Empty;
            var reset = new FlagmanState(false, TimeSpan.Zero, state.TriggerHeld, false, state.TriggerHeld);
            var prepared = new PreparedChange(before.Stamp,
                before with { Flagmen = before.Flagmen.SetItem(id, reset) }, edges);
            try
            {
                CommitPrepared(prepared);
            }
            catch (InvalidOperationException exception)
            {
                return exception.Message;
            }
            return null;
        }
    }

    private Snapshot Expect(AutomationStamp expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var now = Capture();
        if (now.Stamp != expected)
        {
            throw new InvalidOperationException("automation_stamp_stale");
        }
        if (now.Retired)
        {
            throw new InvalidOperationException("automation_owner_retired");
        }
        return now;
    }

    private static Snapshot ApplyClock(Snapshot before, ClockState clock, ImmutableArray<Edge>.Builder edges)
    {
        ArgumentNullException.ThrowIfNull(clock);
        if (!float.IsFinite(clock.Ratio) || clock.Ratio < 0)
        {
            throw new InvalidOperationException("automation_clock_ratio_invalid");
        }
        if (clock != before.Clock)
        {
            edges.Add(new Edge(EdgeKind.Clock, null, null));
        }
        return before with { Clock = clock };
    }

    private Snapshot ApplyControl(Snapshot before, ChangeControl change, ImmutableArray<Edge>.Builder edges)
    {
        var definition = definitions.Controls.FirstOrDefault(item => item.Id == change.Id);
        if (definition is null || !before.Controls.TryGetValue(change.Id, out var state))
        {
            throw new InvalidOperationException("automation_control_unknown");
        }
        var next = change.Change switch
        {
            ControlChange.On => Switch(change.Id, state, true, false, edges) with { ReleaseIn = null },
            ControlChange.Off => Switch(change.Id, state, false, false, edges) with { ReleaseIn = null },
            ControlChange.Toggle => Switch(change.Id, state, !state.IsOn, false, edges) with { ReleaseIn = null },
            ControlChange.Press => Push(change.Id, definition, state, PushButtonOperation.Press, edges),
            ControlChange.PressAndHold => Push(change.Id, definition, state, PushButtonOperation.PressAndHold, edges),
            ControlChange.Release => Push(change.Id, definition, state, PushButtonOperation.Release, edges),
            _ => throw new InvalidOperationException("automation_control_change_invalid"),
        };
        return before with { Controls = before.Controls.SetItem(change.Id, next) };
    }

    // A push-button operation as the panel-control rules give it (under this catalog's rule
    // release): the state it sets, whether it counts even when the state stays, and when the
    // button lets go — after the control's pulse, by a release, or at once.
    private ControlState Push(Guid id, AutomationDefinitions.Control definition, ControlState state,
        PushButtonOperation operation, ImmutableArray<Edge>.Builder edges)
    {
        var effect = NativePanelControlRules.PushButton(operation, rulesRelease);
        var next = Switch(id, state, effect.On, effect.EveryTime, edges);
        return effect.Release switch
        {
            PushButtonRelease.AfterPulse => next with { ReleaseIn = TimeSpan.FromMilliseconds(Math.Max(0, definition.PulseMs)) },
            PushButtonRelease.ByRelease => next with { ReleaseIn = null },
            _ => Switch(id, next, false, false, edges) with { ReleaseIn = null },
        };
    }

    private Snapshot ApplyLamp(Snapshot before, SetControlLamp change, ImmutableArray<Edge>.Builder edges)
    {
        var definition = definitions.Controls.FirstOrDefault(item => item.Id == change.Id);
        if (definition is null || !before.Controls.TryGetValue(change.Id, out var state))
        {
            throw new InvalidOperationException("automation_control_unknown");
        }
        if (definition.Lamp is null)
        {
            throw new InvalidOperationException("automation_control_has_no_lamp");
        }
        if (state.Lamp == change.Lamp)
        {
            return before;
        }
        edges.Add(new Edge(EdgeKind.ControlLamp, change.Id, change.Lamp?.Word));
        return before with { Controls = before.Controls.SetItem(change.Id, state with { Lamp = change.Lamp }) };
    }

    private Snapshot ApplyCounter(Snapshot before, ChangeCounter change, ImmutableArray<Edge>.Builder edges)
    {
        var counter = definitions.Counters.FirstOrDefault(item => item.Id == change.Id);
        if (counter is null || !before.Counters.TryGetValue(change.Id, out var value))
        {
            throw new InvalidOperationException("automation_counter_unknown");
        }
        var operation = change.Action switch
        {
            CounterAction.Increment => CounterOperation.Increment,
            CounterAction.Decrement => CounterOperation.Decrement,
            CounterAction.Reset => CounterOperation.Reset,
            CounterAction.Set => CounterOperation.Set,
            _ => throw new InvalidOperationException("automation_counter_value_invalid"),
        };
        int result;
        try
        {
            result = NativePanelControlRules.CounterNext(counter, value, operation, change.Amount, change.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new InvalidOperationException("automation_counter_value_invalid");
        }
        if (result == value)
        {
            return before;
        }
        var crossings = before.CounterCrossings;
        // A counter's edge is its on state turning; each one counts a crossing generation.
        var on = IsCounterOn(counter, result);
        if (on != IsCounterOn(counter, value))
        {
            crossings = crossings.SetItem(change.Id, crossings.GetValueOrDefault(change.Id) + 1);
            edges.Add(new Edge(EdgeKind.CounterEquals, change.Id, on ? "on" : "off"));
        }
        return before with { Counters = before.Counters.SetItem(change.Id, result), CounterCrossings = crossings };
    }

    private Snapshot ApplyTrigger(Snapshot before, TriggerFlagman trigger, ImmutableArray<Edge>.Builder edges)
    {
        if (!before.Flagmen.TryGetValue(trigger.Id, out var state))
        {
            throw new InvalidOperationException("automation_flagman_unknown");
        }
        if (state.IsOn)
        {
            return before;
        }
        edges.Add(new Edge(EdgeKind.FlagmanState, trigger.Id, "on"));
        return before with
        {
            Flagmen = before.Flagmen.SetItem(trigger.Id,
                state with { IsOn = true, OnElapsed = TimeSpan.Zero, ManualResetRequested = false, Disarmed = false }),
        };
    }

    private static ControlState Switch(Guid id, ControlState state, bool on, bool everyTime, ImmutableArray<Edge>.Builder edges)
    {
        if (state.IsOn == on && !everyTime)
        {
            return state;
        }
        edges.Add(new Edge(EdgeKind.ControlState, id, on ? "on" : "off"));
        return state with { IsOn = on, Changes = state.Changes + 1 };
    }

    // One flagman's memory step. An unknown level keeps the memory as it is (a timer still runs).
    // A disarmed flagman ignores its trigger until the trigger drops.
    private static FlagmanState Remember(AutomationDefinitions.Flagman flagman, FlagmanState state, TimeSpan elapsed, MemoryInputs inputs)
    {
        var level = inputs.Levels.GetValueOrDefault(flagman.Id);
        var held = level ?? state.TriggerHeld;
        var disarmed = state.Disarmed && held;
        var fires = !disarmed && (inputs.FireDecisions is { } decided ? decided.Contains(flagman.Id) : level == true);
        var rising = fires && !state.TriggerHeld;
        var on = state.IsOn;
        var resetRequested = state.ManualResetRequested;
        switch (flagman.Mode)
        {
            case AutomationDefinitions.Memory.Automatic:
                on = level is null ? on : fires;
                break;
            case AutomationDefinitions.Memory.Manual:
                // Stays on until the operator resets it; once the trigger drops it asks for that.
                on = on || fires;
                resetRequested = on && !held;
                break;
            case AutomationDefinitions.Memory.Timer:
                // Runs once per trigger: a trigger still held after the time is up fires no more.
                if (!on && rising)
                {
                    on = true;
                    state = state with { OnElapsed = TimeSpan.Zero };
                }
                else if (on && state.OnElapsed + elapsed >= TimeSpan.FromMilliseconds(flagman.DurationMs))
                {
                    on = false;
                }
                break;
            case AutomationDefinitions.Memory.ByTrain:
                // Released once the target block is known free and the trigger no longer holds.
                var block = Guid.TryParse(flagman.TargetId, out var blockId) ? blockId.ToString("D") : flagman.TargetId;
                on = fires || (on && !(inputs.Blocks.GetValueOrDefault(block) == false && !held));
                break;
            case AutomationDefinitions.Memory.ByIndicator:
                on = fires || (on && Indicator(flagman, inputs) != false);
                break;
            case AutomationDefinitions.Memory.WithIndicator:
                on = fires || Indicator(flagman, inputs) == true || (on && Indicator(flagman, inputs) is null && held);
                break;
            case AutomationDefinitions.Memory.Toggle:
                on = rising ? !on : on;
                break;
        }
        var onElapsed = !on ? TimeSpan.Zero : state.IsOn ? state.OnElapsed + elapsed : TimeSpan.Zero;
        return new FlagmanState(on, onElapsed, held, on && resetRequested, disarmed);
    }

    private static bool? Indicator(AutomationDefinitions.Flagman flagman, MemoryInputs inputs) =>
        inputs.Flagmen is { } levels && Guid.TryParse(flagman.TargetId, out var id) && levels.TryGetValue(id, out var on)
            ? on
            : null;
}
