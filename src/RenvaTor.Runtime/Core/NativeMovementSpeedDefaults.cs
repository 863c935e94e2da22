namespace RenvaTor.Runtime.Core;

/// <summary>
/// The product book of operating-mode speed caps (Rules/NativeMovementSpeedDefaults.json), read by
/// <see cref="NativeOperatingModeSpeedRules"/> when an imported rulebook abstains. Each row caps
/// the train at its maximumSpeedMph while its condition holds.
/// </summary>
internal static class NativeMovementSpeedDefaults
{
    internal static readonly Guid ProductOrganization = NativeProductDefaultBook.ProductOrganization;

    private static readonly NativeProductDefaultBook Definition = NativeProductDefaultBook.Load(
        "NativeMovementSpeedDefaults", "movement_speed_rule_default_invalid",
        row => row.TriggerType == "BeforeTrainMovement" && row.ActionType == "movement.limitSpeedMph" &&
               row.ActionParams is { } parameters &&
               NativeOperatingModeSpeedRules.TryReadMaximum(parameters.GetRawText(), out _));

    internal static Guid BookId => Definition.BookId;

    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout) =>
        Definition.Compile(organization, layout);
}
