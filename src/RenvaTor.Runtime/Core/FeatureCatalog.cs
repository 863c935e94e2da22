/*
 * Immutable result records for a native marker search and for marker practice, where a practice
 * outcome carries optional ramp, brake-to-stand and stop-at acts plus a list of refusals.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeMarkerSearchOutcome(double? SearchMm, string RuleNumber, string Refusal);

internal sealed record NativeMarkerRampAct(double StartMm, double LengthMm, double TargetKmh, double CompensationMmPerKmh, bool Improve, TimeSpan Cadence, string RuleNumber);
internal sealed record NativeMarkerBrakeToStandAct(double FromMm, string Note, string RuleNumber);
internal sealed record NativeMarkerStopAtAct(double AtMm, string RuleNumber);
internal sealed record NativeMarkerPracticeOutcome(NativeMarkerRampAct? Ramp, NativeMarkerBrakeToStandAct? BrakeToStand, NativeMarkerStopAtAct? StopAt, System.Collections.Immutable.ImmutableArray<(string Action, string Reason, string? Detail)> Refusals)
{
    /// <summary>
    /// Builds an outcome with no acts and one refusal tuple for each action in
    /// MarkerPracticeActions.All, all sharing the given reason and detail.
    /// </summary>
    internal static NativeMarkerPracticeOutcome Refused(string reason, string? detail = null)
        => new(null, null, null, MarkerPracticeActions.All.Select(action => (action, reason, detail)).ToArray().ToImmutableArray());
}
