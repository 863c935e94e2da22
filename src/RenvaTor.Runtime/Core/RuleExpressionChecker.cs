/*
 * Holds the function names, leaf kinds, reason codes and schema numbers for panel, turntable,
 * train-fact and virtual-contact conditions, plus small checks on their arguments. A literal
 * target is any string that Guid.TryParse accepts, other than Guid.Empty, and leaf kinds match
 * without regard to case.
 */
namespace RenvaTor.Runtime.Core;

using System;

public static class PanelAndTurntableFacts
{
    public const int SchemaVersion = 31;
    public const string TurntableAtFunction = "TURNTABLE_AT";
    public const int MaximumExit = 79;
    public const string TurntableTargetNotLiteral =
        "rule_expression_turntable_target_not_literal";

    public static bool IsLiteralTarget(string target) =>
        Guid.TryParse(target, out var id) && id != Guid.Empty;

    /// <summary>
    /// An exit must be a whole number from 0 through MaximumExit: 3 and 3.0 pass, while 2.5, -1, 80
    /// and null fail.
    /// </summary>
    public static bool IsExit(decimal? exit) =>
        exit is { } value && value == decimal.Truncate(value) && value >= 0 &&
        value <= MaximumExit;
}

/// <summary>
/// Record equality compares all four strings, so two references with the same kind and target but
/// different rows or columns are unequal.
/// </summary>
public sealed record AutomationExpressionReference(string Kind, string Target, string? Row = null, string? Column = null);

public static class PanelControlLeaves
{
    public const int SchemaVersion = 31;
    public const string SwitchOn = "SWITCHON";
    public const string SwitchOff = "SWITCHOFF";
    public const string PushButtonPressed = "PUSHBUTTONPRESSED";
    public const string PushButtonReleased = "PUSHBUTTONRELEASED";
    public const string Unsupported =
        "automation_rule_control_leaves_unsupported";

    /// <summary>
    /// Matches the four control kinds without regard to case; null is never a leaf.
    /// </summary>
    public static bool IsLeaf(string? kind) =>
        kind is not null &&
        (kind.Equals(SwitchOn, StringComparison.OrdinalIgnoreCase) ||
         kind.Equals(SwitchOff, StringComparison.OrdinalIgnoreCase) ||
         kind.Equals(PushButtonPressed, StringComparison.OrdinalIgnoreCase) ||
         kind.Equals(PushButtonReleased, StringComparison.OrdinalIgnoreCase));
}

public static class TrainFactConditions
{
    public const int SchemaVersion = 30;
    public const string BlockTrainMatchesFunction = "BLOCK_TRAIN_MATCHES";
    public const string ScheduleActiveOutwardFunction = "SCHEDULE_ACTIVE_OUTWARD";
    public const string TargetNotLiteral = "rule_expression_train_fact_target_not_literal";

    public static bool IsLiteralTarget(string target) =>
        Guid.TryParse(target, out var id) && id != Guid.Empty;
}

public static class VirtualContactConditions
{
    public const int SchemaVersion = 28;
    public const string OnFunction = "VIRTUAL_CONTACT_ON";
    public const string OnLeaf = "VIRTUALCONTACTON";
    public const string OffLeaf = "VIRTUALCONTACTOFF";
    public const string TargetNotLiteral =
        "rule_expression_virtual_contact_target_not_literal";

    public static bool IsLiteralTarget(string target) =>
        Guid.TryParse(target, out var id) && id != Guid.Empty;

    /// <summary>
    /// Matches only the on and off leaf kinds, without regard to case; OnFunction is not one of
    /// them.
    /// </summary>
    public static bool IsLeaf(string? kind) =>
        kind is not null &&
        (kind.Equals(OnLeaf, StringComparison.OrdinalIgnoreCase) ||
         kind.Equals(OffLeaf, StringComparison.OrdinalIgnoreCase));
}
