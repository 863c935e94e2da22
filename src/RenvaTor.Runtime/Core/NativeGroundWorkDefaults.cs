/*
 * Declares the ground-work product book with one authorize hook, loads it once through a filter
 * that admits only parameterless authorize rows, and exposes its id and per-layout compilation.
 * The hook's parameter check parses the parameters as JSON rather than comparing their text.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The product book for ground work (Rules/NativeGroundWorkDefaults.json): one authorize hook
/// before a ground job proceeds. Rows carry no parameters and no applies-to scoping.
/// </summary>
internal static class NativeGroundWorkDefaults
{
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "ground.", "BeforeGroundWork", ["authorize"], "ground_rule_", CompileParameters, false, true);

    /// <summary>
    /// Hook is declared above, so its initializer has run before this predicate reads its trigger
    /// type.
    /// </summary>
    private static readonly NativeProductDefaultBook Definition = NativeProductDefaultBook.Load(
        "NativeGroundWorkDefaults", "ground_rule_default_invalid",
        row => row.TriggerType == Hook.TriggerType && row.ActionType == "ground.authorize" && row.ActionParams is null);

    internal static Guid BookId => Definition.BookId;

    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout) =>
        Definition.Compile(organization, layout);

    /// <summary>Only JSON null or an empty object counts as "no parameters".</summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        if (!string.IsNullOrEmpty(row.AppliesToJson))
            return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
        if (!string.IsNullOrEmpty(row.ActionParamsJson))
        {
            try
            {
                // Malformed text, or nesting deeper than 8 levels, throws JsonException, which the
                // catch below turns into the same refusal.
                using var document = JsonDocument.Parse(row.ActionParamsJson, new() { MaxDepth = 8 });
                var root = document.RootElement;
                // Only a JSON null or an object with no properties passes. For example "{ }" and
                // "null" both bind, while [] or {"a":1} are refused.
                if (root.ValueKind != JsonValueKind.Null && (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Any()))
                    return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
            }
            catch (JsonException) { return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported")); }
        }
        return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
    }
}
