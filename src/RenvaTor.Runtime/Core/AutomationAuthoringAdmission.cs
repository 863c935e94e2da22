/*
 * Admits authored automation rules. Each rule family gets typed parameters from its own compiler,
 * and trigger/action hooks are checked first where the family has them. Conditions are compiled
 * through NativeRuleExpression and turned into a family-specific refusal code. Minimum engine
 * version lookups are passed on to capability classes. Signal policies are read twice, raw and
 * then as compact re-serialized JSON, so the returned identity and hash describe the exact text
 * handed back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;
public static class AutomationAuthoringAdmission
{
    public static NativeCivilSpeedParameters ValidateCivilSpeed(string trigger, string action, string parameters) =>
        NativeCivilSpeedParameterCompiler.Read(trigger, action, parameters);

    public static NativeControlLeaseParameters ValidateControlLease(string trigger, string action, string parameters)
    {
        // The trigger/action pair is checked before the parameters are read. A mismatched hook is
        // refused with the parameters-invalid code even when the JSON itself would parse.
        if (!ControlLeaseActions.Hook(trigger, action))
            throw new InvalidDataException("safety_lease_rule_parameters_invalid");
        return NativeControlLeaseParameterCompiler.Read(parameters);
    }

    public static string ControlLeaseConditionRefusal(string condition)
    {
        // Blank or whitespace conditions never reach the compiler. Either way, a blank or
        // uncompilable condition yields the same unsupported code, so callers cannot tell the two
        // apart.
        if (string.IsNullOrWhiteSpace(condition))
            return "safety_lease_rule_condition_unsupported";
        // A null Expression means the condition did not compile. Otherwise the compiled expression
        // decides the control-lease refusal.
        var compiled = NativeRuleExpression.Compile(condition).Expression;
        if (compiled is null)
            return "safety_lease_rule_condition_unsupported";
        return compiled.ControlLeaseRefusal();
    }

    public static NativeCouplingProofParameters ValidateCouplingProof(string trigger, string action, string parameters)
    {
        // As with control leases, the hook check comes before any parameter parsing.
        if (!CouplingProofActions.Hook(trigger, action))
            throw new InvalidDataException("coupling_proof_rule_parameters_invalid");
        return NativeCouplingProofParameterCompiler.Read(parameters);
    }

    public static string CouplingProofConditionRefusal(string condition)
    {
        if (string.IsNullOrWhiteSpace(condition))
            return "coupling_proof_rule_condition_unsupported";
        var compiled = NativeRuleExpression.Compile(condition).Expression;
        if (compiled is null)
            return "coupling_proof_rule_condition_unsupported";
        return compiled.CouplingProofRefusal();
    }

    public static int CouplingProofMinimumEngineVersion(string trigger, string action) =>
        NativeCouplingProofCapability.Minimum(trigger, action);
    /// <summary>
    /// The overload without a schema version leaves the choice of schema to the rule catalog.
    /// </summary>
    public static void ValidateTrees(ReadOnlySpan<byte> source) =>
        NativeAutomationRuleCatalog.ValidateAuthoredTrees(source);

    public static void ValidateTrees(ReadOnlySpan<byte> source, int catalogSchemaVersion) =>
        NativeAutomationRuleCatalog.ValidateAuthoredTrees(source, catalogSchemaVersion);

    public static void ValidateTables(ReadOnlySpan<byte> source, Guid layoutId) =>
        NativeAutomationTableCatalog.Read(source, layoutId);

    /// <summary>
    /// Yields null both when the expression fails to compile and when the compiled expression has
    /// no string literal.
    /// </summary>
    public static string? StringLiteral(string expression) =>
        NativeRuleExpression.Compile(expression).Expression?.StringLiteral;


    public static bool IsLocoFunctionName(string name) =>
        NativeAutomationRuleAction.IsLocoFunctionName(name);

    /// <summary>
    /// An uncompilable expression gives an empty array rather than null. ToArray snapshots the
    /// references so the result does not depend on the lazy sequence.
    /// </summary>
    public static IReadOnlyList<AutomationExpressionReference> StaticReferences(string expression) =>
        NativeRuleExpression.Compile(expression).Expression?.StaticReferences().ToArray() ??
        Array.Empty<AutomationExpressionReference>();

    public static NativeMarkerPracticeParameters ValidateMarkerPractice(string trigger, string action, string parameters) =>
        NativeMarkerPracticeParameterCompiler.Read(trigger, action, parameters);
    /// <summary>
    /// There is no blank check here, unlike the lease and reversal variants. Null or blank input
    /// goes straight to Compile, and the optional trigger is passed through with a fixed true flag.
    /// </summary>
    public static string MarkerPracticeConditionRefusal(string condition, string trigger = null)
    {
        var compiled = NativeRuleExpression.Compile(condition).Expression;
        return compiled is null
            ? "marker_practice_condition_unsupported"
            : compiled.MarkerPracticeRefusal(true, trigger);
    }
    public static int MarkerPracticeMinimumEngineVersion(
        string trigger, string action, string expression, string parameters) =>
        NativeMarkerPracticeCapability.Minimum(trigger, action, expression, parameters);

    public static int MovementSpeedMinimumEngineVersion(
        string trigger, string action, string expression) =>
        NativeMovementSpeedCapability.Minimum(trigger, action, expression);

    public static NativeRestrictedSpeedParameters ValidateRestrictedSpeed(
        string triggerType, string json)
    {
        // Only these four trigger names pass, by exact case-sensitive match. For example,
        // "signalAspectChanged" is refused, and no action is consulted at all.
        if (triggerType is not ("SignalAspectChanged" or "TrainSpeedChanged" or "TrainEnteredBlock" or "TurnoutPositionChanged"))
            throw new InvalidDataException("restricted_speed_rule_trigger_unsupported");
        return NativeRestrictedSpeedParameterCompiler.Read(json);
    }

    public static ImmutableArray<string> RestrictedSpeedPolicyGaps(
        NativeRestrictedSpeedParameters parameters) =>
        NativeRestrictedSpeedParameterCompiler.PolicyGaps(parameters);

    public static NativeSchedulePolicyParameters ValidateSchedulePolicy(string trigger,
        string action, string parameters) =>
        NativeSchedulePolicyParameterCompiler.Read(trigger, action, parameters);

    public static string SchedulePolicyConditionRefusal(string condition)
    {
        // No blank guard exists here, so empty conditions rely on Compile returning a null
        // Expression to get the unsupported code.
        var compiled = NativeRuleExpression.Compile(condition).Expression;
        return compiled is null
            ? "schedule_policy_condition_unsupported"
            : compiled.SchedulePolicyRefusal();
    }
    public static SignalPolicyAdmissionResult ValidateSignalPolicy(JsonElement policy)
    {
        // Arrays, strings and other non-object roots are refused before re-encoding. GetRawText
        // keeps the element's original formatting for the byte overload.
        if (policy.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("signal_policy_invalid");
        return ValidateSignalPolicy(Encoding.UTF8.GetBytes(policy.GetRawText()));
    }
    public static SignalPolicyAdmissionResult ValidateSignalPolicy(ReadOnlySpan<byte> source)
    {
        // The first read validates the source as authored, and its result is discarded. The text
        // is then parsed and re-serialized compactly, so { "id" : 1 } becomes {"id":1}. It is read
        // again so Id, Version and PolicySha256 describe the returned normalized text.
        NativeSignalCalculationPolicy.Read(source);
        // Parse needs memory it can hold, so the span is copied into an array.
        using var document = JsonDocument.Parse(source.ToArray());
        byte[] normal = JsonSerializer.SerializeToUtf8Bytes(document.RootElement);
        var parsed = NativeSignalCalculationPolicy.Read(normal);
        return new SignalPolicyAdmissionResult(
            parsed.Id, parsed.Version, parsed.PolicySha256, Encoding.UTF8.GetString(normal));
    }

    /// <summary>
    /// Each access re-runs full validation of the default source rather than caching a result.
    /// </summary>
    public static SignalPolicyAdmissionResult DefaultSignalPolicy =>
        ValidateSignalPolicy(NativeSignalCalculationPolicy.DefaultSourceBytes());

    /// <summary>
    /// Hashes the raw default bytes before normalization, as lowercase hex. It therefore need not
    /// equal any hash over the normalized text in DefaultSignalPolicy.
    /// </summary>
    public static string DefaultSignalPolicySourceSha256 =>
        Convert.ToHexStringLower(SHA256.HashData(NativeSignalCalculationPolicy.DefaultSourceBytes()));
    public static SignalPolicyAuthoringVocabulary SignalPolicyVocabulary =>
        NativeSignalPolicyVocabulary.Definition;

    public static NativeSpeedWarningParameters ValidateSpeedWarning(string trigger,
        string action, string parameters) =>
        NativeSpeedWarningParameterCompiler.Read(trigger, action, parameters);

    public static int SpeedWarningMinimumEngineVersion(string trigger,
        string action, string expression) =>
        NativeSpeedWarningCapability.Minimum(trigger, action, expression);

    public static NativeTrainReversalParameters ValidateTrainReversal(string trigger, string action, string parameters)
    {
        // A hook mismatch is refused before the parameters are read, matching the lease and
        // coupling paths.
        if (!TrainReversalActions.Hook(trigger, action))
            throw new InvalidDataException("train_reversal_rule_parameters_invalid");
        return NativeTrainReversalParameterCompiler.Read(parameters);
    }

    public static string TrainReversalConditionRefusal(string condition)
    {
        if (string.IsNullOrWhiteSpace(condition))
            return "train_reversal_rule_condition_unsupported";
        var compiled = NativeRuleExpression.Compile(condition).Expression;
        if (compiled is null)
            return "train_reversal_rule_condition_unsupported";
        return compiled.TrainReversalRefusal();
    }

    public static int TrainReversalMinimumEngineVersion(string trigger, string action) =>
        NativeTrainReversalCapability.Minimum(trigger, action);

    /// <summary>
    /// Turnout speed takes no trigger or action, so only the parameter text is checked.
    /// </summary>
    public static NativeTurnoutSpeedParameters ValidateTurnoutSpeed(string parameters) =>
        NativeTurnoutSpeedParameterCompiler.Read(parameters);

    public static int TurnoutSpeedMinimumEngineVersion(string expression,
        string parameters) => NativeTurnoutSpeedCapability.Minimum(expression, parameters);
}
