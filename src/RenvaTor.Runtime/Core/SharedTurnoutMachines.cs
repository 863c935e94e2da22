/*
 * Finds powered turnouts that share a command address, numbering each qualifying group as one
 * machine so that callers can ask whether points move together. Build groups turnouts by their
 * resolved address and keeps the groups IsSharedMachine accepts. It numbers those groups in a
 * stable order; Same, IsShared, Siblings and AnySame then compare those numbers. When no group
 * qualifies, Build returns the shared None instance.
 */
using System.Collections.Frozen;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>Turnout roster points whose commands go to one machine address, so one field drives them all.</summary>
internal sealed class SharedTurnoutMachines
{
    /// <summary>
    /// With an empty map, None treats every point as unshared and same only as itself.
    /// </summary>
    internal static readonly SharedTurnoutMachines None = new(FrozenDictionary<TurnoutIdentity, int>.Empty);

    /// <remarks>Control is identical by construction — the group is keyed on the address.</remarks>
    internal static SharedTurnoutMachines Build(IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> turnouts)
    {
        ArgumentNullException.ThrowIfNull(turnouts);
        var driven = new Dictionary<TurnoutFeedbackAddress, List<TurnoutIdentity>>();
        foreach (var definition in turnouts.Values)
        {
            // Turnouts without a command address are left out of every group.
            var address = CommandAddress(definition);
            if (address is null) continue;
            if (!driven.TryGetValue(address, out var group)) driven[address] = group = [];
            group.Add(definition.Id);
        }

        var machineOf = new Dictionary<TurnoutIdentity, int>();
        var machine = 0;
        // Ordering groups by their smallest member's string makes machine numbers independent of
        // dictionary enumeration order.
        foreach (var group in driven.Values
            .Where(group => IsSharedMachine(group.Select(id => turnouts[id]).ToArray()))
            .OrderBy(group => group.Min(id => id.ToString()), StringComparer.Ordinal))
        {
            foreach (var id in group) machineOf[id] = machine;
            machine++;
        }

        // None is returned when no group qualifies.
        return machine == 0 ? None : new SharedTurnoutMachines(machineOf.ToFrozenDictionary());
    }

    /// <summary>
    /// Needs two or more points, each on a different node. Example: A on n1 and B on n2 qualify; A
    /// and B both on n1 do not.
    /// </summary>
    internal static bool IsSharedMachine(IReadOnlyCollection<TurnoutIdentity> members) =>
        members.Count > 1 && members.Select(id => id.NodeId).Distinct().Count() == members.Count;

    /// <summary>
    /// Also rejects the group if any member is controlled through a single decoder.
    /// </summary>
    internal static bool IsSharedMachine(IReadOnlyCollection<RuntimeTurnoutDefinition> members) =>
        IsSharedMachine(members.Select(row => row.Id).ToArray())
        && members.All(row => row.Control?.SingleDecoder is null);

    private readonly FrozenDictionary<TurnoutIdentity, int> machineOf;

    private SharedTurnoutMachines(FrozenDictionary<TurnoutIdentity, int> machineOf) => this.machineOf = machineOf;

    /// <summary>
    /// A point is always the same as itself, even if unshared; otherwise both points must be
    /// numbered, with equal numbers.
    /// </summary>
    internal bool Same(TurnoutIdentity left, TurnoutIdentity right) =>
        left == right || machineOf.TryGetValue(left, out var a) && machineOf.TryGetValue(right, out var b) && a == b;

    internal bool IsShared(TurnoutIdentity point) => machineOf.ContainsKey(point);

    /// <summary>The other roster points this field drives, in a stable `ToString()` order.</summary>
    internal IEnumerable<TurnoutIdentity> Siblings(TurnoutIdentity point) =>
        machineOf.TryGetValue(point, out var machine)
            ? machineOf.Where(row => row.Value == machine && row.Key != point).Select(row => row.Key)
                .OrderBy(id => id.ToString(), StringComparer.Ordinal)
            : [];

    internal bool AnySame(IEnumerable<TurnoutIdentity> points, TurnoutIdentity point) => points.Any(candidate => Same(candidate, point));

    /// <summary>
    /// Only powered turnouts resolve an address; every other control type yields null.
    /// </summary>
    private static TurnoutFeedbackAddress? CommandAddress(RuntimeTurnoutDefinition definition) =>
        definition.ControlType is TurnoutControlType.Powered ? PoweredTurnoutRuntime.Resolve(definition).Address : null;
}
