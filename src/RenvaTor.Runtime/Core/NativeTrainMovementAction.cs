namespace RenvaTor.Runtime.Core;

/// <summary>
/// One authored movement action returned by the train-movement rulebook
/// surface.  The native command adapter still decides how that action is
/// applied; this value preserves the rule identity and authored parameters.
/// </summary>
internal sealed record NativeTrainMovementAction(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string RuleNumber,
    string Name,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    string ActionParamsJson,
    string AuthoredReason,
    string Remediation,
    NativeOperatingRuleEvidence Evidence);
