/*
 * Holds one locomotive's simulated usage as a record whose JSON must list every property and
 * nothing else; LinkedWorkOrderId must be present but may be null.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationUsageUnit(
    [property: JsonRequired] Guid LocomotiveId,
    [property: JsonRequired] double ScaleMiles,
    [property: JsonRequired] double RunSeconds,
    [property: JsonRequired] SimulationUsagePlan Plan,
    [property: JsonRequired] Guid? LinkedWorkOrderId,
    [property: JsonRequired] SimulationUsageMaintenanceCredit LastMaintenance);
