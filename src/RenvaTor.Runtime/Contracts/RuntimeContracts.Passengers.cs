/*
 * Validates conductor passenger commands and holds the records they carry. ValidCommand first
 * rejects any command that fills a field belonging to another role. It then branches on Action so
 * that each passenger field is accepted only for its own action. Save hands its plan to ValidPlan
 * and Allocate hands its rows to ValidAllocations. ValidPlan checks limits and uniqueness, then
 * walks the stops in order and counts riders against the total seats. Every check is a pure
 * function of its argument, with no shared state.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPassengerParkedCut(
    Guid CutId,
    int LegIndex,
    ImmutableArray<Guid> CarIds,
    long SetoutMoveSequence,
    bool SecuredForPickup,
    ImmutableArray<SimulationPassengerTrackSpan> Footprint);

public sealed record SimulationPassengerPlan(
    ImmutableArray<SimulationPassengerCapacity> Capacity,
    ImmutableArray<SimulationPassengerGroup> Groups);

public sealed record SimulationPassengerProgress(
    SimulationPassengerGroup Group,
    string Status)
{
    /// <summary>
    /// Defaults to an empty array rather than a default one, so an unset value can still be
    /// enumerated.
    /// </summary>
    public ImmutableArray<SimulationPassengerAllocation> Allocations { get; init; } = [];

    /// <summary>
    /// Left out of the serialized JSON while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? AcceptedCount { get; init; }
}

public static class SimulationPassengerProtocol
{
    /// <summary>
    /// This is the lowest BoardLegIndex a group may have. ValidPlan always adds it to the stop
    /// list, so it always takes one of the MaximumStops slots.
    /// </summary>
    public const int OriginLegIndex = -1;
    public const int MaximumGroups = 16;
    public const int MaximumStops = 16;
    public const int MaximumCapacityUnits = 32;
    public const int MaximumCount = 10_000;
    public const string Save = "save-conductor-passengers";
    public const string Board = "board-conductor-passengers";
    public const string Alight = "alight-conductor-passengers";
    public const string ClearPlatform = "clear-conductor-platform";
    public const string SecureForSwitching = "secure-conductor-platform-for-switching";
    public const string Allocate = "allocate-conductor-passengers";
    public const string SecureParkedCoaches = "secure-conductor-parked-coaches";

    /// <summary>
    /// True only for the seven action strings declared above; ordinal string equality is used.
    /// </summary>
    public static bool IsAction(string action) =>
        action is Save or Board or Alight or ClearPlatform or SecureForSwitching or
            Allocate or SecureParkedCoaches;

    public static bool ValidPlan(SimulationPassengerPlan? plan)
    {
        // Names must be already trimmed, at most 240 characters, and free of control or surrogate
        // characters. AlightLegIndex must be greater than BoardLegIndex and below 64.
        // RollingStockId and GroupId values must each be unique within the plan.
        if (plan is null || plan.Capacity.IsDefaultOrEmpty ||
            plan.Capacity.Length > MaximumCapacityUnits ||
            plan.Groups.IsDefaultOrEmpty || plan.Groups.Length > MaximumGroups ||
            plan.Capacity.Any(row => row is null || row.RollingStockId == Guid.Empty ||
                row.Seats is < 1 or > MaximumCount) ||
            plan.Capacity.Select(row => row.RollingStockId).Distinct().Count()
                != plan.Capacity.Length ||
            plan.Groups.Any(group => group is null || group.GroupId == Guid.Empty ||
                string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > 240 ||
                group.Name != group.Name.Trim() || group.Name.Any(char.IsControl) ||
                group.Name.Any(char.IsSurrogate) || group.Count is < 1 or > MaximumCount ||
                group.BoardLegIndex < OriginLegIndex ||
                group.AlightLegIndex <= group.BoardLegIndex ||
                group.AlightLegIndex >= 64) ||
            plan.Groups.Select(group => group.GroupId).Distinct().Count()
                != plan.Groups.Length)
            return false;
        // Collects every board and alight index plus the origin, removes duplicates and sorts
        // them. For example, groups going from −1 to 2 and from 0 to 2 give the stops −1, 0, 2.
        var stops = plan.Groups.SelectMany(
            group => new[] { group.BoardLegIndex, group.AlightLegIndex })
            .Append(OriginLegIndex).Distinct().Order().ToArray();
        if (stops.Length > MaximumStops)
            return false;
        var capacity = plan.Capacity.Sum(row => row.Seats);
        var onboard = 0;
        foreach (var stop in stops)
        {
            // At each stop, riders alighting are removed before riders boarding are added, so
            // seats freed at a stop can be filled there. With 50 seats, group A of 50 rides from
            // −1 to 1 and group B of 50 from 1 to 3. At stop 1 the count goes 50, then 0, then 50,
            // and the plan passes.
            onboard -= plan.Groups.Where(group => group.AlightLegIndex == stop)
                .Sum(group => group.Count);
            onboard += plan.Groups.Where(group => group.BoardLegIndex == stop)
                .Sum(group => group.Count);
            if (onboard < 0 || onboard > capacity)
                return false;
        }
        return onboard == 0;
    }

    public static bool ValidCommand(
        SimulationOperationsCommand? command)
    {
        if (command is null || command.StationJobId is not null ||
            command.StationAssignmentGeneration is not null ||
            command.StationPlan is not null || command.StationReport is not null ||
            command.SessionId == Guid.Empty)
            return false;
        // Values below 1 and long.MaxValue itself are rejected.
        if (command.ExpectedRevision is < 1 or long.MaxValue)
            return false;
        // A conductor job id is required and must differ from JobId.
        if (command.JobId == Guid.Empty || command.ConductorJobId is null ||
            command.ConductorJobId == Guid.Empty ||
            command.ConductorJobId == command.JobId ||
            command.ScheduleId is not null || command.TrainId is not null ||
            command.Text is not null || command.NpcPersonaId is not null ||
            command.NpcEra is not null || command.DispatcherRequestId is not null ||
            command.FreightPlan is not null || command.FreightExecution is not null ||
            command.YardmasterJobId is not null ||
            command.YardmasterAssignmentGeneration is not null ||
            command.YardmasterPlan is not null || command.InspectionId is not null ||
            command.EngineerAssignmentGeneration is not null ||
            command.HostlerPlan is not null ||
            command.HostlerAssignmentGeneration is not null ||
            command.HostlerRollingStockId is not null || command.HostlerService is not null)
            return false;
        if (command.Action == Save)
            return command.PassengerGroupId is null && command.PassengerCutId is null &&
                command.PassengerAllocations is null && ValidPlan(command.PassengerPlan);
        if (command.PassengerPlan is not null)
            return false;
        if (command.Action == Allocate)
            return command.PassengerGroupId is { } passengerGroupId &&
                passengerGroupId != Guid.Empty && command.PassengerCutId is null &&
                command.PassengerAllocations is { } passengerAllocations &&
                ValidAllocations(passengerAllocations);
        if (command.PassengerAllocations is not null)
            return false;
        if (command.Action == SecureParkedCoaches)
            return command.PassengerGroupId is null &&
                command.PassengerCutId is { } passengerCutId && passengerCutId != Guid.Empty;
        if (command.PassengerCutId is not null)
            return false;
        if (command.Action is Board or Alight)
            return command.PassengerGroupId is { } grouped &&
                grouped != Guid.Empty;
        // Any other action string reaches this line and fails.
        return command.Action is ClearPlatform or SecureForSwitching &&
            command.PassengerGroupId is null;
    }

    public static bool ValidAllocations(
        ImmutableArray<SimulationPassengerAllocation> allocations)
    {
        // Each row needs a non-empty RollingStockId and a Count from 1 to MaximumCount. At most
        // MaximumCapacityUnits rows are allowed.
        if (allocations.IsDefaultOrEmpty || allocations.Length > MaximumCapacityUnits ||
            allocations.Any(row => row is null || row.RollingStockId == Guid.Empty ||
                row.Count is < 1 or > MaximumCount))
            return false;
        // Two rows with the same RollingStockId make the whole list invalid.
        return allocations.Select(row => row.RollingStockId).Distinct().Count()
            == allocations.Length;
    }
}
