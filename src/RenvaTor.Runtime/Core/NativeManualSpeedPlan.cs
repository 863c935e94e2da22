using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A manual speed request planned across the consist: the lead unit's travel and target speed and
/// the speed step chosen for each connected unit. A refused plan carries its reason and no units.
/// </summary>
internal sealed record NativeManualSpeedPlan(
    SoftwareConsistDefinition? Definition,
    int RequestedSpeedStep,
    bool RequestedForward,
    Guid LeadLocomotiveId,
    bool LeadFacingForward,
    bool LeadDecoderForward,
    string? ConsistHash,
    double ScaleRatio,
    SpeedResolution Target,
    ImmutableArray<NativeManualSpeedUnit> Units,
    string? Reason,
    SpeedController? Speeds)
{
    private const double MillimetresPerSecondPerMilePerHour = 447.04;

    /// <summary>A plan can be sent when it carries no reason and at least one unit.</summary>
    internal bool CanDispatch => Reason is null && !Units.IsDefaultOrEmpty;

    internal Guid TrainId => Definition?.TrainId ?? Guid.Empty;

    internal ImmutableArray<NativeManualUnitCommand> Commands =>
        Units.IsDefault ? default : Units.Select(static unit => unit.Command).ToImmutableArray();

    /// <summary>The scale speed of a real speed under this plan's scale ratio.</summary>
    internal double ScaleMilesPerHour(SpeedResolution speed) =>
        speed.MillimetresPerSecond * ScaleRatio / MillimetresPerSecondPerMilePerHour;

    internal static NativeManualSpeedPlan Refuse(
        string reason,
        SoftwareConsistDefinition? definition,
        int requestedSpeedStep,
        bool requestedForward,
        SpeedController? speeds,
        Guid leadLocomotiveId = default,
        bool leadFacingForward = false,
        bool leadDecoderForward = false,
        string? consistHash = null,
        double scaleRatio = 0,
        SpeedResolution target = default) =>
        new(definition, requestedSpeedStep, requestedForward, leadLocomotiveId, leadFacingForward,
            leadDecoderForward, consistHash, scaleRatio, target,
            ImmutableArray<NativeManualSpeedUnit>.Empty, reason, speeds);
}

internal sealed record NativeManualSpeedUnit(NativeManualUnitCommand Command, SpeedResolution Resolution)
{
    internal SpeedResolution Speed => Resolution;
}
