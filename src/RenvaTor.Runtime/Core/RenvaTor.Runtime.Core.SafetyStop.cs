/*
 * Holds the facts about one train's safety stop, the decision reached for it, and where the
 * deciding rules came from. ToContext turns the facts into a rule-expression context: a "stop"
 * record and a "train" record, evaluated at a given operating time. The decision record carries
 * the outcome and flags, plus evidence and a provenance record naming the template and catalog
 * hashes and the revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSafetyStopFacts(Guid TrainId, string TrainName, string Cause, bool EmergencyRequested, string Origin, int AppliedSpeedStep, int AllowedSpeedStep, bool Moving, bool MotionKnown)
{
    /// <summary>
    /// Values that the Origin property is expected to carry.
    /// </summary>
    internal const string OperatorOrigin = "operator";
    internal const string HardwareOrigin = "hardware";
    internal const string ObservationOrigin = "runtime-observation";
    internal const string CommandOrigin = "command-boundary";
    internal const string LeaseOrigin = "control-lease";
    internal Guid? CurrentBlockId { get; init; }
    internal string? CurrentBlockName { get; init; }

    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc)
    {
        // Keys match case-insensitively, so a rule may write "Cause" or "cause" and reach the same
        // field.
        var stop = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["cause"] = NativeRuleExpressionValue.String(Cause),
            ["emergencyRequested"] = NativeRuleExpressionValue.Boolean(EmergencyRequested),
            ["origin"] = NativeRuleExpressionValue.String(Origin),
            ["appliedSpeedStep"] = NativeRuleExpressionValue.Number(AppliedSpeedStep),
            ["allowedSpeedStep"] = NativeRuleExpressionValue.Number(AllowedSpeedStep),
            ["moving"] = NativeRuleExpressionValue.Boolean(Moving),
            ["motionKnown"] = NativeRuleExpressionValue.Boolean(MotionKnown)
        };
        var train = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")),
            ["name"] = NativeRuleExpressionValue.String(TrainName)
        };
        // Block keys are added only when known, so a rule sees "currentBlock" as absent rather
        // than empty.
        if (CurrentBlockId is Guid blockId) train["currentBlock"] = NativeRuleExpressionValue.String(blockId.ToString("D"));
        if (CurrentBlockName is not null) train["currentBlockName"] = NativeRuleExpressionValue.String(CurrentBlockName);
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
            ("stop", NativeRuleExpressionValue.Record(stop)),
            ("train", NativeRuleExpressionValue.Record(train))),
            operatingTimeUtc);
    }
}

internal sealed record NativeSafetyStopDecision(
    NativeSafetyStopKind Kind, bool LostPosition, string? AuthoredReason, string? RuleNumber,
    string? Unresolved, bool EmergencyGuardApplied, NativeSafetyRuleProvenance Provenance)
{
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, so enumerating Evidence on a
    /// decision built without it does not throw.
    /// </summary>
    internal ImmutableArray<NativeOperatingRuleEvidence> Evidence { get; init; } =
        ImmutableArray<NativeOperatingRuleEvidence>.Empty;
}

internal sealed record NativeSafetyRuleProvenance(
    string Kind, int TemplateVersion, string TemplateSha256,
    string HouseCatalogSha256, string ImportedSha256,
    long CatalogRevision, int OverlayOverrideCount)
{
    internal string? SelectedProductSourceId { get; init; }
    internal bool CanonicalProductAdopted { get; init; }
}
