/*
 * Holds a single function-macro run. The constructor rejects empty ids and a blank role, and the
 * derived properties supply the string keys and the expression record that rule events carry.
 * Sequence is fixed at 1, so Identity is always the stream id followed by ":1".
 */
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One running function-macro action. Its target is the Module, its state the edge
/// ("on" or "off"), and it is minted fresh for each run request.
/// </summary>
internal sealed record NativeFunctionMacroOccurrence
{
    /// <summary>
    /// Written into the "kind" field of ExpressionValue.
    /// </summary>
    internal const string Kind = "FunctionMacro";

    internal NativeFunctionMacroOccurrence(Guid invocationId, Guid moduleId, Guid vehicleId, string role, bool on)
    {
        // Whichever check fails, the exception names invocationId as the parameter.
        if (invocationId == Guid.Empty || moduleId == Guid.Empty || vehicleId == Guid.Empty || string.IsNullOrWhiteSpace(role))
        {
            throw new ArgumentException("function_macro_occurrence_invalid", nameof(invocationId));
        }

        InvocationId = invocationId;
        ModuleId = moduleId;
        VehicleId = vehicleId;
        Role = role;
        On = on;
    }

    internal Guid InvocationId { get; }
    internal Guid ModuleId { get; }
    internal Guid VehicleId { get; }
    internal string Role { get; }
    internal bool On { get; }

    internal long Sequence => 1;
    internal string State => On ? "on" : "off";
    internal string TargetId => NativeFunctionMacroTrigger.KeyOf(ModuleId);
    internal string StreamId => "function-macro:" + InvocationId.ToString("D");
    /// <summary>
    /// For example, "function-macro:&lt;invocation id D&gt;:1".
    /// </summary>
    internal string Identity => StreamId + ":" + Sequence.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A record of six string fields: the ids in "D" form and the state as "on" or "off".
    /// </summary>
    internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(new EquatableArray<KeyValuePair<string, NativeRuleExpressionValue>>(
    [
        new KeyValuePair<string, NativeRuleExpressionValue>("kind", NativeRuleExpressionValue.String(Kind)),
        new KeyValuePair<string, NativeRuleExpressionValue>("id", NativeRuleExpressionValue.String(Identity)),
        new KeyValuePair<string, NativeRuleExpressionValue>("vehicleId", NativeRuleExpressionValue.String(VehicleId.ToString("D"))),
        new KeyValuePair<string, NativeRuleExpressionValue>("moduleId", NativeRuleExpressionValue.String(ModuleId.ToString("D"))),
        new KeyValuePair<string, NativeRuleExpressionValue>("role", NativeRuleExpressionValue.String(Role)),
        new KeyValuePair<string, NativeRuleExpressionValue>("state", NativeRuleExpressionValue.String(State))
    ]));
}
