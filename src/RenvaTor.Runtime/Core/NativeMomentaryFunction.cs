using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Marks a rule that must stop its addressed command function when its evaluation ceases.</summary>
internal sealed record NativeMomentaryFunction(
    Guid RuleId,
    string Path,
    NativeAutomationRuleAction Off);
