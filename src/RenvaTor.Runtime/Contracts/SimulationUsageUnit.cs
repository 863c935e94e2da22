/*
 * Immutable snapshot of one locomotive's accumulated scale miles and run seconds, with its usage
 * plan, maintenance counters, due flags and last maintenance credit.
 */
namespace RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

public sealed record SimulationUsageUnit(System.Guid LocomotiveId, double ScaleMiles, double RunSeconds,
    SimulationUsagePlan Plan, double MaintenanceScaleMiles, double MaintenanceRunSeconds, bool MilesDue,
    bool HoursDue, bool MaintenanceDue, System.Guid? LinkedWorkOrderId, SimulationUsageMaintenanceCredit LastMaintenance);
