using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/* A roster is named by what it runs: by the identity of a macro the library
 * holds.  This is the library-side half of that naming.  A body carried alone
 * promises the single input where the sheet's vehicle arrives; a body may not
 * share its identity with one of the layout's own modules; and a macro naming
 * a body that never came in is refused for that name.  It wraps the vendored
 * catalog's admission instead of reimplementing it: every module's own
 * invariants, reading and graph, sit one module alone and then over what it
 * calls, at the one rule schema the union of them needs. */
internal static class NativeRosterMacroBodyAdmission
{
    /* The tokens are the library's refusal words, given under the macro's
     * name, because a body belongs to the library and not to the modules it
     * calls. */
    internal const string SchemaUnsupported = "roster_macro_body_schema_unsupported";
    internal const string InputsInvalid = "roster_macro_body_inputs_invalid";
    internal const string IdentityConflict = "roster_macro_body_identity_conflict";
    internal const string CallsRefused = "roster_macro_body_calls_refused";
    internal const string CallsMissing = "roster_macro_body_calls_missing";
    internal const string Limit = "roster_macro_body_limit";

    internal static Result Admit(
        RuntimeRosterMacroBodies bodies,
        IEnumerable<Guid> named,
        NativeAutomationModuleCatalog layoutModules)
    {
        ArgumentNullException.ThrowIfNull(bodies);
        ArgumentNullException.ThrowIfNull(named);
        ArgumentNullException.ThrowIfNull(layoutModules);

        // ToDictionary throws if two bodies share an id, so body ids must be unique before
        // admission starts.
        var byId = bodies.Bodies.ToDictionary(static row => row.Id);
        var alone = new Dictionary<Guid, (NativeAutomationModuleDefinition? Module, Refusal? Refusal)>();
        var admitted = ImmutableDictionary.CreateBuilder<Guid, (RuntimeRosterMacroBody Row, NativeAutomationModuleCatalog Catalog)>();
        var refused = ImmutableDictionary.CreateBuilder<Guid, Refusal>();
        // Each named id is handled once, in a fixed order. The alone cache carries over between
        // macros, so a body called by several is read alone only once.
        foreach (var id in named.Distinct().Order())
        {
            // A named id with no body is skipped. It ends up in neither Admitted nor Refused.
            if (!byId.TryGetValue(id, out var row))
            {
                continue;
            }

            /* A macro is read with every body it calls, at the one rule
             * schema the whole set needs.  A body already reached is not
             * read again, so a cycle ends. */
            var reach = Reach(id, byId, alone, layoutModules, out var reachRefused);
            if (reachRefused is not null)
            {
                refused[id] = reachRefused;
                continue;
            }

            // Reach only holds bodies whose schema was found, so Value is present here. A set
            // needing schemas 2 and 3 is read together at 3.
            var rule = reach.Max(row => NativeAutomationRuleCatalog.ModuleSchema(byId[row].RequiredRuleSchema).Value);
            try
            {
                var work = 0;
                // Each body's JSON is one element, so joining them gives one array of modules,
                // e.g. "[a,b]".
                using var document = JsonDocument.Parse(
                    '[' + string.Join(',', reach.Select(row => byId[row].ModuleJson)) + ']');
                var catalog = NativeAutomationModuleCatalog.Read(document.RootElement, ref work, rule);
                NativeAutomationTreeNode.ValidateGraph(catalog, Array.Empty<NativeAutomationTreeNode>());
                admitted[id] = (row, catalog);
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                // The refusal goes under the named macro's name, even when the set fails only
                // because of a called body.
                refused[id] = new Refusal(
                    row.Name,
                    Token(error),
                    "the vendored admission refused it, with the bodies it calls, at rule schema "
                        + rule.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return new Result(admitted.ToImmutable(), refused.ToImmutable());
    }

    /* The bodies a macro runs, itself first: every called body's own invariants
     * must hold, because the set is read together.  The first thing that
     * stops it stops the macro and goes where its own reason belongs: its own
     * body's, or a called body's that the library does not run. */
    private static ImmutableArray<Guid> Reach(
        Guid id,
        Dictionary<Guid, RuntimeRosterMacroBody> byId,
        Dictionary<Guid, (NativeAutomationModuleDefinition? Module, Refusal? Refusal)> alone,
        NativeAutomationModuleCatalog layoutModules,
        out Refusal? refusal)
    {
        // The stack starts with the macro itself, so it is read first and heads the result.
        var row = byId[id];
        var seen = new List<Guid>();
        var stack = new Stack<Guid>([id]);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // A body reached twice, or through a cycle, is expanded only once.
            if (seen.Contains(current))
            {
                continue;
            }

            if (!byId.TryGetValue(current, out var called))
            {
                refusal = new Refusal(
                    row.Name,
                    CallsMissing,
                    "it calls a macro (" + current.ToString("D") + ") the package does not carry");
                return ImmutableArray<Guid>.Empty;
            }

            var (module, innerRefusal) = Alone(called, alone, layoutModules);
            if (innerRefusal is not null)
            {
                // When the macro's own body fails, its own reason passes through unchanged. A
                // failing called body is instead reported as CallsRefused, with that body's reason
                // folded into the words.
                refusal = current == id
                    ? innerRefusal
                    : new Refusal(
                        row.Name,
                        CallsRefused,
                        "it calls the body '" + Printable(innerRefusal.Name) + "', which does not run ("
                            + innerRefusal.Reason + ": " + innerRefusal.Words + ')');
                return ImmutableArray<Guid>.Empty;
            }

            seen.Add(current);
            foreach (var inner in Calls(module!.BehaviorTree))
            {
                stack.Push(inner);
            }
        }

        refusal = null;
        // ToArray gives a fresh array, so wrapping it without a copy leaves nothing else holding
        // it.
        return ImmutableCollectionsMarshal.AsImmutableArray(seen.ToArray());
    }

    /* One body's own reading, cached, because a body named by two is read once
     * even when neither names the other. */
    private static (NativeAutomationModuleDefinition? Module, Refusal? Refusal) Alone(
        RuntimeRosterMacroBody body,
        Dictionary<Guid, (NativeAutomationModuleDefinition? Module, Refusal? Refusal)> alone,
        NativeAutomationModuleCatalog layoutModules)
    {
        // Refusals are cached too, so a body fails with the same reason for every macro that calls
        // it.
        if (alone.TryGetValue(body.Id, out var known))
        {
            return known;
        }

        (NativeAutomationModuleDefinition?, Refusal?) result;
        // The schema is checked first, then the identity clash, and only then is the JSON read.
        var rule = NativeAutomationRuleCatalog.ModuleSchema(body.RequiredRuleSchema);
        if (rule is null)
        {
            result = (null, new Refusal(
                body.Name,
                SchemaUnsupported,
                "it needs rule schema " + body.RequiredRuleSchema.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ", which this RenvaTor does not run. Update RenvaTor to run it"));
        }
        else if (layoutModules.TryGet(body.Id, out _))
        {
            result = (null, new Refusal(
                body.Name,
                IdentityConflict,
                "its identity is also one of the layout's Modules"));
        }
        else
        {
            try
            {
                var work = 0;
                using var document = JsonDocument.Parse('[' + body.ModuleJson + ']');
                var module = NativeAutomationModuleCatalog.Read(document.RootElement, ref work, rule.Value).Modules.Single();
                // The vehicle must be the one and only input. No inputs and two or more are both
                // refused.
                result = module.Inputs.Length == 1
                    ? (module, null)
                    : (null, new Refusal(body.Name, InputsInvalid, "it does not take the vehicle as its one input"));
            }
            catch (Exception error) when (error is InvalidDataException or JsonException or InvalidOperationException)
            {
                result = (null, new Refusal(
                    body.Name,
                    Token(error),
                    "the vendored admission refused it at rule schema " + rule.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // The cached entry is a reading at the body's own schema. A set read at a higher schema is
        // read again in Admit.
        alone[body.Id] = result;
        return result;
    }

    /// <summary>
    /// This walks the whole tree depth-first. The same called id can come back more than once, and
    /// Reach's seen list absorbs that.
    /// </summary>
    private static IEnumerable<Guid> Calls(NativeAutomationTreeNode node)
    {
        if (node.Kind == "CallModule" && node.ModuleId is { } called)
        {
            yield return called;
        }

        foreach (var child in node.EnumerateChildren())
        {
            foreach (var inner in Calls(child))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// An InvalidDataException's message serves as the refusal token. Any other caught error gets
    /// the generic token.
    /// </summary>
    private static string Token(Exception error) =>
        error is InvalidDataException invalid ? invalid.Message : "roster_macro_body_invalid";

    /* A body's name for a refusal's words: at most 120 characters, with
     * control characters blanked. */
    internal static string Printable(string name) =>
        RuntimeTrace.Bounded(new string(name.Take(120).Select(c => char.IsControl(c) ? ' ' : c).ToArray()));

    /// <summary>
    /// Each handled id lands in exactly one of the two dictionaries.
    /// </summary>
    internal sealed record Result(
        ImmutableDictionary<Guid, (RuntimeRosterMacroBody Row, NativeAutomationModuleCatalog Catalog)> Admitted,
        ImmutableDictionary<Guid, Refusal> Refused);

    /// <summary>
    /// Reason holds a token, and Words holds the readable explanation.
    /// </summary>
    internal sealed record Refusal(string Name, string Reason, string Words);
}
