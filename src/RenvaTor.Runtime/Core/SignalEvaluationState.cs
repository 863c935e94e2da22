using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One signal's evaluated state: its indication, the relation it selected and why it is held.
/// (Moved out of SignalEvaluationPublication.cs, which holds the engine's publication step.)
/// </summary>
internal sealed record SignalEvaluationState(
    SignalIndication Indication,
    SignalRelation SelectedRelation,
    IReadOnlyList<string> HoldReasons)
{
    internal IReadOnlyList<SignalRuleDecision> RuleDecisions { get; init; } = [];
    internal IReadOnlyList<SignalHoldClaim> OwnedHolds { get; init; } = [];
    internal IReadOnlyList<NativeSignalCalculationEvidence> PolicyEvidence { get; init; } = [];
    internal SignalAspectAuthority Authority { get; init; }
    internal SignalAspectInput AspectInput { get; init; }
    internal bool RouteControlled { get; init; }
}
