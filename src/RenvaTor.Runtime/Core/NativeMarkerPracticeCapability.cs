
namespace


RenvaTor.Runtime.Core;
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text.Json;

/// <summary>
/// The native marker-practice executor's engine version, and the readiness gate a setup needs. The
/// executor reads markers through MarkerFacts and steers a routed block's outcome, an observable fact
/// no operation's fingerprint names and no frame carries: a controller bound to a different version
/// would run the hook without it, so a setup whose hooks use the marker conditions requires the
/// installed runtime to declare this version.
/// </summary>
internal static class NativeMarkerPracticeCapability
{
    internal const int AlignmentEngineVersion = 15;

    /// <summary>
    /// train.stopContactSearch's search, or a hook on an unmeasured block's entry, requires the runtime
    /// to declare this version.
    /// </summary>
    internal const int StopContactSearchEngineVersion = 18;

    internal static bool Hook(string trigger, string action) =>
        MarkerPracticeActions.FamilyTrigger(trigger) || MarkerPracticeActions.Family(action);

    /// <summary>
    /// The readiness check matches any train.stopContactSearch or this trigger, not only the classified
    /// hook shape.
    /// </summary>
    internal static bool SearchHook(string trigger, string action) =>
        trigger == "TrainEnteredUnmeasuredBlock" || action == "train.stopContactSearch";

    /// <summary>
    /// Search hooks take precedence and need 18 regardless of expressions; marker hooks need 15
    /// only if an expression reads alignment facts; everything else needs 0.
    /// </summary>
    internal static int Minimum(string trigger, string action, string expression, string? parameters = null) =>
        SearchHook(trigger, action) ? StopContactSearchEngineVersion
        : Hook(trigger, action) && (Reads(expression)
            || ParameterExpressions(parameters).Any(Reads)) ? AlignmentEngineVersion : 0;


    internal static bool Reads(NativeMarkerPracticeParameters row) => row switch
    {
        NativeMarkerRampParameters ramp => ramp is
        {
            // The ramp reads alignment facts if any one of its four expressions does.
            TargetKmhExpression: var target,
            StartMmExpression: var start,
            LengthMmExpression: var length,
            CompensationExpression: var compensation,
        } && new[] { target, start, length, compensation }.Any(Reads),
        NativeMarkerBrakeToStandParameters brake => Reads(brake.FromMmExpression),
        NativeMarkerStopAtParameters stop => Reads(stop.AtMmExpression),
        _ => false,
    };

    /// <summary>
    /// Blank expressions read nothing, and an expression that fails to compile yields no Expression
    /// and so reads nothing.
    /// </summary>
    internal static bool Reads(string? expression) =>
        !string.IsNullOrWhiteSpace(expression)
        && NativeRuleExpression.Compile(expression).Expression?.UsesMarkerAlignmentFacts is true;

    private static IEnumerable<string> ParameterExpressions(string? parameters)
    {
        // Missing parameters contribute no expressions.
        if (string.IsNullOrWhiteSpace(parameters))
            return [];
        try
        {
            // Depth is capped at 8; deeper documents throw JsonException and count as having no
            // expressions.
            using var document = JsonDocument.Parse(parameters, new JsonDocumentOptions { MaxDepth = 8 });
            // Only top-level string members whose names end in Expression are checked; nested
            // objects and other roots are ignored.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return [.. document.RootElement.EnumerateObject()
                    .Where(member => member.Name.EndsWith("Expression", StringComparison.Ordinal)
                        && member.Value.ValueKind == JsonValueKind.String)
                    .Select(member => member.Value.GetString()!)];
        }
        catch (JsonException)
        {
        }
        // Malformed JSON or a non-object root falls back to no expressions rather than failing the
        // readiness check.
        return [];
    }
}
