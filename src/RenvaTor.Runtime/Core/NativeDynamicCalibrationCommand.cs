/*
 * Takes a snapshot of a manual speed plan for dynamic calibration, including its per-locomotive
 * command fanout, the lead unit's speed baseline and a hash of the fanout. FromPlan yields null
 * unless the plan can be dispatched, has commands and units, has a lead unit and has a bound
 * baseline identity. SameFanout compares two snapshots' direction and command rows.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeDynamicCalibrationCommand(
    string Hash,
    long Generation,
    bool Forward,
    ImmutableArray<NativeManualUnitCommand> Commands,
    int RequestedLeadStep,
    int ActualLeadStep,
    double BaselineMmPerSec,
    string BaselineSource,
    string? BaselineIdentity = null)
{
    internal static NativeDynamicCalibrationCommand? FromPlan(NativeManualSpeedPlan? plan, long generation)
    {
        if (plan is not { CanDispatch: true, Commands.IsDefaultOrEmpty: false, Units.IsDefaultOrEmpty: false })
        {
            return null;
        }

        var lead = NativeTrainMotion.LeadUnit(plan);
        var baselineIdentity = NativeCalibrationBaselineIdentity.FromPlan(plan);
        if (lead is null || !NativeCalibrationBaselineIdentity.IsBound(baselineIdentity))
        {
            return null;
        }
        // Each row becomes "locomotive:connection:address:step:direction", with GUIDs in "N" form
        // and numbers in the invariant culture. A missing speed step becomes 0. A null or false
        // Forward becomes "R". For example, address 3 at step 14 forward ends in ":3:14:F".
        var allocationProjection = string.Join("|", plan.Commands.Select(row =>
            row.LocomotiveId.ToString("N") + ":" +
            row.ConnectionId.ToString("N") + ":" +
            row.Address.ToString(CultureInfo.InvariantCulture) + ":" +
            row.SpeedStep.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + ":" +
            (row.Forward == true ? "F" : "R")));
        // The hash is lowercase hex SHA-256 over UTF-8 "v1|" plus the projection. Reordering the
        // rows changes it.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("v1|" + allocationProjection)));
        // The actual lead step falls back to the requested step when the lead command has no step.
        return new NativeDynamicCalibrationCommand(
            hash,
            generation,
            plan.RequestedForward,
            plan.Commands,
            plan.RequestedSpeedStep,
            lead.Command.SpeedStep ?? plan.RequestedSpeedStep,
            lead.Speed.MillimetresPerSecond,
            lead.Speed.Source.ToString(),
            baselineIdentity);
    }

    /// <summary>
    /// Rows are compared pairwise in order. SpeedStep is compared as a nullable here, so null and 0
    /// differ, unlike in the hash projection.
    /// </summary>
    internal bool SameFanout(NativeDynamicCalibrationCommand other)
    {
        return Forward == other.Forward &&
               Commands.Length == other.Commands.Length &&
               Commands.Zip(other.Commands).All(pair =>
                   pair.First.LocomotiveId == pair.Second.LocomotiveId &&
                   pair.First.ConnectionId == pair.Second.ConnectionId &&
                   pair.First.Address == pair.Second.Address &&
                   pair.First.SpeedStep == pair.Second.SpeedStep &&
                   pair.First.Forward == pair.Second.Forward);
    }
}
