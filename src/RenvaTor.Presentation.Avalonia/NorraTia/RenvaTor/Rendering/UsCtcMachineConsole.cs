using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The whole set of wires a machine board has to the server: confirmed positions, the
/// aspect, and the commands. The view fills these from the CTC and hands the console to
/// <see cref="UsCtcMachineView"/> — the view never reaches for a singleton, so it deploys
/// anywhere the machine file goes.
/// </summary>
public sealed record UsCtcMachineCommands(
    Func<string, string> ConfirmedPosition,
    Func<Guid, bool?> SignalClear,
    Func<UsCtcMachineLever, string, Task<string>> ThrowLever,
    Func<UsCtcMachineRoute, Task<string>> RequestRoute,
    Func<UsCtcMachineColumn, Task<string>> StopColumn,
    Func<UsCtcMachineColumn, Task<string>> AllRedColumn,
    Func<Task<string>> AllRedBoard,
    Func<string, string, Task<string>> Rename,
    Func<bool, Task<string>> SetCodeButton);

/// <summary>
/// The machine board's own brain, deliberately free of Avalonia so the dispatching
/// half is provable from a plain test project. The view is a shell over this; the
/// hardware-path decisions — what an Instant machine sends and when, what to do with a
/// KNOB it has no route for, that Code releases the whole staged column — all live here.
/// </summary>
public sealed partial class UsCtcMachineConsole
{
    private sealed partial class ColumnState
    {
        public Dictionary<int, string> Levers { get; } = new();
        public UsCtcMachineKnob? Knob { get; set; }
        public bool Busy { get; set; }
        public string? Message { get; set; }

        /// <summary>Anything touched and not yet committed: a staged lever or knob.</summary>
        public bool Staged => Levers.Count > 0 || Knob is not null;

        public void Clear()
        {
            Levers.Clear();
            Knob = null;
        }
    }

    /// <summary>
    /// State is keyed by column key with an ordinal comparison. Each entry is created on first
    /// touch by StateOf, and only Replace ever removes one.
    /// </summary>
    private readonly Dictionary<string, ColumnState> _states = new(StringComparer.Ordinal);
    private UsCtcMachineCommands _commands;

    public UsCtcMachineConsole(UsCtcMachineLayout machine, UsCtcMachineCommands commands)
    {
        Machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
    }

    public UsCtcMachineLayout Machine { get; private set; }

    /// <summary>Machine-wide feedback — All red board, the Code button. Not a column's.</summary>
    public string? BoardMessage { get; private set; }

    /// <summary>
    /// New plan, same board: the view re-reads the side's markings from the server and
    /// hands them here rather than rebuilding — so pressed levers and turned knobs survive.
    /// </summary>
    public void Replace(UsCtcMachineLayout machine, UsCtcMachineCommands? commands = null)
    {
        Machine = machine ?? throw new ArgumentNullException(nameof(machine));
        if (commands is not null)
        {
            _commands = commands;
        }

        // Columns that are gone from the new plan lose their state. Columns that remain keep their
        // staged levers and knob.
        foreach (var key in _states.Keys.Where(key => machine.Columns.All(c => c.Key != key)).ToList())
        {
            _states.Remove(key);
        }

        // Staging means nothing on an Instant board; a stale one must not survive the
        // plan change or the next Code would fling levers the signalman never touched.
        if (!machine.CodeButton)
        {
            foreach (var state in _states.Values)
            {
                state.Clear();
            }
        }
    }

    /// <summary>
    /// The positions a lever can go to, in the order a tap cycles them: Normal then
    /// Reverse for a two-way, Left / Normal / Right for a three-way.
    /// </summary>
    public static IReadOnlyList<string> PositionsOf(UsCtcMachineLever lever) =>
        lever.Turnout.ThreeWay
            ? new[] { "Left", "Normal", "Right" }
            : new[] { "Normal", "Reverse" };

    /// <summary>
    /// Where the turnout actually is, regardless of what anyone has staged. A three-way
    /// reads its leg from both throws together.
    /// </summary>
    public string ConfirmedOf(UsCtcMachineLever lever)
    {
        var normal = _commands.ConfirmedPosition(lever.Identities[0]);
        if (!lever.Turnout.ThreeWay)
        {
            return UsCtcMachine.Position(normal);
        }

        return UsCtcMachine.ThreeWayLeg(normal, _commands.ConfirmedPosition(lever.Identities[1]));
    }

    /// <summary>
    /// What this lever reads RIGHT NOW, which while staging is the staged position rather
    /// than the turnout's — that is what makes the whole column anticipate on Code.
    /// </summary>
    public string LeverAsSet(UsCtcMachineColumn column, UsCtcMachineLever lever) =>
        StateOf(column).Levers.TryGetValue(lever.Number, out var asSet) ? asSet : ConfirmedOf(lever);

    /// <summary>The turn a knob currently holds staged, or null when none is.</summary>
    public UsCtcMachineKnob? KnobAsSet(UsCtcMachineColumn column) =>
        StateOf(column).Knob;

