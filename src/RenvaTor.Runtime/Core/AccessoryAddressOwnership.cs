/*
 * Works out which powered turnouts occupy each accessory address of a layout, so that control
 * outputs, lamp outputs and signal heads that share those addresses can be found. Construction
 * resolves the powered turnout bindings and marks turnouts that share an address as ambiguous,
 * unless they form a shared machine. It then builds one index of numeric addresses per connection
 * and one of symbolic addresses per input. Instances come from For, which keeps one per definition
 * object, and the query methods read only these indexes and the lazily built list of driven signal
 * heads.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.MicroNodes;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed class AccessoryAddressOwnership
{
    /// <summary>
    /// Reason codes. TurnoutBindingAmbiguous is written onto bindings in the constructor, and
    /// ControlTurnoutAmbiguous is returned as the problem from ControlTurnout.
    /// </summary>
    internal const string LampTurnoutOwned = "lamp_output_turnout_owned";
    internal const string SignalTurnoutOwned = "signal_output_turnout_owned";
    internal const string ControlTurnoutAmbiguous = "control_output_turnout_ambiguous";
    internal const string TurnoutBindingAmbiguous = "turnout_binding_ambiguous";
    private readonly LayoutRuntimeDefinition definition;
    private readonly FrozenDictionary<(Guid Connection, int Address), TurnoutIdentity[]> turnoutsByAccessory;
    private readonly FrozenDictionary<(SensorInputKey Input, string Address), TurnoutIdentity[]> turnoutsBySymbol;
    /// <summary>
    /// Null until DrivenHeads first runs, after which it holds the filtered head list for reuse.
    /// </summary>
    private NativeSignalHeadBinding[]? drivenHeads;

    private AccessoryAddressOwnership(LayoutRuntimeDefinition definition)
    {
        this.definition = definition;
        var turnouts = RuntimeTurnoutDefinitions.Build(definition).Values
            .Where(row => row.ControlType == TurnoutControlType.Powered)
            .Select(PoweredTurnoutRuntime.Resolve)
            .ToDictionary(row => row.Definition.Id);
        // Groups turnouts by their resolved address. A group of two or more is left untouched only
        // when SharedTurnoutMachines accepts it as one machine. ToArray materialises the groups
        // first because the loop replaces entries in the dictionary being grouped.
        foreach (var ambiguous in turnouts.Values.Where(row => row.Address is not null)
            .GroupBy(row => row.Address!)
            .Where(group => group.Count() > 1).ToArray())
        {
            if (SharedTurnoutMachines.IsSharedMachine(ambiguous.Select(row => row.Definition).ToArray()))
            {
                continue;
            }
            foreach (var row in ambiguous)
            {
                turnouts[row.Definition.Id] = row with { Reason = TurnoutBindingAmbiguous };
            }
        }
        this.TurnoutBindings = turnouts.ToFrozenDictionary();
        // Ambiguous turnouts stay in both indexes, so lookups still find them and callers can test
        // IsAmbiguous.
        var physical = turnouts.Values.Where(row => row.Address is not null).ToArray();
        // Numeric index keyed by connection and accessory number. Rcn213OverNce addresses are left
        // out here and are reachable only through the symbolic index. Each list is sorted by the
        // ordinal string of the identity, so element 0 is deterministic.
        turnoutsByAccessory = physical
            .Where(row => row.Address!.Input.Protocol != TurnoutControlProtocol.Rcn213OverNce)
            .GroupBy(row => (row.Address!.Input.ConnectionId, Address: row.Address!.NumericAddress!.Value))
            .ToFrozenDictionary(group => group.Key,
                group => group.OrderBy(row => row.Definition.Id.ToString(), StringComparer.Ordinal).Select(row => row.Definition.Id).ToArray());
        // Symbolic index keyed by the whole input key and the symbolic address, and it only takes
        // rows that have both a protocol and a symbolic address.
        turnoutsBySymbol = physical
            .Where(row => row.Address!.Input.Protocol is not null && row.Address.SymbolicAddress is not null)
            .GroupBy(row => (row.Address!.Input, Address: row.Address.SymbolicAddress!))
            .ToFrozenDictionary(group => group.Key,
                group => group.OrderBy(row => row.Definition.Id.ToString(), StringComparer.Ordinal).Select(row => row.Definition.Id).ToArray());
        // Only enabled, turnout-capable connections whose id parses to a non-empty GUID are
        // counted, and duplicate ids collapse to one.
        var connections = definition.HardwareConfiguration.Connections
            .Where(row => row.IsEnabled && row.CanTurnoutControl && Guid.TryParse(row.ConnectionId, out var connection) && connection != Guid.Empty)
            .Select(row => Guid.Parse(row.ConnectionId)).Distinct().ToArray();
        // A default connection exists only when exactly one such connection remains. With zero or
        // two connections it is null, and outputs that name no connection then resolve to nothing.
        AccessoryConnection = connections.Length == 1 ? connections[0] : null;
    }

    /// <summary>
    /// Keyed by the definition object's identity and weakly held, so an entry lives only as long as
    /// that definition.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, AccessoryAddressOwnership> Cache = new();

    internal static AccessoryAddressOwnership For(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Cache.GetValue(definition, layout => new AccessoryAddressOwnership(layout));
    }

    internal FrozenDictionary<TurnoutIdentity, PoweredTurnoutBinding> TurnoutBindings { get; }
    internal Guid? AccessoryConnection { get; }
    /// <summary>
    /// An explicitly named connection wins, then the single default. It is null when neither
    /// exists.
    /// </summary>
    internal Guid? Connection(Guid? named) => named ?? AccessoryConnection;
    internal IReadOnlyList<TurnoutIdentity> TurnoutsAt(Guid connection, int address) =>
        turnoutsByAccessory.TryGetValue((connection, address), out var turnouts) ? turnouts : Array.Empty<TurnoutIdentity>();
    internal IReadOnlyList<TurnoutIdentity> TurnoutsAt(SensorInputKey input, string address) =>
        turnoutsBySymbol.TryGetValue((input, address), out var turnouts) ? turnouts : Array.Empty<TurnoutIdentity>();
    internal bool IsAmbiguous(TurnoutIdentity turnout) =>
        TurnoutBindings.TryGetValue(turnout, out var row) && row.Reason == TurnoutBindingAmbiguous;

    /// <summary>
    /// Returns (null, null) when nothing sits at the address. It returns the ambiguity problem when
    /// any match is flagged, or when several matches are not one shared machine. Otherwise it
    /// returns the first match in sorted order.
    /// </summary>
    internal (TurnoutIdentity? Turnout, string? Problem) ControlTurnout(AutomationDefinitions.ControlOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Micro-node targets use the symbolic index, and all other outputs use the numeric index
        // on the resolved connection.
        var turnouts = output.MicroNode is { } target ? TurnoutsAt(target.Input, target.Address)
            : Connection(output.ConnectionId) is { } connection ? TurnoutsAt(connection, output.Address) : Array.Empty<TurnoutIdentity>();
        if (turnouts.Count == 0)
        {
            return (null, null);
        }
        return turnouts.Any(IsAmbiguous) || turnouts.Count > 1 && !SharedTurnoutMachines.IsSharedMachine(
                turnouts.Select(id => TurnoutBindings[id].Definition).ToArray())
            ? (null, ControlTurnoutAmbiguous) : (turnouts[0], null);
    }

    internal bool LampOwnedByTurnout(AutomationDefinitions.LampOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (output.MicroNode is { } target)
        {
            return TurnoutsAt(target.Input, target.Address).Count > 0;
        }
        if (Connection(output.ConnectionId) is not { } connection)
        {
            return false;
        }
        // A signal-head lamp counts as owned if any write address across all its aspects hits a
        // turnout. Other kinds check their single address, or nothing when it has none.
        var addresses = output.Kind == AutomationDefinitions.LampOutputKind.SignalHead
            ? output.Aspects.SelectMany(aspect => aspect.Writes).Select(write => write.Address)
            : output.Address is { } address ? [address] : [];
        return addresses.Any(address => TurnoutsAt(connection, address).Count > 0);
    }

    /// <summary>
    /// A head spans its base address and the next one. For example, base 100 checks turnouts at 100
    /// and 101.
    /// </summary>
    internal bool HeadOwnedByTurnout(NativeSignalHeadBinding head) =>
        head.ConnectionId is { } connection && head.HeadBaseAddress is { } address
        && (TurnoutsAt(connection, address).Count > 0 || TurnoutsAt(connection, address + 1).Count > 0);
    /// <summary>
    /// This is the reverse of HeadOwnedByTurnout. Address 101 matches heads based at 101 or at 100.
    /// </summary>
    internal IReadOnlyList<NativeSignalHeadBinding> DrivenHeadsAt(Guid connection, int address) =>
        DrivenHeads().Where(head => head.ConnectionId == connection
            && (head.HeadBaseAddress == address || head.HeadBaseAddress + 1 == address)).ToArray();
    private NativeSignalHeadBinding[] DrivenHeads()
    {
        if (drivenHeads is not null)
        {
            return drivenHeads;
        }
        // Excludes heads that carry a reason, heads that lack a connection or base address, and
        // heads on virtual masts.
        var virtualMasts = definition.SignalMasts.Where(mast => mast.IsVirtual)
            .Select(mast => mast.MastId).ToHashSet();
        return drivenHeads = SharedSignalHeads.For(definition).Heads
            .Where(head => head.Reason is null && head.ConnectionId is not null && head.HeadBaseAddress is not null
                && !virtualMasts.Contains(head.MastId))
            .ToArray();
    }
}
