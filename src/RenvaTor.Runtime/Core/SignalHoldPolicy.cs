namespace RenvaTor.Runtime.Core;

/// <summary>The hold rules that outrank a signal's custom rules.</summary>
internal static class SignalHoldPolicy
{
    /// <summary>
    /// The stop reasons a held signal keeps after its custom rules ran, or null when it is not held.
    /// A dispatcher hold and a startup hold both survive the rules; the ruled reasons follow them,
    /// each reason once.
    /// </summary>
    internal static IReadOnlyList<string>? StopReasonsAfterRules(
        IReadOnlyList<string> ruledReasons, string? startupHoldReason, bool held)
    {
        if (!held && startupHoldReason is null) return null;
        List<string> reasons = [];
        if (held) reasons.Add("signal_dispatcher_hold");
        if (startupHoldReason is { } startup) reasons.Add("signal_startup_hold:" + startup);
        reasons.AddRange(ruledReasons);
        return reasons.Distinct(StringComparer.Ordinal).ToArray();
    }
}
