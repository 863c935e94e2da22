/*
 * Holds the passenger-equipment checks and the small mutable holders this runtime uses for
 * engineer, hostler, yardmaster and conductor jobs. Each holder wraps a job state record that can
 * be replaced later, plus an Assigned flag and any extra per-job data. The two records carry crew
 * duty tenures being weighed as claim candidates.
 */
using System;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Applies the same test as IsPassengerRolling to the unit's RollingStockId.
    /// </summary>
    private bool IsPassengerUnit(SimulationBaggageCapacity unit)
    {
        var equipment = trains.CapturePassengerEquipment(unit.RollingStockId);
        // True when nothing is captured (null) or the equipment is a locomotive; false only for
        // captured non-locomotive equipment.
        return !(equipment is { IsLocomotive: false });
    }

    private bool IsPassengerRolling(Guid id)
    {
        var equipment = trains.CapturePassengerEquipment(id);
        return !(equipment is { IsLocomotive: false });
    }

    /// <summary>
    /// Engineer job wrapper; besides the replaceable State it keeps the path plan, the holding
    /// tenure id and the duty expiry and fault flags.
    /// </summary>
    private sealed class Job(OrganizationEngineerJobState state)
    {
        internal OrganizationEngineerJobState State
        {
            get;
            set;
        } = state;

        internal bool Assigned
        {
            get;
            set;
        }

        internal NativeSimulationSchedulePathPlan? Plan
        {
            get;
            set;
        }

        internal Guid? TenureId
        {
            get;
            set;
        }

        internal bool DutyExpired
        {
            get;
            set;
        }

        internal bool DutyFault
        {
            get;
            set;
        }
    }

    /// <summary>
    /// When no tenure is superseded, SupersededTenureId stays null and SupersededUtc stays
    /// default(DateTimeOffset).
    /// </summary>
    private sealed record RoleClaimCandidate(
        OrganizationCrewDutyTenureState Tenure,
        Guid? SupersededTenureId = null,
        DateTimeOffset SupersededUtc = default);

    private sealed record ClaimCandidate(
        Guid TenureId,
        DateTimeOffset AssignedUtc,
        DateTimeOffset OperatingUtc,
        OrganizationCrewDutyTenureState Tenure);

    private sealed class HostlerWork(OrganizationHostlerJobState state)
    {
        internal OrganizationHostlerJobState State
        {
            get;
            set;
        } = state;

        internal bool Assigned
        {
            get;
            set;
        }
    }

    private sealed class YardmasterWork(OrganizationYardmasterJobState state)
    {
        internal OrganizationYardmasterJobState State
        {
            get;
            set;
        } = state;

        internal bool Assigned
        {
            get;
            set;
        }

        /// <summary>
        /// Null means no engineer generation has been recorded as accepted for this yardmaster job.
        /// </summary>
        internal long? AcceptedEngineerGeneration
        {
            get;
            set;
        }
    }

    private sealed class ConductorWork(OrganizationConductorJobState state)
    {
        internal OrganizationConductorJobState State
        {
            get;
            set;
        } = state;

        internal bool Assigned
        {
            get;
            set;
        }
    }
}
