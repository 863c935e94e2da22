/*
 * Checks a train's usage snapshot against its simulation session, and checks that an acknowledged
 * usage command is reflected in the returned snapshot. IsValid first checks the snapshot's header
 * counters and array bounds. It then checks each locomotive unit's totals, plan and
 * last-maintenance record, and finally the event log in order. MatchesAcknowledgement requires a
 * valid command and a snapshot that passes IsValid. For any non-read action it compares the newest
 * event and the affected locomotive with the command, and when a previous snapshot is given it
 * confirms that exactly one event was appended and no counter went backwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationUsageValidation
{
    /// <summary>
    /// A total must be finite and non-negative, so NaN, infinities and negatives fail.
    /// </summary>
    private static bool Total(double value) => double.IsFinite(value) && value >= 0;
    /// <summary>
    /// The interval limits passed to the protocol are 1,000,000,000 for miles and 1,000,000 for
    /// hours.
    /// </summary>
    private static bool Miles(double? value) => SimulationUsageProtocol.ValidInterval(value, 1_000_000_000);
    private static bool Hours(double? value) => SimulationUsageProtocol.ValidInterval(value, 1_000_000);

    public static bool IsValid(SimulationUsageSnapshot value, SimulationSessionSnapshot session)
    {
        // Revision must lie between 1 and long.MaxValue - 1, and saved counters may not exceed
        // live ones. Units must equal the number of locomotive cars: three equipment rows, two of
        // them locomotives, need exactly two units.
        if (value.SessionId != session.SessionId
            || session.Trains.All(train => train.TrainId != value.TrainId)
            || value.Revision < 1
            || value.Revision == long.MaxValue
            || value.SavedRevision < 0
            || value.SavedRevision > value.Revision
            || value.UsageSequence < 0
            || value.SavedUsageSequence < 0
            || value.SavedUsageSequence > value.UsageSequence
            || value.CompletedTick < 0
            || value.CompletedTick > session.CompletedTick
            || value.Equipment.IsDefault
            || value.Equipment.Length > 512
            || value.Equipment.Any(car => !SimulationFormationValidation.ValidEquipment(car))
            || value.Equipment.Select(car => car.RollingStockId).Distinct().Count() != value.Equipment.Length
            || value.Units.IsDefault
            || value.Units.Length > 512
            || value.Units.Length != value.Equipment.Count(car => car.IsLocomotive)
            || value.Events.IsDefault
            || value.Events.Length > 256)
        {
            return false;
        }
        // The set catches duplicate unit ids. Together with the count check above and the car
        // lookup below, this maps units one-to-one onto locomotive cars.
        var locomotives = new HashSet<Guid>();
        foreach (var unit in value.Units)
        {
            // Maintenance totals may not exceed lifetime totals, and a plan needs at least one
            // interval. A due flag needs the matching interval, and MaintenanceDue must equal
            // MilesDue or HoursDue. LastMaintenance must repeat the unit's maintenance totals, and
            // its tick is bounded by CompletedTick only when it comes from this session.
            if (unit is null || !locomotives.Add(unit.LocomotiveId)
                || !value.Equipment.Any(car => car.IsLocomotive && car.RollingStockId == unit.LocomotiveId)
                || !Total(unit.ScaleMiles) || !Total(unit.RunSeconds)
                || !Total(unit.MaintenanceScaleMiles) || !Total(unit.MaintenanceRunSeconds)
                || unit.MaintenanceScaleMiles > unit.ScaleMiles
                || unit.MaintenanceRunSeconds > unit.RunSeconds
                || unit.LinkedWorkOrderId is Guid linked && linked == Guid.Empty
                || unit.Plan is { } conditionPlan && (!Miles(conditionPlan.MilesInterval) || !Hours(conditionPlan.HoursInterval)
                    || (!conditionPlan.MilesInterval.HasValue && !conditionPlan.HoursInterval.HasValue))
                || unit.MilesDue && unit.Plan?.MilesInterval is null
                || unit.HoursDue && unit.Plan?.HoursInterval is null
                || unit.MaintenanceDue != (unit.MilesDue || unit.HoursDue)
                || unit.LastMaintenance is { } maintenance && (maintenance.WorkOrderId == Guid.Empty
                    || maintenance.MechanicEventId == Guid.Empty || maintenance.MechanicRevision < 1
                    || maintenance.SessionId == Guid.Empty || maintenance.OperatorId == Guid.Empty
                    || maintenance.Tick < 0 || maintenance.SessionId == session.SessionId
                        && maintenance.Tick > value.CompletedTick || maintenance.UsageSequence < 0
                    || maintenance.UsageSequence > value.UsageSequence
                    || !Total(maintenance.ScaleMiles) || !Total(maintenance.RunSeconds)
                    || maintenance.ScaleMiles != unit.MaintenanceScaleMiles
                    || maintenance.RunSeconds != unit.MaintenanceRunSeconds))
                return false;
        }
        var ids = new HashSet<Guid>();
        // Starting at 1 means the first event needs revision 2 or more. Revisions 2, 3, 5 pass
        // when Revision is at least 5, while 2, 2 fails.
        long previous = 1;
        foreach (var entry in value.Events)
        {
            // The WorkOrderId and MechanicRevision tests reject only present values that are empty
            // or below 1. A null value passes here and is judged by kind below.
            if (entry is null || entry.EventId == Guid.Empty || !ids.Add(entry.EventId)
                || entry.Revision <= previous || entry.Revision > value.Revision
                || entry.SessionId == Guid.Empty
                || entry.SessionId == session.SessionId && entry.Tick > value.CompletedTick
                || entry.OperatorId == Guid.Empty || entry.LocomotiveId == Guid.Empty || entry.Tick < 0
                || !Miles(entry.MilesInterval) || !Hours(entry.HoursInterval)
                || entry.WorkOrderId == Guid.Empty || entry.MechanicRevision is < 1)
                return false;
            // A configure event carries no work order or mechanic revision. The three maintenance
            // kinds must carry both and no intervals, and any other kind rejects the snapshot.
            if (entry.Kind == "configure")
            {
                if (entry.WorkOrderId is not null || entry.MechanicRevision is not null)
                    return false;
            }
            else if (entry.Kind is "open-maintenance" or "link-maintenance" or "maintenance-credited")
            {
                if (entry.WorkOrderId is null || entry.MechanicRevision is null
                    || entry.MilesInterval is not null || entry.HoursInterval is not null)
                    return false;
            }
            else return false;
            previous = entry.Revision;
        }
        return true;
    }

    public static bool MatchesAcknowledgement(
        SimulationSessionResult result,
        SimulationUsageCommand command,
        Guid? operatorId,
        SimulationUsageSnapshot? previous = null)
    {
        // The snapshot must belong to the command's session and train and pass IsValid against the
        // returned session.
        if (!SimulationUsageProtocol.ValidCommand(command) || result.Session is not { } state
            || state.SessionId != command.SessionId || result.Usage is not { } value
            || value.TrainId != command.TrainId || !IsValid(value, state))
            return false;
        // A read acknowledgement needs nothing beyond a valid snapshot.
        if (command.Action == "read") return true;
        // A write must raise the revision by exactly one and be saved. For example,
        // ExpectedRevision 4 requires Revision 5 and SavedRevision 5.
        if (operatorId is not { } actor || value.Revision != command.ExpectedRevision + 1
            || value.SavedRevision != value.Revision || value.Events.IsEmpty)
            return false;
        // The newest event is taken as the one the command produced, and each field must match it.
        var entry = value.Events[^1];
        if (entry.Revision != value.Revision || entry.SessionId != command.SessionId
            || entry.OperatorId != actor || entry.Kind != command.Action
            || entry.LocomotiveId != command.LocomotiveId
            || entry.MilesInterval != command.MilesInterval
            || entry.HoursInterval != command.HoursInterval
            || entry.WorkOrderId != command.WorkOrderId)
            return false;
        var locomotive = value.Units.FirstOrDefault(unit => unit.LocomotiveId == command.LocomotiveId);
        if (locomotive is null)
            return false;
        // Against the prior snapshot, exactly one event is appended and earlier events are
        // unchanged. Every old unit still exists, its totals do not decrease, and its maintenance
        // baselines and last record stay the same.
        if (previous is not null)
        {
            if (previous.SessionId != value.SessionId || previous.TrainId != value.TrainId
                || previous.Revision != command.ExpectedRevision || value.UsageSequence < previous.UsageSequence
                || value.Events.Length != previous.Events.Length + 1
                || !value.Events.Take(previous.Events.Length).SequenceEqual(previous.Events)
                || previous.Units.Any(old =>
                {
                    var current = value.Units.FirstOrDefault(unit => unit.LocomotiveId == old.LocomotiveId);
                    return current is null || current.ScaleMiles < old.ScaleMiles
                        || current.RunSeconds < old.RunSeconds
                        || current.MaintenanceScaleMiles != old.MaintenanceScaleMiles
                        || current.MaintenanceRunSeconds != old.MaintenanceRunSeconds
                        || current.LastMaintenance != old.LastMaintenance;
                }))
                return false;
        }
        // Configure with both intervals null expects the plan cleared, and otherwise a plan equal
        // to the command's intervals. Other actions need the linked work order, plus a mechanic
        // revision one above expected for open-maintenance and equal otherwise: expected 3 gives 4
        // on open and 3 on link.
        return command.Action == "configure"
            ? entry.MechanicRevision is null
                && (command.MilesInterval is null && command.HoursInterval is null
                    ? locomotive.Plan is null
                    : locomotive.Plan == new SimulationUsagePlan(command.MilesInterval, command.HoursInterval))
            : locomotive.LinkedWorkOrderId == command.WorkOrderId
            && entry.MechanicRevision == command.ExpectedMechanicRevision
                + (command.Action == "open-maintenance" ? 1 : 0);
    }
}
