/*
 * Declares the crew-duty product book and its two hooks, loads the book once with a row filter,
 * and exposes its id, version, template hash and per-layout compilation. Both hooks share one
 * parameter check that binds an identity step for unscoped rows without parameters.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// The product crew-duty book (Rules/NativeCrewDutyDefaults.json): the hours-of-service hook, whose
/// matching row expires an assignment, and the assignment hook, whose rows authorize one. Rows carry
/// no parameters and no applies-to scoping.
/// </summary>
internal static class NativeCrewDutyDefaults
{
    internal const string SourceId = "product-crew-duty";

    internal static NativeOperatingRuleHook Hook { get; } = new(
        "Expire", "CrewDutyTimeElapsed", ["Assignment"], "crew_duty_rule_", CompileParameters);

    internal static NativeOperatingRuleHook AssignmentHook { get; } = new(
        "crew.", "BeforeCrewAssignment", ["authorize"], "crew_assignment_rule_", CompileParameters, false, true);

    /// <summary>
    /// The hooks are declared above this field, so their initializers run first. A row loads only
    /// when it has no action parameters and pairs a hook's trigger with that hook's action: the
    /// expiry trigger with ExpireAssignment, or the assignment trigger with crew.authorize.
    /// </summary>
    private static readonly NativeProductDefaultBook Definition = NativeProductDefaultBook.Load(
        "NativeCrewDutyDefaults", "crew_duty_rule_default_invalid",
        row => row.ActionParams is null &&
               (row.TriggerType == Hook.TriggerType && row.ActionType == "ExpireAssignment" ||
                row.TriggerType == AssignmentHook.TriggerType && row.ActionType == "crew.authorize"));

    internal static Guid BookId => Definition.BookId;

    internal static int Version => Definition.Version;

    internal static string TemplateSha256 => Definition.TemplateSha256;

    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout) =>
        Definition.Compile(organization, layout);

    internal static NativeOperatingRuleSource Source(NativeRulebookCatalog defaults) =>
        new(SourceId, defaults);

    /// <summary>
    /// This compares text, not parsed JSON. Any applies-to text refuses the row. Parameter text
    /// refuses it unless, once trimmed, it is exactly null or {}; for example " null " binds, but
    /// "{ }" is refused.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row) =>
        !string.IsNullOrEmpty(row.AppliesToJson) || row.ActionParamsJson is { Length: > 0 } json && json.Trim() is not ("null" or "{}")
            ? NativeOperatingRuleParameterCompilation.Refuse("crew_duty_rule_parameters_unsupported")
            : NativeOperatingRuleParameterCompilation.Bound(new(context => context));
}
