/*
 * Holds one layout's physical operating state for a session and works out the latest tick recorded
 * for that session. HistoryCompletedTick trusts the stored CompletedTick only when it is not
 * earlier than the tick derived from events. DerivedCompletedTick scans the event lists reachable
 * from jobs, conductors, ground coordinators, hostlers and yardmasters, and counts only events
 * tagged with OperatingSessionId. Uninitialized immutable arrays in those lists are treated as
 * empty during that scan.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

internal sealed record NativePhysicalOperatingState(
    int SchemaVersion,
    Guid LayoutId,
    Guid OperatingSessionId,
    string Profile,
    string Status,
    long Revision,
    ImmutableArray<NativePhysicalEngineerState> Jobs,
    ImmutableArray<OrganizationConductorJobState> Conductors)
{
    /// <summary>
    /// WhenWritingDefault drops an uninitialized array from JSON, so after reading it may be
    /// default again; code that reads these arrays checks IsDefault first.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<PhysicalGroundCoordinator> GroundCoordinators { get; init; }

    public OrganizationDispatcherAssignmentState? Dispatcher { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<OrganizationHostlerJobState> HostlerJobs { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<OrganizationYardmasterJobState> YardmasterJobs { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<OrganizationCrewDutyTenureState> CrewDuty { get; init; }

    /// <summary>
    /// Left out of JSON when null, and HistoryCompletedTick then falls back to the derived tick.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CompletedTick { get; init; }

    /// <summary>
    /// Example: with a derived tick of 100, a stored 120 gives 120, while a stored 90 or
    /// long.MaxValue gives 100, so the result is never below the newest matching event.
    /// </summary>
    internal long HistoryCompletedTick()
    {
        var derived = DerivedCompletedTick();
        return CompletedTick is { } value && value >= derived && value < long.MaxValue
            ? value
            : derived;
    }

    private long DerivedCompletedTick()
    {
        var tick = 0L;
        // Keeps a running maximum and ignores events from other sessions, so a state with no
        // matching events yields 0.
        void Include(Guid session, long value)
        {
            if (session == OperatingSessionId && value > tick)
                tick = value;
        }

        foreach (var hub in GroundCoordinators.IsDefault ? [] : GroundCoordinators)
            foreach (var e in hub.Events)
                Include(e.SessionId, e.Tick);
        foreach (var j in Jobs.IsDefault ? [] : Jobs)
            foreach (var e in j.Events.IsDefault ? [] : j.Events)
                Include(e.SessionId, e.Tick);
        // Conductor events can sit on the job itself, on optional ground work, on passenger
        // stations, ticket books and baggage, and on station cargo; null parents are skipped.
        foreach (var c in Conductors.IsDefault ? [] : Conductors)
        {
            foreach (var e in c.Events.IsDefault ? [] : c.Events) Include(e.SessionId, e.Tick);
            foreach (var e in c.GroundWork?.Events ?? []) Include(e.SessionId, e.Tick);
            var passenger = c.Passenger;
            foreach (var stop in passenger is null || passenger.Stations.IsDefault ? [] : passenger.Stations)
                foreach (var e in stop.Events.IsDefault ? [] : stop.Events) Include(e.SessionId, e.Tick);
            foreach (var book in passenger is null || passenger.TicketBooks.IsDefault ? [] : passenger.TicketBooks)
                foreach (var e in book.Events.IsDefault ? [] : book.Events) Include(e.SessionId, e.Tick);
            if (passenger?.Baggage is { } baggage)
                foreach (var e in baggage.Events.IsDefault ? [] : baggage.Events) Include(e.SessionId, e.Tick);
            if (c.StationCargo is { } cargo)
                foreach (var e in cargo.Events.IsDefault ? [] : cargo.Events) Include(e.SessionId, e.Tick);
        }
        foreach (var h in HostlerJobs.IsDefault ? [] : HostlerJobs)
            foreach (var e in h.Events.IsDefault ? [] : h.Events) Include(e.SessionId, e.Tick);
        foreach (var y in YardmasterJobs.IsDefault ? [] : YardmasterJobs)
            foreach (var e in y.Events.IsDefault ? [] : y.Events) Include(e.SessionId, e.Tick);
        return tick;
    }
}
