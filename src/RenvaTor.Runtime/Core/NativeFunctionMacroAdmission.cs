/*
 * Decides whether a function-macro request may start and explains any refusal. Start binds the
 * layout and admits the request by its roster body id when one is set, otherwise by its Module id.
 * It then enqueues a FunctionMacro event on the program and returns null, or returns one of the
 * reason constants after writing a trace line explaining it. Outcome folds the reasons from
 * several starts into one rule action outcome.
 */
namespace RenvaTor.Runtime.Core;

internal static class NativeFunctionMacroAdmission
{
    internal const string ModuleNone = "function_macro_module_none";
    internal const string ModuleUnknown = "function_macro_module_unknown";
    internal const string RunLimit = "function_macro_run_limit";
    internal const string BodyUnknown = "function_macro_body_unknown";
    internal const string BodyRefused = "function_macro_body_refused";

    /// <summary>
    /// A null reason marks a successful start. Any success, or a state change, gives "committed".
    /// Otherwise the result is "no-change" with the first non-null reason, or otherwise when the
    /// sequence is empty. For example, [BodyUnknown, RunLimit] with no state change gives no-change
    /// with BodyUnknown.
    /// </summary>
    internal static NativeAutomationRuleActionOutcome Outcome(
        bool stateChanged, IEnumerable<string?> startReasons, string? otherwise = null)
    {
        ArgumentNullException.ThrowIfNull(startReasons);
        var hasLatchReason = false;
        string? latchReason = null;
        foreach (var reason in startReasons)
        {
            if (reason is null)
            {
                hasLatchReason = true;
            }
            else
            {
                latchReason ??= reason;
            }
        }

        if (stateChanged || hasLatchReason)
        {
            return new NativeAutomationRuleActionOutcome(
                "committed");
        }

        return new NativeAutomationRuleActionOutcome(
            "no-change",
            latchReason ?? otherwise);
    }

    internal static string? Start(
        LayoutRuntimeDefinition definition,
        NativeAutomationRuleProgram program,
        Guid epoch,
        SimulationExecutionScope scope,
        long tick,
        NativeFunctionMacroRequest request)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(request);

        var binding = NativeFunctionMacroRules.Bind(definition);
        string? reason;
        NativeRosterMacroBodyAdmission.Refusal? refusal = null;
        Guid? executableId = null;
        // When a body id is set, the Module id is never consulted, even if the body is refused or
        // unknown.
        if (request.BodyId is { } bodyId)
        {
            // A roster body is admitted by its own identity, not by the Module list.
            if (binding.Bodies.Contains(bodyId))
            {
                reason = null;
                executableId = bodyId;
            }
            else
            {
                // refusal is filled only on the BodyRefused path, which is the only switch arm
                // below that dereferences it.
                reason = binding.RefusedBodies.TryGetValue(bodyId, out refusal)
                    ? BodyRefused
                    : BodyUnknown;
            }
        }
        else if (request.ModuleId is not { } moduleId)
        {
            reason = ModuleNone;
        }
        else if (!binding.Modules.Contains(moduleId))
        {
            reason = ModuleUnknown;
        }
        else
        {
            executableId = moduleId;
            reason = null;
        }

        if (executableId is { } executable)
        {
            // A new invocation Guid per request gives each run its own stream id, even for
            // repeated requests on the same macro.
            var occurrence = new NativeFunctionMacroOccurrence(Guid.NewGuid(), executable, request.VehicleId, request.Macro.Role, request.On);
            // The tick is clamped to at least 1, so tick 0 or a negative tick is enqueued as 1. A
            // false return means the enqueue was refused, reported as RunLimit.
            var started = program.TryEnqueueFunctionMacro(new NativeAutomationRuleEvent(
                epoch,
                scope,
                Math.Max(1L, tick),
                NativeAutomationRuleDependencyKind.Schedule,
                occurrence.TargetId,
                occurrence.State,
                functionMacro: occurrence));
            reason = started ? null : RunLimit;
        }

        if (reason is not null)
        {
            var why = reason switch
            {
                ModuleNone =>
                    "the macro has no list for this state, so nothing runs" +
                    (request.Macro.HeldReason is null
                        ? ""
                        : ". NorraTia held a list of this macro back: " +
                            RuntimeTrace.Bounded(request.Macro.HeldReason)),
                ModuleUnknown =>
                    "the package does not carry the macro's Module, so nothing runs. Import the layout again from the file that saved the macro",
                BodyUnknown =>
                    "the package does not carry the macro's roster body, so nothing runs. Export the layout again from NorraTia",
                BodyRefused =>
                    $"the macro's roster body '{NativeRosterMacroBodyAdmission.Printable(refusal!.Name)}' does not run " +
                        $"({refusal.Reason}: {refusal.Words}), so nothing runs",
                _ =>
                    "every run of the macro's list is still going, so this one does not run"
            };
            // The line starts with the reason code, followed by vehicle, bounded label, edge and
            // macro key, then the explanation.
            RuntimeTrace.Write(
                $"{reason} vehicle={request.VehicleId:D} function=\"{RuntimeTrace.Bounded(request.Macro.Label)}\" " +
                $"state={(request.On ? "on" : "off")} macro={RuntimeTrace.Bounded(request.Macro.MacroKey)}: {why}");
        }

        return reason;
    }
}
