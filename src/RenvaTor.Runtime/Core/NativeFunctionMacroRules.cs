using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Binds the roster's decoder function macros to the automation rules. Every layout Module a macro
/// names, and every roster macro body the library admits, gets one slot rule that a function-macro
/// occurrence of that Module triggers. Admitted bodies run from their own module catalog.
/// </summary>
internal static class NativeFunctionMacroRules
{
    internal const string Domain = "layout";

    internal static Binding Bind(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var catalog = definition.AutomationRules;
        var macros = definition.Roster.DecoderCatalog.Configurations
            .SelectMany(static row => row.FunctionMacros.IsDefault ? [] : row.FunctionMacros)
            .ToArray();
        // Only Modules the layout holds can run; a macro naming another id stays unknown.
        var modules = macros
            .SelectMany(static macro => new[] { macro.OnModuleId, macro.OffModuleId })
            .OfType<Guid>()
            .Where(id => id != Guid.Empty && catalog.Modules.TryGet(id, out _))
            .ToImmutableHashSet();
        var admission = NativeRosterMacroBodyAdmission.Admit(
            definition.Roster.MacroBodies,
            macros.SelectMany(static macro => new[] { macro.OnBodyId, macro.OffBodyId }).OfType<Guid>(),
            catalog.Modules);
        var bodies = admission.Admitted.ToImmutableDictionary(static pair => pair.Key, static pair => pair.Value.Catalog);
        var slots = modules.Concat(bodies.Keys)
            .Distinct()
            .Order()
            .Select(id => Slot(id, bodies.ContainsKey(id)
                ? admission.Admitted[id].Row.Name
                : catalog.Modules.TryGet(id, out var module) ? module.Name : id.ToString("D")))
            .ToImmutableArray();
        return new Binding(
            catalog.WithFunctionMacros(slots, bodies, definition.Roster.MacroBodies.Sha256),
            modules,
            bodies.Keys.ToImmutableHashSet(),
            admission.Refused);
    }

    /// <summary>
    /// One slot per Module: its id is derived from the Module id alone, so it is stable across
    /// renames, and its only dependency is the Module's function-macro key.
    /// </summary>
    private static NativeAutomationRuleDefinition Slot(Guid moduleId, string name)
    {
        var trigger = new NativeFunctionMacroTrigger(moduleId);
        var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("function-macro:" + moduleId.ToString("D")))[..16]);
        return new NativeAutomationRuleDefinition(
            id,
            Domain,
            moduleId,
            "Function macro: " + new string(name.Take(120).Select(static c => char.IsControl(c) ? ' ' : c).ToArray()),
            0,
            NativeAutomationRuleCondition.FromFunctionMacro(trigger),
            null!,
            null!,
            [new NativeAutomationRuleDependency(NativeAutomationRuleDependencyKind.Schedule, trigger.Key)])
        {
            Slug = "function-macro-" + id.ToString("N")
        };
    }

    internal sealed record Binding(
        NativeAutomationRuleCatalog Rules,
        ImmutableHashSet<Guid> Modules,
        ImmutableHashSet<Guid> Bodies,
        ImmutableDictionary<Guid, NativeRosterMacroBodyAdmission.Refusal> RefusedBodies);
}
