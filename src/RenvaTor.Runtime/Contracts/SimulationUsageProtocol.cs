/*
 * Defines the records and validation for a simulation usage endpoint, covering a usage snapshot,
 * per-locomotive service intervals and maintenance credits. ValidCommand checks each command
 * against the rules of its action: read takes only session, train and revision, configure needs
 * confirmation, a locomotive and in-range intervals, and the two maintenance actions need
 * confirmation, a locomotive, a work order and a mechanic revision but no intervals.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationUsageSnapshot(
    Guid SessionId,
    Guid TrainId,
    long Revision,
    long SavedRevision,
    long UsageSequence,
    long SavedUsageSequence,
    long CompletedTick,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    ImmutableArray<SimulationUsageUnit> Units,
    ImmutableArray<SimulationUsageEvent> Events);
/// <summary>
/// Either interval may be null, and a null interval is still accepted by ValidInterval.
/// </summary>
public sealed record SimulationUsagePlan(double? MilesInterval, double? HoursInterval);
public sealed record SimulationUsageMaintenanceCredit(Guid WorkOrderId, Guid MechanicEventId,
    long MechanicRevision, Guid SessionId, long Tick, Guid OperatorId,
    long UsageSequence, double ScaleMiles, double RunSeconds);
public static class SimulationUsageProtocol
{
    public const string Path = "/api/v1/simulation-session/usage";
    public const string ReadAction = "read";
    public const string ConfigureAction = "configure";
    public const string OpenMaintenanceAction = "open-maintenance";
    public const string LinkMaintenanceAction = "link-maintenance";
    public const string MaintenanceCreditedEvent = "maintenance-credited";
    public const int MaximumUnits = 65_536;
    public const int MaximumPlans = 256;
    public const int MaximumEvents = 256;
    public const double MaximumMilesInterval = 1_000_000_000;
    public const double MaximumHoursInterval = 1_000_000;

    public static bool ValidCommand(SimulationUsageCommand? command)
    {
        // The locomotive and work order ids are nullable, so only a present empty Guid fails here
        // while null passes. Likewise a null mechanic revision passes, and 0 fails.
        if (command is null || command.SessionId == Guid.Empty ||
            command.TrainId == Guid.Empty || command.ExpectedRevision < 0 ||
            command.LocomotiveId == Guid.Empty || command.WorkOrderId == Guid.Empty ||
            command.ExpectedMechanicRevision is < 1)
            return false;
        var emptyPlan = !command.MilesInterval.HasValue && !command.HoursInterval.HasValue;
        // A read must carry no extra fields and must not be confirmed.
        if (command.Action == ReadAction)
            return !command.LocomotiveId.HasValue && emptyPlan &&
                !command.WorkOrderId.HasValue && !command.ExpectedMechanicRevision.HasValue &&
                command.SystemArea is null && command.Text is null && !command.Confirmed;
        if (!command.Confirmed || !command.LocomotiveId.HasValue) return false;
        if (command.Action == ConfigureAction)
            return ValidInterval(command.MilesInterval, MaximumMilesInterval) &&
                ValidInterval(command.HoursInterval, MaximumHoursInterval) &&
                !command.WorkOrderId.HasValue && !command.ExpectedMechanicRevision.HasValue &&
                command.SystemArea is null && command.Text is null;
        // Both maintenance actions reject any interval and need a work order and mechanic
        // revision.
        if (!emptyPlan || !command.WorkOrderId.HasValue ||
            !command.ExpectedMechanicRevision.HasValue) return false;
        if (command.Action == OpenMaintenanceAction)
            return SimulationMechanicProtocol.SystemAreas.Contains(command.SystemArea ?? "") &&
                SimulationMechanicProtocol.ValidText(command.Text);
        // Any other action string falls through to false.
        return command.Action == LinkMaintenanceAction && command.SystemArea is null && command.Text is null;
    }

    /// <summary>
    /// NaN, infinity, zero and negative values fail. For hours, 1_000_000 passes and 1_000_001
    /// fails.
    /// </summary>
    public static bool ValidInterval(double? value, double maximum)
        => value is null || (double.IsFinite(value.Value) && value > 0 && value <= maximum);
}
