/*
 * Picks the restriction that blocks a control's requested On or Off state and writes a warning
 * through Trace when a control is refused.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RenvaTor.Runtime.Core;

/// <summary>Express restrictions that make an authored Control state unavailable.</summary>
internal static class NativeControlRestrictionRules
{
    internal const string RefusalReason = "automation_control_restricted";

    internal static ElementRestriction? Refusal(
        System.Collections.Immutable.ImmutableArray<ElementRestriction> restrictions,
        bool requestedOn,
        RuleConditionContext? conditions)
    {
        var requested = requestedOn ? "On" : "Off";
        // Ordering by Slot and then by Id makes the returned row deterministic when several
        // restrictions match.
        foreach (var row in restrictions.OrderBy(item => item.Slot).ThenBy(item => item.Id))
        {
            if (!string.Equals(row.State, requested, StringComparison.Ordinal)) continue;
            // A row is waived only when its condition evaluates true against the supplied context.
            // When there is no context or no condition, a row with a matching state refuses.
            if (conditions is not null && row.Condition?.Evaluate(conditions, CancellationToken.None) == true) continue;
            return row;
        }
        return null;
    }

    internal static void LogRefusal(Guid controlId, bool requestedOn, ElementRestriction row) =>
        Trace.TraceWarning("Control {0:D} was refused state {1} by restriction {2:D} '{3}'.",
            controlId, requestedOn ? "On" : "Off", row.Id, row.Name);
}
