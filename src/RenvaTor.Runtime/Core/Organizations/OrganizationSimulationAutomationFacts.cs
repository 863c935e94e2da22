/*
 * Holds a mutable snapshot of automation state for an organization simulation, with one collection
 * per kind of element, keyed mostly by Guid. Callers fill most collections in place because they
 * are get-only; SignalMeta and BlockEndLocks are replaced whole, and the clock values are fixed at
 * construction. Static helpers turn occupancy, time, schedule status and route phase into text or
 * flags. Two record structs carry per-control and per-route values.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class OrganizationSimulationAutomationFacts
{
    internal Dictionary<Guid, bool?> Sensors { get; } = new();
    internal Dictionary<Guid, (bool Known, bool Occupied)> Blocks { get; } = new();
    /// <summary>
    /// Ordinal comparison makes turnout names case-sensitive, so "A1" and "a1" are separate
    /// entries.
    /// </summary>
    internal Dictionary<string, (bool Known, bool Reverse)> Turnouts { get; } = new(StringComparer.Ordinal);
    internal Dictionary<Guid, string> Signals { get; } = new();
    internal Dictionary<Guid, string> SignalAspectNames { get; } = new();
    internal Dictionary<Guid, (string Indication, bool Lit)> SignalIndications { get; } = new();
    /// <summary>
    /// Defaults to an empty frozen dictionary, so readers get an empty map until a caller assigns
    /// one.
    /// </summary>
    internal IReadOnlyDictionary<Guid, SignalRuleIdentity> SignalMeta { get; set; } =
        FrozenDictionary<Guid, SignalRuleIdentity>.Empty;
    internal BlockEndLockSnapshot BlockEndLocks { get; set; } = BlockEndLockSnapshot.Empty;
    internal Dictionary<Guid, OrganizationSimulationAutomationRouteFact> Routes { get; } = new();
    internal Dictionary<Guid, bool> TurnoutSets { get; } = new();
    internal Dictionary<Guid, bool> Schedules { get; } = new();
    internal Dictionary<Guid, (int Value, bool On)> Counters { get; } = new();
    internal Dictionary<Guid, bool> Flagmen { get; } = new();

    internal Dictionary<Guid, bool?> VirtualContacts { get; } = new();
    internal Dictionary<Guid, OrganizationSimulationAutomationControlFact> Controls { get; } = new();
    internal Dictionary<Guid, OrganizationSimulationAutomationBlockFact> BlockFacts { get; } = new();
    internal Dictionary<Guid, HashSet<Guid>> BlockReservations { get; } = new();
    internal Dictionary<Guid, ImmutableArray<Guid>> BlockOccupants { get; } = new();
    internal Dictionary<Guid, NativeAutomationBlockFacts.TrainTravel> TrainTravel { get; } = new();
    internal Dictionary<Guid, Guid> TrainSchedules { get; } = new();
    internal Dictionary<Guid, double?> TrainSpeedsKmh { get; } = new();
    /// <summary>
    /// SortedSet collapses duplicate ids and enumerates them in Guid order.
    /// </summary>
    internal SortedSet<Guid> SchedulesActiveOutward { get; } = new();
    internal Dictionary<Guid, (bool HasPosition, bool WithinTolerance, int? SlotIndex)> Turntables { get; } = new();
    internal List<NativeScheduleOperationTracker.RunView> ScheduleRuns { get; } = [];
    internal Dictionary<Guid, NativeAutomationBlockFacts.TrainPosition> TrainPositions { get; } = new();
    internal string ClockMinute { get; init; } = "";
    internal bool ClockRunning { get; init; }

    /// <summary>
    /// An unknown state gives "unknown" whatever occupied is; (true, false) gives "clear".
    /// </summary>
    internal static string OccupancyDetail(bool known, bool occupied)
        => known ? occupied ? "occupied" : "clear" : "unknown";

    /// <summary>
    /// Converts to UTC first, so 15:30 at +01:00 becomes "14:30"; invariant culture keeps the
    /// 24-hour digits fixed.
    /// </summary>
    internal static string ClockMinuteText(DateTimeOffset time)
        => time.ToUniversalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the listed statuses end a schedule; any other string, in any other casing, counts as
    /// active.
    /// </summary>
    internal static bool ScheduleActive(string status)
        => status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired" or "recovery");

    /// <summary>
    /// A phase that does not parse as a SignalRoutePhase yields false without asking the policy.
    /// </summary>
    internal static bool RouteLocked(string phase)
        => Enum.TryParse<SignalRoutePhase>(phase, out var parsed) && SignalRoutePolicy.IsLockedForRule(parsed);
}

internal readonly record struct OrganizationSimulationAutomationControlFact(
    AutomationDefinitions.ControlKind Kind,
    string Name,
    bool IsOn)
{
    /// <summary>
    /// Lamp is outside the positional parameters, so it is set with an initializer and stays null
    /// otherwise.
    /// </summary>
    internal string Lamp { get; init; }
}

internal readonly record struct OrganizationSimulationAutomationRouteFact(
    bool Locked,
    string Phase,
    Guid? TrainId,
    Guid? AutomationRuleId,
    string AutomationClaimKey,
    bool AutomationReleasePending,
    bool AutomationSuspended);