    /// <summary>Whether this column is staging — anything touched and not yet committed.</summary>
    public bool IsStaged(UsCtcMachineColumn column) => StateOf(column).Staged;

    /// <summary>Whether a command for this column is still in flight.</summary>
    public bool IsBusy(UsCtcMachineColumn column) => StateOf(column).Busy;

    public string? MessageOf(UsCtcMachineColumn column) => StateOf(column).Message;

    /// <summary>
    /// Whether the knob has anywhere to send its column. A knob with nothing that way is
    /// dead rather than sent to be refused — the same rule the board itself follows, and
    /// the reason no column carries an arrow that turns out to be a lie.
    /// </summary>
    public static bool KnobAllowed(UsCtcMachineColumn column, UsCtcMachineKnob turn) => turn switch
    {
        UsCtcMachineKnob.Left => column.Routes[UsCtcMachineDirection.Left].Count > 0,
        UsCtcMachineKnob.Right => column.Routes[UsCtcMachineDirection.Right].Count > 0,
        _ => true,
    };

    /// <summary>
    /// What a knob's route lamp shows: true when any route that way would clear, false
    /// when none would but one answers refused, null when nothing answers. Centre has no
    /// lamp. Asking the clear is free of side effects, so this is safe to poll on every paint.
    /// </summary>
    public bool? KnobLamp(UsCtcMachineColumn column, UsCtcMachineKnob turn)
    {
        if (turn == UsCtcMachineKnob.Center)
        {
            return null;
        }

        var routes = column.Routes[turn == UsCtcMachineKnob.Left ? UsCtcMachineDirection.Left : UsCtcMachineDirection.Right];
        // The clear is asked once per offered route on that side, using the route's entrance
        // signal.
        var clears = routes.Select(route => _commands.SignalClear(route.EntranceSignalNodeId)).ToList();

        // Green if EITHER offered route would clear: turning the knob sends that route
        // and the console throws the levers to meet it, so a second candidate over the
        // same physical levers is also a destination.
        if (clears.Any(signal => signal == true))
        {
            return true;
        }

        // A refused route only shows red when no other route on that side answers clear. If
        // nothing answers at all, the lamp stays unlit.
        return clears.Any(signal => signal == false) ? false : null;
    }

    public async Task LeverAsync(UsCtcMachineColumn column, UsCtcMachineLever lever)
    {
        var positions = PositionsOf(lever);
        var currently = LeverAsSet(column, lever);
        var index = positions.ToList().IndexOf(currently ?? string.Empty);
        // The index is clamped so an unknown or null reading starts the cycle at the second
        // position. For example, a two-way lever reading "Reverse" gives index 1 and next (1+1)%2
        // = 0, which is "Normal". An unrecognised reading gives -1, which is clamped to 0 and so
        // moves to "Reverse".
        var next = positions[(Math.Max(0, index) + 1) % positions.Count];

        var state = StateOf(column);
        state.Message = null;

        if (Machine.CodeButton)
        {
            // Hardware practice: NOTHING is sent. The lever is STAGED and the column
            // anticipates while these are captured — every later route in the column reads
            // the staged set. Then Code commits the lot as one.
            // A tap while the column's commit is still in flight is not staged: that commit
            // clears the staged levers when it finishes.
            if (!state.Busy)
            {
                state.Levers[lever.Number] = next;
            }

            return;
        }

        state.Message = await _commands.ThrowLever(lever, next);
    }

    public async Task KnobAsync(UsCtcMachineColumn column, UsCtcMachineKnob turn)
    {
        var state = StateOf(column);
        // The message is cleared up front, so a staged turn leaves the column with no message
        // rather than a stale one.
        state.Message = null;

        if (!KnobAllowed(column, turn))
        {
            // Not silence: the board already shows the arrow dead, and a click that did
            // nothing would be the only command on the machine with no answer at all.
            state.Message = KnobRefusal("ctc_machine_no_route_that_way", DirectionOf(turn));
            return;
        }

        if (Machine.CodeButton)
        {
            // Same rule as the levers: stage the turn; Code sends it once the levers are committed.
            state.Knob = turn;
            return;
        }

        // Without a Code button, the route is matched against where the turnouts actually are now.
        state.Message = await SendKnobAsync(column, turn, ConfirmedOf);
    }

