/*
 * Works out whether a train may move, under what speed cap and for what reason, from protection
 * state stored in a layout's operational JSON. The constructor checks that the state belongs to
 * the given organization and layout and limits its size. It then reads up to five named sections
 * and passes each to its own reader. The Replace methods let callers overwrite a section after
 * construction. ForTrain matches every section against the train's equipment and keeps the first
 * denying reason, the first holding reason and the lowest speed cap.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Holds one snapshot of protection state per layout. Only the Replace methods change it after
/// construction, and ForTrain reads it.
/// </summary>
internal sealed class NativePhysicalManualProtection
{
    /// <summary>
    /// Null when the JSON has no nativeOperatingSession section; ForTrain then finds no conductor
    /// jobs and no retained hostler jobs.
    /// </summary>
    private readonly OrganizationOperatingSessionState? operations;
    private ImmutableArray<SimulationInspectionProtection> inspectionFlags = ImmutableArray<SimulationInspectionProtection>.Empty;
    private ImmutableArray<SimulationInspectionFinding> inspectionFindings = ImmutableArray<SimulationInspectionFinding>.Empty;
    private ImmutableArray<SimulationMechanicProtection> mechanicFlags = ImmutableArray<SimulationMechanicProtection>.Empty;
    private ImmutableArray<SimulationMechanicCondition> mechanicConditions = ImmutableArray<SimulationMechanicCondition>.Empty;
    private ImmutableArray<OrganizationHostlerJobState> physicalHostlerJobs = ImmutableArray<OrganizationHostlerJobState>.Empty;
    /// <summary>
    /// Retained hostler jobs whose ids are in this set are skipped by ForTrain.
    /// </summary>
    private ImmutableHashSet<Guid> consumedLegacyHostlerIds = ImmutableHashSet<Guid>.Empty;
    /// <summary>
    /// Car ids from industry work rows whose status is working or ready.
    /// </summary>
    private ImmutableHashSet<Guid> industryHeldCars = ImmutableHashSet<Guid>.Empty;
    /// <summary>
    /// Union of operator, NPC and automation signal holds; being get-only, it can be set only in
    /// the constructor.
    /// </summary>
    internal ImmutableHashSet<Guid> HeldSignalIds { get; } = ImmutableHashSet<Guid>.Empty;

    /// <summary>
    /// Every rejection, including a bad section, surfaces as InvalidDataException with the same
    /// message.
    /// </summary>
    internal NativePhysicalManualProtection(OrganizationRuntimeLayoutCapture input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var layoutId = input.Definition.LayoutId;
        if (input.State is not null &&
            (input.State.OrganizationId != input.OrganizationId || input.State.LayoutId != layoutId))
            throw new InvalidDataException("native_physical_manual_protection_invalid");
        // With no state, the JSON is treated as an empty object, so every section stays empty.
        var operational = input.State?.OperationalDataJson ?? "{}";
        // The 8 MiB limit applies to the UTF-8 byte count and is checked before parsing.
        if (Encoding.UTF8.GetByteCount(operational) > 8 * 1024 * 1024)
            throw new InvalidDataException("native_physical_manual_protection_invalid");
        try
        {
            using var root = JsonDocument.Parse(operational);
            if (root.RootElement.ValueKind is not JsonValueKind.Object)
                throw new InvalidDataException("native_physical_manual_protection_invalid");
            var duplicate = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in root.RootElement.EnumerateObject())
            {
                var required = property.Name.ToLowerInvariant() switch
                {
                    "nativeinspection" => "nativeInspection",
                    "nativemechanic" => "nativeMechanic",
                    "nativeindustry" => "nativeIndustry",
                    "nativeoperatingsession" => "nativeOperatingSession",
                    "nativesimulationdispatch" => "nativeSimulationDispatch",
                    _ => null
                };
                if (required is null) continue;
                // JsonDocument keeps repeated properties, so a second occurrence of a key is
                // caught here by the case-insensitive set.
                if (property.Name != required || !duplicate.Add(required))
                    throw new InvalidDataException("native_physical_manual_protection_invalid");
                var raw = property.Value.GetRawText();
                switch (required)
                {
                    case "nativeInspection":
                        var inspection = NativeSimulationInspectionState.Project(
                            NativeSimulationInspectionState.Read(raw, layoutId), layoutId);
                        inspectionFlags = inspection.Item3;
                        inspectionFindings = inspection.Item2;
                        break;
                    case "nativeMechanic":
                        var mechanic = NativeSimulationMechanicState.Project(
                            NativeSimulationMechanicState.Read(raw, layoutId), layoutId);
                        mechanicFlags = mechanic.Item3;
                        mechanicConditions = mechanic.Item2;
                        break;
                    case "nativeOperatingSession":
                        operations = OrganizationOperatingSessionStateReader.Read(raw, layoutId);
                        // Exceptions from the capacity check pass through unwrapped unless they
                        // are JsonException or InvalidOperationException.
                        OrganizationOperatingSessionRuntime.RequireCapacity(operations);
                        break;
                    case "nativeIndustry":
                        var industry = NativeSimulationIndustryState.Read(raw, layoutId);
                        // Cars from every row that is working or ready are merged into one set, so
                        // a car listed twice counts once.
                        industryHeldCars = industry.Work
                            .Where(row => row.Work.Status is "working" or "ready")
                            .SelectMany(row => row.Work.Service.CarIds)
                            .ToImmutableHashSet();
                        break;
                    case "nativeSimulationDispatch":
                        var dispatch = OrganizationSimulationDispatchRuntime.ReadRetainedState(
                            raw, input.Definition);
                        HeldSignalIds = dispatch.OperatorHeldSignals
                            .Concat(dispatch.NpcSignalHolds.SelectMany(row => row.SignalNodeIds))
                            .Concat(dispatch.AutomationSignalHolds.IsDefaultOrEmpty
                                ? Array.Empty<Guid>()
                                : dispatch.AutomationSignalHolds.Select(row => row.SignalNodeId))
                            .ToImmutableHashSet();
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException(
                "native_physical_manual_protection_invalid", exception);
        }
    }

    /// <summary>
    /// Default arrays become empty so that the enumerations in ForTrain never meet a default
    /// ImmutableArray.
    /// </summary>
    internal void ReplaceInspection(
        ImmutableArray<SimulationInspectionProtection> flags,
        ImmutableArray<SimulationInspectionFinding> findings)
    {
        inspectionFlags = flags.IsDefault ? ImmutableArray<SimulationInspectionProtection>.Empty : flags;
        inspectionFindings = findings.IsDefault ? ImmutableArray<SimulationInspectionFinding>.Empty : findings;
    }

    internal void ReplaceMechanic(
        ImmutableArray<SimulationMechanicProtection> flags,
        ImmutableArray<SimulationMechanicCondition> conditions)
    {
        mechanicFlags = flags.IsDefault ? ImmutableArray<SimulationMechanicProtection>.Empty : flags;
        mechanicConditions = conditions.IsDefault ? ImmutableArray<SimulationMechanicCondition>.Empty : conditions;
    }

    internal void ReplaceIndustry(ImmutableHashSet<Guid> heldCars)
        => industryHeldCars = heldCars ?? ImmutableHashSet<Guid>.Empty;

    /// <summary>
    /// Replaces the whole physical job list. The ids given in consumedLegacyIds hide matching
    /// retained session jobs from ForTrain.
    /// </summary>
    internal void ReplacePhysicalHostler(
        ImmutableArray<OrganizationHostlerJobState> jobs,
        ImmutableHashSet<Guid>? consumedLegacyIds = null)
    {
        physicalHostlerJobs = jobs.IsDefault
            ? ImmutableArray<OrganizationHostlerJobState>.Empty : jobs;
        consumedLegacyHostlerIds = consumedLegacyIds ?? ImmutableHashSet<Guid>.Empty;
    }

    /// <summary>
    /// Gives the hostler jobs read from the operating session, or an empty array when there is no
    /// session or its array is default.
    /// </summary>
    internal ImmutableArray<OrganizationHostlerJobState> RetainedHostlerJobs()
        => operations?.HostlerJobs.IsDefault is false
            ? operations.HostlerJobs : ImmutableArray<OrganizationHostlerJobState>.Empty;

    /// <summary>
    /// Denied is true only for a worker reason; a hold reason comes back with Denied false. For
    /// example, a single bad-order finding yields (false, null, "simulation_inspection_bad_order").
    /// With no power units, the result is not denied and carries a reason.
    /// </summary>
    internal (bool Denied, double? MaximumSpeedMph, string? Reason) ForTrain(
        SoftwareConsistDefinition definition,
        IEnumerable<Guid>? currentCarIds = null, Guid? excludeHostlerJobId = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.PowerUnits.IsDefaultOrEmpty)
            return (false, null, "native_physical_manual_equipment_required");
        // Equipment is the locomotive ids plus any current car ids, skipping Guid.Empty.
        var equipment = definition.PowerUnits.Select(unit => unit.LocoId).ToHashSet();
        if (currentCarIds is not null)
            foreach (var carId in currentCarIds)
                if (carId != Guid.Empty) equipment.Add(carId);
        string? workerReason = null, hold = null;
        double? maximum = null;
        var conductors = operations?.ConductorJobs ?? ImmutableArray<OrganizationConductorJobState>.Empty;
        // This loop covers conductors in any stage, including terminal ones.
        foreach (var conductor in conductors)
        {
            if (conductor.GroundWork?.Protection is { } groundProtection &&
                (groundProtection.TrainId == definition.TrainId ||
                 groundProtection.EquipmentIds.Any(equipment.Contains)))
                workerReason ??= "simulation_ground_protection_active";
            // A performed or clear order matches on the conductor's train id or on any car in the
            // order.
            if (conductor.GroundWork?.Orders.Any(order =>
                order.Stage is "performed" or "clear" &&
                (conductor.TrainId == definition.TrainId ||
                 order.Equipment.Any(car => equipment.Contains(car.RollingStockId)))) == true)
                hold ??= "simulation_ground_acceptance_required";
        }
        // Each check sets its reason only while it is still empty, so earlier checks win. If
        // ground protection and a blue flag both apply, the ground reason is kept.
        if (inspectionFlags.Any(flag => flag.TrainId == definition.TrainId ||
            flag.EquipmentIds.Any(equipment.Contains)) && workerReason is null)
            workerReason = "simulation_inspection_blue_flag";
        if (inspectionFindings.Any(finding => equipment.Contains(finding.RollingStockId) &&
            finding.Severity is "Critical" or "Emergency" && finding.Status is not "cleared") &&
            hold is null)
            hold = "simulation_inspection_bad_order";
        if (mechanicFlags.Any(flag => equipment.Contains(flag.LocomotiveId)) && workerReason is null)
            workerReason = "simulation_mechanic_protection";
        foreach (var condition in mechanicConditions.Where(row => equipment.Contains(row.LocomotiveId)))
        {
            if (condition.Status == "held" && hold is null)
                hold = "simulation_mechanic_held";
            // A restricted condition without a speed is ignored. Caps of 25 and 15 give 15. The
            // held and restricted checks are independent of each other.
            if (condition.Status == "restricted" && condition.MaximumSpeedMph is { } restricted)
                maximum = maximum is { } current ? Math.Min(current, restricted) : restricted;
        }
        if (industryHeldCars.Overlaps(equipment) && workerReason is null)
            workerReason = "simulation_industry_car_held";
        // Conductors whose stage ConductorTerminal reports as terminal are left out here.
        foreach (var conductor in conductors.Where(row =>
            !OrganizationOperatingSessionStateReader.ConductorTerminal(row.Stage)))
        {
            if (conductor.StationCargo?.Handling.Any(window =>
                window.Open && equipment.Contains(window.RollingStockId)) == true && workerReason is null)
                workerReason = "simulation_station_cargo_handling_open";
            if ((conductor.Passenger?.Baggage?.Handling.Any(window =>
                window.Open && equipment.Contains(window.RollingStockId)) ?? false) && workerReason is null)
                workerReason = "simulation_baggage_handling_open";
            if (OrganizationOperatingSessionStateReader.ServiceEquipmentIds(conductor)
                .Any(equipment.Contains) && hold is null)
                hold = "simulation_passenger_equipment_reserved";
            if (conductor.Stage is "held" && (conductor.TrainId == definition.TrainId ||
                conductor.Equipment.Any(car => equipment.Contains(car.RollingStockId))))
            {
                hold ??= "simulation_conductor_hold_active";
            }
        }
        // The job named by excludeHostlerJobId still caps speed but adds no reason.
        foreach (var hostler in physicalHostlerJobs)
            ApplyHostlerProtection(hostler, excludeHostlerJobId == hostler.HostlerJobId);
        // Retained session jobs are never treated as the caller's own.
        foreach (var hostler in operations?.HostlerJobs ??
                 ImmutableArray<OrganizationHostlerJobState>.Empty)
        {
            if (!consumedLegacyHostlerIds.Contains(hostler.HostlerJobId))
                ApplyHostlerProtection(hostler, Ours: false);
        }
        // A worker reason takes priority over a hold reason in the reported reason.
        return (workerReason is not null, maximum, workerReason ?? hold);

        void ApplyHostlerProtection(OrganizationHostlerJobState hostler, bool Ours)
        {
            // Handed-off jobs and jobs sharing neither train id nor equipment with the train have
            // no effect.
            if (hostler.Stage == "handed-off" || (
                hostler.TrainId != definition.TrainId &&
                !hostler.Equipment.Any(car => equipment.Contains(car.RollingStockId))))
                return;
            // The plan speed always joins the cap. A mechanic cap of 20 and a plan of 10 give 10.
            maximum = maximum is null
                ? hostler.Plan.MaximumSpeedMph
                : Math.Min(maximum.Value, hostler.Plan.MaximumSpeedMph);
            if (Ours) return;
            // Only a job in servicing denies the train; in any other stage it only holds it.
            if (hostler.Stage == "servicing")
                workerReason ??= "simulation_hostler_service_hold";
            else hold ??= "simulation_hostler_assignment_required";
        }
    }
}
