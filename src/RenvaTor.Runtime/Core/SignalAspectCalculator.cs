/*
 * Computes signal aspects by handing the system definition and context to a
 * NativeSignalCalculationPolicy. Every overload ends in the CalculateObserved overload that takes
 * a policy. The overloads without a policy use NativeSignalCalculationPolicy.Defaults, and
 * Calculate returns only the Result of the observed outcome.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// Calculates signal aspects from parsed, versioned signalling definitions.
/// </summary>
internal static class SignalAspectCalculator
{
    internal static SignalCalculationResult Calculate(
        SignalingSystemDefinition system,
        SignalCalculationContext context,
        string missingSystemCode = "")
    {
        return CalculateObserved(system, context, NativeSignalCalculationPolicy.Defaults, missingSystemCode).Result;
    }

    internal static SignalCalculationResult Calculate(
        SignalingSystemDefinition system,
        SignalCalculationContext context,
        NativeSignalCalculationPolicy policy,
        string missingSystemCode = "")
    {
        return CalculateObserved(system, context, policy, missingSystemCode).Result;
    }

    internal static NativeSignalCalculationObserved CalculateObserved(
        SignalingSystemDefinition system,
        SignalCalculationContext context,
        string missingSystemCode = "")
    {
        return CalculateObserved(system, context, NativeSignalCalculationPolicy.Defaults, missingSystemCode);
    }

    internal static NativeSignalCalculationObserved CalculateObserved(
        SignalingSystemDefinition system,
        SignalCalculationContext context,
        NativeSignalCalculationPolicy policy,
        string missingSystemCode = "")
    {
        // A null policy throws ArgumentNullException here, and missingSystemCode, which defaults
        // to empty, is passed through unchanged.
        ArgumentNullException.ThrowIfNull(policy);
        return policy.Calculate(system, context, missingSystemCode);
    }
}
