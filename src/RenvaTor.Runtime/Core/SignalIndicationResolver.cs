using System;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Evaluates a signal on the native Core event-time calculator and produces the
/// single display/snapshot indication. No GUI type crosses this boundary: callers pass plain
/// strings and receive plain values.
///
/// Degrade behaviour is explicit rather than silent: without a registered system for the
/// binding the result is a fail-closed Stop that states the exact reason.
/// </summary>
internal static class SignalIndicationResolver
{
    internal static SignalIndication Resolve(
        Guid signalId,
        string systemCode,
        SignalingCatalog catalog,
        SignalCalculationContext context,
        bool isAbsolute,
        NativeSignalCalculationPolicy? policy = null)
        => ResolveObserved(signalId, systemCode, catalog, context, isAbsolute, policy).Indication;

    internal static (SignalIndication Indication, NativeSignalCalculationEvidence Evidence) ResolveObserved(
        Guid signalId,
        string systemCode,
        SignalingCatalog catalog,
        SignalCalculationContext context,
        bool isAbsolute,
        NativeSignalCalculationPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(systemCode);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(context);
        // An empty Guid is rejected here, before any fallback, so even a fail-closed Stop always
        // names a real signal.
        if (signalId == Guid.Empty)
            throw new ArgumentException("Signal identity is required.", nameof(signalId));
        policy ??= NativeSignalCalculationPolicy.Defaults;

        var definition = catalog.Find(systemCode);
        if (definition is null)
        {
            var fallback = SignalCalculationResult.Stop(systemCode.Length == 0
                ? "No signaling system bound to this signal (SystemCode empty); fail-closed to Stop"
                : $"Signaling system '{systemCode}' not loaded; fail-closed to Stop", true);
            // The fallback still goes through Map, so held, absolute and speed-class values match
            // a calculated result. The evidence is empty because no calculation ran.
            return (Map(signalId, systemCode, fallback, context, isAbsolute), policy.EmptyEvidence());
        }

        var observed = SignalAspectCalculator.CalculateObserved(definition, context, policy, "");
        return (Map(signalId, systemCode, observed.Result, context, isAbsolute), observed.Evidence);
    }

    internal static SignalIndication Map(Guid signalId, string systemCode, SignalCalculationResult result, SignalCalculationContext context, bool isAbsolute)
    {
        // Dark is tested first, so a dark result reads as Dark even if its name or code also
        // contains "flash". Advance Approach and Limited Clear are listed by name because they
        // flash without saying so.
        var appearance = Equal(result.AspectName, "Dark") || Equal(result.AspectCode, "D")
            ? SignalAppearance.Dark
            : (Equal(result.AspectName, "Advance Approach") || Equal(result.AspectName, "Limited Clear") || result.AspectName.Contains("flash", StringComparison.OrdinalIgnoreCase) || result.AspectCode.Contains("flash", StringComparison.OrdinalIgnoreCase)
                ? SignalAppearance.Flashing
                : SignalAppearance.Solid);
        // SpeedClass is filled only when the result has no fixed MaxSpeedMph, so a fixed limit
        // always wins over the diverging class.
        return new SignalIndication(signalId, systemCode, result, Coarse(result), appearance,
            context.IsSignalHeld, isAbsolute,
            result.MaxSpeedMph is null ? context.DivergingSpeedClass : null);
    }

    // Exhaustive mapping from the resolved result to the coarse value. Every dialect's
    // own vocabulary lands here; nothing downstream string-matches a name again. Unknown
    // names collapse to Restricting (never Clear) so an unrecognised aspect cannot display
    // as proceed.
    private static SignalCoarseAspect Coarse(SignalCalculationResult result)
    {
        // A result already flagged as stop maps to Stop whatever its name, before any string
        // comparison.
        if (result.IsStop)
            return SignalCoarseAspect.Stop;
        var a = result.AspectName;
        // Names are tried before codes: the single-letter codes decide only when no known name
        // matched. For example, a result named "Dark" becomes Unknown even when its code is "G".
        return Equal(a, "Stop") || Equal(a, "Stop and Proceed") || Equal(a, "Stop Signal") ? SignalCoarseAspect.Stop
            : Equal(a, "Restricting") ? SignalCoarseAspect.Restricting
            : Equal(a, "Advance Approach") ? SignalCoarseAspect.AdvanceApproach
            : Equal(a, "Approach Medium") || Equal(a, "Medium Approach") || Equal(a, "Medium Approach Medium") ? SignalCoarseAspect.ApproachMedium
            : Equal(a, "Approach Limited") || Equal(a, "Approach Slow") ? SignalCoarseAspect.ApproachLimited
            : Equal(a, "Approach") ? SignalCoarseAspect.Approach
            : Equal(a, "Limited Clear") ? SignalCoarseAspect.LimitedClear
            : (Equal(a, "Clear") || Equal(a, "Medium Clear") || Equal(a, "Slow Clear") || Equal(a, "Diverging Clear")) ? SignalCoarseAspect.Clear
            : Equal(a, "Dark") ? SignalCoarseAspect.Unknown
            : Equal(result.AspectCode, "R") ? SignalCoarseAspect.Stop
            : Equal(result.AspectCode, "G") ? SignalCoarseAspect.Clear
            : Equal(result.AspectCode, "Y") ? SignalCoarseAspect.Approach
            : Equal(result.AspectCode, "YY") ? SignalCoarseAspect.AdvanceApproach
            : Equal(result.AspectCode, "YG") ? SignalCoarseAspect.ApproachMedium
            : SignalCoarseAspect.Restricting;
    }

    /// <summary>
    /// Ordinal and case-insensitive, so "STOP" and "stop" map alike regardless of the current
    /// culture.
    /// </summary>
    private static bool Equal(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