    public async Task CodeAsync(UsCtcMachineColumn column)
    {
        var state = StateOf(column);
        // Code does nothing on a column with nothing staged, or while a previous commit is still
        // running. That guard is what stops a double press from sending the levers twice.
        if (!state.Staged || state.Busy)
        {
            return;
        }

        state.Busy = true;
        state.Message = null;
        try
        {
            // This snapshot is taken before any lever is thrown, so the knob is matched against
            // the staged destinations. Once the levers move, the staged entries are cleared and
            // the server's confirmed positions may still lag behind.
            var set = column.Levers.ToDictionary(lever => lever.Number, lever => LeverAsSet(column, lever));

            // Levers go out in the column's own order, and only the ones actually staged are
            // thrown. Levers left untouched are never re-sent.
            foreach (var lever in column.Levers.Where(lever => state.Levers.ContainsKey(lever.Number)))
            {
                var refusal = await _commands.ThrowLever(lever, state.Levers[lever.Number]);
                // The first refusal stops the commit and drops the whole staged column, knob
                // included. Any levers already thrown before it stay thrown.
                if (refusal is not null)
                {
                    state.Message = $"Lever {lever.Number}: {refusal}";
                    state.Clear();
                    return;
                }
            }

            // The staged levers are cleared before the knob is sent, so the column no longer reads
            // as staged while the route request is in flight.
            state.Levers.Clear();
            if (state.Knob is { } knob)
            {
                // The knob is taken off before awaiting, so a refusal of the route still leaves
                // the column unstaged.
                state.Knob = null;
                state.Message = await SendKnobAsync(column, knob, lever => set[lever.Number]);
            }
        }
        finally
        {
            // The finally block releases the column even when a command throws, so a failed send
            // cannot leave it stuck busy.
            state.Busy = false;
        }
    }

    public async Task AllRedAsync(UsCtcMachineColumn column)
    {
        var state = StateOf(column);
        // Staging is dropped before the command is awaited, so a later Code cannot undo the
        // all-red.
        state.Clear();
        state.Message = await _commands.AllRedColumn(column);
    }

    public async Task BoardAllRedAsync()
    {
        // Every column's staging is dropped, because the board-wide all-red supersedes anything
        // that was waiting for Code.
        foreach (var state in _states.Values)
        {
            state.Clear();
        }

        BoardMessage = await _commands.AllRedBoard();
    }

    public async Task SetCodeButtonAsync(bool on)
    {
        // Turning the Code button on or off invalidates whatever is staged, in either direction.
        foreach (var state in _states.Values)
        {
            state.Clear();
        }

        BoardMessage = await _commands.SetCodeButton(on);
    }

    public async Task RenameAsync(UsCtcMachineColumn column, string name)
    {
        var state = StateOf(column);
        state.Message = await _commands.Rename(column.Key, name);
    }

    /// <summary>
    /// Why a knob cannot be honoured — and it must ANSWER, never fall silent. The reasons
    /// mean different things to work on.
    /// </summary>
    public static string KnobRefusal(string reason, UsCtcMachineDirection direction)
    {
        var way = direction == UsCtcMachineDirection.Left ? "to the left" : "to the right";
        return reason switch
        {
            // A route exists that way — its levers are not where it needs them.
            "ctc_machine_no_route_for_levers" => $"No route {way} for these levers. Set the levers for a route, then turn the knob again.",
            // Several routes fit the staged levers equally: the console will not choose.
            "ctc_machine_route_ambiguous" => $"Two routes {way} fit these levers equally. Set the route from the board, or remove one of them.",
            _ => $"This control point has no route {way}.",
        };
    }

    // The knob's send, with the levers' assumed destinations spoken rather than read back —
    // during a Code the turnout function is still to come, and reading it would refuse the
    // knob as contradicting levers the same Code then reverses.
    private async Task<string> SendKnobAsync(
        UsCtcMachineColumn column,
        UsCtcMachineKnob turn,
        Func<UsCtcMachineLever, string> leverPosition)
    {
        if (turn == UsCtcMachineKnob.Center)
        {
            return await _commands.StopColumn(column);
        }

        var direction = DirectionOf(turn);
        var byIdentity = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var lever in column.Levers)
        {
            var at = leverPosition(lever);
            if (!lever.Turnout.ThreeWay)
            {
                byIdentity[lever.Identities[0]] = at;
            }
            else
            {
                // A three-way lever reads Left / Normal / Right: each throw is Reverse only
                // toward its own side, Normal otherwise.
                byIdentity[lever.Identities[0]] = at switch { "Left" => "Reverse", "Normal" or "Right" => "Normal", _ => null! };
                byIdentity[lever.Identities[1]] = at switch { "Right" => "Reverse", "Normal" or "Left" => "Normal", _ => null! };
            }
        }

        // Any identity that isn't on one of this column's levers falls back to the turnout's
        // confirmed position.
        var match = UsCtcMachine.MatchRoute(column, direction, identity =>
            byIdentity.TryGetValue(identity, out var position) ? position : _commands.ConfirmedPosition(identity));

        return match.Route is { } route
            ? await _commands.RequestRoute(route)
            : KnobRefusal(match.Refusal, direction);
    }

    private static UsCtcMachineDirection DirectionOf(UsCtcMachineKnob turn) =>
        turn == UsCtcMachineKnob.Left ? UsCtcMachineDirection.Left : UsCtcMachineDirection.Right;

    private ColumnState StateOf(UsCtcMachineColumn column)
    {
        if (!_states.TryGetValue(column.Key, out var state))
        {
            _states[column.Key] = state = new ColumnState();
        }

        return state;
    }
}
