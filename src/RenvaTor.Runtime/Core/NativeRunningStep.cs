using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Identifies a rule that owes one reverse step after cessation.</summary>
internal sealed record NativeRunningStep(
    Guid RuleId,
    Guid Correlation,
    NativeAutomationRuleAction Action);
