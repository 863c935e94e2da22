/*
 * Defines the value records used in signal calculation: a computed aspect with an optional speed
 * cap, an observed device position, a crossing route constraint, search bounds and a criterion. A
 * static entry point hands diverging-speed questions to a calculation policy.
 * SignalDerivationLimits is the only record here that validates its own values.
 */
using System;
using System.IO;

namespace RenvaTor.Runtime.Core;

internal sealed record SignalCalculationResult(
    string AspectCode,
    string AspectName,
    int? MaxSpeedMph,
    string Reason,
    bool IsSafetyOverride,
    string RuleReference)
{
    /// <summary>
    /// Only an explicit zero counts as a stop, so a null MaxSpeedMph is not treated as a stop.
    /// </summary>
    internal bool IsStop => MaxSpeedMph == 0;

    /// <summary>
    /// Builds the "R" aspect with speed 0, so IsStop is true for every result it creates. The
    /// safety override flag defaults to true.
    /// </summary>
    internal static SignalCalculationResult Stop(string reason, bool safetyOverride = true) =>
        new("R", "Stop", 0, reason, safetyOverride, "Rule 292");
}

internal sealed record SignalDeviceObservation(
    Guid CellId,
    string ConfigurationSha256,
    string Position,
    string? InternalRoute,
    SignalPositionSource Source,
    SensorInputKey? Input = null,
    Guid? InputEpoch = null,
    string? SecondaryPosition = null);
internal sealed record SignalCrossingConstraint(
    string CellId,
    string RouteName,
    string FromPort,
    string ToPort,
    string RequiredState);
internal sealed record SignalDerivationLimits(
    int MaximumExpandedStates = 1_000_000,
    int MaximumPathNodes = 8_192,
    int MaximumRelations = 100_000,
    int MaximumTotalPathNodes = 1_000_000)
{
    internal void Validate()
    {
        // Each bound must be at least 1. A zero or negative value in any one of them rejects the
        // whole set; for example, MaximumRelations = 0 throws.
        if (MaximumExpandedStates < 1 || MaximumPathNodes < 1 ||
            MaximumRelations < 1 || MaximumTotalPathNodes < 1)
            throw new InvalidDataException("Signal derivation bounds must be positive.");
    }
}

internal sealed record SignalCriterion(
    string Kind,
    string TargetId,
    string? RequiredState = null,
    string? InternalRoute = null);

/// <summary>
/// Diverging speed resolved through a <see cref="NativeSignalCalculationPolicy"/>,
/// the default policy when none is given.
/// </summary>
internal static class SignalDivergingSpeed
{
    internal static string Resolve(
        bool isDiverging,
        int? routeSpeedLimitMph,
        string? systemCode) =>
        Resolve(isDiverging, routeSpeedLimitMph, systemCode,
            NativeSignalCalculationPolicy.Defaults);

    internal static string Resolve(
        bool isDiverging,
        int? routeSpeedLimitMph,
        string? systemCode,
        NativeSignalCalculationPolicy policy)
    {
        // Unlike ResolveObserved, a null policy here throws instead of falling back to the
        // defaults.
        ArgumentNullException.ThrowIfNull(policy);
        return policy.ResolveDivergingSpeed(
            isDiverging,
            routeSpeedLimitMph,
            systemCode);
    }

    internal static NativeSignalDivergingSpeedDecision ResolveObserved(
        bool isDiverging,
        int? routeSpeedLimitMph,
        string? systemCode,
        NativeSignalCalculationPolicy? policy = null)
    {
        // A null policy falls back to the defaults, so callers can leave out the argument.
        policy ??= NativeSignalCalculationPolicy.Defaults;
        return policy.ResolveDivergingSpeedObserved(
            isDiverging,
            routeSpeedLimitMph,
            systemCode);
    }
}
