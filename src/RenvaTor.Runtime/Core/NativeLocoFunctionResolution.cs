using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Resolves a <c>set_loco_function</c> step to the consist units it drives: the consist's lead
/// (position 0), its last unit, the whole consist, or the positions its stored function route
/// names for the function number.
/// </summary>
/// <remarks>
/// A function name is looked up in each locomotive's decoder map. A name that resolves to
/// nothing, or to more than one function, never acts on a guessed address; the refusal carries
/// the reason.
/// </remarks>
internal static class NativeLocoFunctionResolution
{
    /// <summary>Reason paths; every refusal and trace speaks one vocabulary.</summary>
    internal const string TargetUnknown = "automation_loco_function_target_unknown";
    internal const string MapUnavailable = "automation_loco_function_map_unavailable";
    internal const string NameUnresolved = "automation_loco_function_name_unresolved";
    internal const string NameAmbiguous = "automation_loco_function_name_ambiguous";
    internal const string StateUnknown = "automation_loco_function_state_unknown";
    internal const string MemberSkipped = "automation_loco_function_member_skipped";
    internal const string RouteEmpty = "consist_function_route_empty";
    internal const string MacroWithoutNumber = "automation_loco_function_macro_has_no_number";
    internal const string OnAllOtherLayout = "automation_loco_function_on_all_other_layout";
    internal const string OnAllUndefined = "automation_loco_function_on_all_undefined";
    internal const string OnAllSkipped = "automation_loco_function_on_all_skipped";

    /// <summary>
    /// The units a step drives, in order. <b>units</b> is the consist's ordered composition.
    /// Without a member filter the lead's map names the function and the stored function route
    /// names the positions; with one, every member named by the filter resolves the function
    /// against its own decoder map.
    /// </summary>
    internal static NativeLocoFunctionTargets Targets(
        RuntimeRosterDefinition roster,
        System.Guid trainId,
        ImmutableArray<Guid> units,
        NativeAutomationRuleAction action,
        ConsistFunctionRoutingDefinition routes,
        ImmutableArray<int> dpuPositions)
    {
        System.ArgumentNullException.ThrowIfNull(roster);
        System.ArgumentNullException.ThrowIfNull(action);

        // A default array is caught here as well as an empty one, so units[0] below is always in
        // range.
        if (units.IsDefaultOrEmpty)
        {
            return NativeLocoFunctionTargets.Refuse(TargetUnknown);
        }

        try
        {
            if (action.LocoFunctionMembers.Length == 0)
            {
                NativeLocoFunctionResolved lead = ResolveFunction(roster.DecoderCatalog, units[0], action);
                // Only an ambiguous lead name becomes a finished no-change; every other lead
                // refusal still refuses the step.
                if (lead.Refusal == NameAmbiguous)
                {
                    return NativeLocoFunctionTargets.Nothing(NameAmbiguous);
                }

                // A lead macro drives the lead alone with number -1; the stored function route is
                // not consulted, because it is keyed by function number.
                if (lead.Macro is { } leadMacro)
                {
                    NativeLocoFunctionTarget macroTarget = new NativeLocoFunctionTarget(0, units[0], -1)
                    {
                        Macro = leadMacro,
                    };
                    return new NativeLocoFunctionTargets(
                        [macroTarget], macroTarget, ImmutableArray<NativeLocoFunctionSkip>.Empty, null);
                }

                // Number is read before the refusal check; when a refusal is present it is 0 and
                // never used.
                int number = lead.Number;
                if (lead.Refusal is { } refusal)
                {
                    return NativeLocoFunctionTargets.Refuse(refusal);
                }

                ImmutableArray<int> positions = ConsistFunctionRouter.ResolveTargetPositions(
                    routes, number, units.Length, dpuPositions);
                // An empty route set refuses rather than acting on nothing, so a function the
                // route leaves unmapped is reported instead of silently dropped.
                if (positions.IsEmpty)
                {
                    return NativeLocoFunctionTargets.Refuse(RouteEmpty);
                }

                // The primary target is always the lead at position 0, even when the route does
                // not include position 0.
                return new NativeLocoFunctionTargets(
                    [.. positions.Select(position => new NativeLocoFunctionTarget(position, units[position], number))],
                    new NativeLocoFunctionTarget(0, units[0], number),
                    ImmutableArray<NativeLocoFunctionSkip>.Empty,
                    null);
            }

            // ForwardFunction falls back to AllUnits when the consist has no forward functions or
            // the train id is empty, so the step still drives every unit.
            ConsistFunctionTarget? mode = action.LocoFunctionMembers switch
            {
                nameof(ConsistFunctionTarget.LeadOnly) => ConsistFunctionTarget.LeadOnly,
                nameof(ConsistFunctionTarget.RearOnly) => ConsistFunctionTarget.RearOnly,
                nameof(ConsistFunctionTarget.AllUnits) => ConsistFunctionTarget.AllUnits,
                nameof(ConsistFunctionTarget.ForwardFunction) =>
                    ForwardFunctions(roster, trainId)
                        ? ConsistFunctionTarget.ForwardFunction
                        : ConsistFunctionTarget.AllUnits,
                _ => null,
            };

            // An unrecognised filter text refuses the whole step before any member is resolved.
            if (mode is not { } chosen)
            {
                return NativeLocoFunctionTargets.Refuse("automation_loco_function_invalid");
            }

            // Functions are per address: the same name may mean another thing to each member.
            // A missing or ambiguous map skips the member, traced once per member, instead of
            // refusing the whole step.
            ImmutableArray<NativeLocoFunctionTarget>.Builder built =
                ImmutableArray.CreateBuilder<NativeLocoFunctionTarget>();
            ImmutableArray<NativeLocoFunctionSkip>.Builder skipped =
                ImmutableArray.CreateBuilder<NativeLocoFunctionSkip>();
            // No DPU positions are passed here, so the member filter alone decides the positions.
            foreach (int position in ConsistFunctionRouter.ResolvePositions(
                chosen, units.Length, ImmutableArray<int>.Empty))
            {
                NativeLocoFunctionResolved resolved =
                    ResolveFunction(roster.DecoderCatalog, units[position], action);
                // A macro match on one member does not stop the loop; other members may still
                // resolve to numbers or be skipped.
                if (resolved.Macro is { } macro)
                {
                    built.Add(new NativeLocoFunctionTarget(position, units[position], -1)
                    {
                        Macro = macro,
                    });
                    continue;
                }

                int number = resolved.Number;
                string? unusable = resolved.Refusal;
                if (unusable is null)
                {
                    built.Add(new NativeLocoFunctionTarget(position, units[position], number));
                    continue;
                }

                // Only map and name problems skip a member; any other refusal, such as an invalid
                // number or name, refuses the whole step at the first member that reports it.
                if (unusable != MapUnavailable
                    && unusable != NameUnresolved
                    && unusable != NameAmbiguous)
                {
                    return NativeLocoFunctionTargets.Refuse(unusable);
                }

                skipped.Add(new NativeLocoFunctionSkip(units[position], unusable));
                System.Diagnostics.Trace.TraceInformation(
                    "{0} target={1} function={2} member={3} reason={4}",
                    MemberSkipped,
                    action.TargetId,
                    action.LocoFunctionLabel,
                    units[position],
                    unusable);
            }

            // The first built target becomes the primary, in position order from the router.
            if (built.Count > 0)
            {
                return new NativeLocoFunctionTargets(
                    built.ToImmutable(), built[0], skipped.ToImmutable(), null);
            }

            // Every member was skipped. An ambiguous name on every member is a finished
            // no-change, never a refusal; anything else keeps its own reason.
            if (skipped.Count > 0 && skipped.All(static row => row.Reason == NameAmbiguous))
            {
                return new NativeLocoFunctionTargets(
                    ImmutableArray<NativeLocoFunctionTarget>.Empty,
                    default,
                    skipped.ToImmutable(),
                    null)
                {
                    NoChange = NameAmbiguous,
                };
            }

            // When the router yields no positions, nothing is built or skipped and the step
            // refuses with TargetUnknown.
            return new NativeLocoFunctionTargets(
                ImmutableArray<NativeLocoFunctionTarget>.Empty,
                default,
                skipped.ToImmutable(),
                skipped.Count > 0 ? skipped[0].Reason : TargetUnknown);
        }
        catch (InvalidDataException exception)
        {
            // Malformed roster or routing data surfaces as a refusal carrying the exception
            // message instead of escaping the step.
            return NativeLocoFunctionTargets.Refuse(exception.Message);
        }
    }

    /// <summary>Whether the consist holds forward functions.</summary>
    private static bool ForwardFunctions(RuntimeRosterDefinition roster, System.Guid trainId)
    {
        // An empty train id has no consist row, so forward functions are treated as absent.
        if (trainId != System.Guid.Empty)
        {
            RuntimePackageConsist? row = roster.Consists.FirstOrDefault(
                candidate => candidate.TrainId == trainId);
            return row?.ForwardFunctions == true;
        }

        return false;
    }

    /// <summary>
    /// Resolves one locomotive's function to its number. A name bound to a macro has no number
    /// and is refused.
    /// </summary>
    internal static (int Number, string? Refusal) Resolve(
        RuntimeDecoderCatalog catalog,
        Guid locomotiveId,
        NativeAutomationRuleAction action)
    {
        var function = ResolveFunction(catalog, locomotiveId, action);
        // Callers that need a plain number get a refusal for a macro instead of its -1
        // placeholder.
        return function.Macro is null
            ? (function.Number, function.Refusal)
            : (0, MacroWithoutNumber);
    }

    /// <summary>
    /// Resolves one locomotive's function name against its decoder map: ordinary functions and
    /// macros both. A name bound to more than one function, of either kind, is refused as
    /// ambiguous. A unique ordinary match gives its number; a unique macro match carries the
    /// macro itself with the number -1. The numeric form bypasses the map.
    /// </summary>
    internal static NativeLocoFunctionResolved ResolveFunction(
        RuntimeDecoderCatalog catalog,
        Guid locomotiveId,
        NativeAutomationRuleAction action)
    {
        System.ArgumentNullException.ThrowIfNull(catalog);
        System.ArgumentNullException.ThrowIfNull(action);

        // A numeric function skips the map entirely, so it resolves even for a vehicle with no
        // decoder entry.
        if (action.LocoFunctionNumber is int numeric)
        {
            return NativeAutomationRuleAction.IsLocoFunctionNumber(numeric)
                ? new NativeLocoFunctionResolved(numeric, null, null)
                : new NativeLocoFunctionResolved(0, null, "automation_loco_function_invalid");
        }

        // The null-forgiving operator relies on a step carrying either a number or a name; a null
        // name is expected to fail the name check below.
        string name = action.LocoFunctionName!;
        if (!NativeAutomationRuleAction.IsLocoFunctionName(name))
        {
            return new NativeLocoFunctionResolved(0, null, "automation_loco_function_invalid");
        }

        // The empty id is tested before the catalog lookup, so an unassigned unit slot reads as a
        // missing map.
        if (locomotiveId == System.Guid.Empty || !catalog.TryGet(locomotiveId, out var decoder))
        {
            return new NativeLocoFunctionResolved(0, null, MapUnavailable);
        }

        string target = name.Trim();
        int? found = null;
        RuntimeDecoderFunctionMacro? foundMacro = null;
        foreach (var label in decoder.FunctionLabels)
        {
            // Both sides are trimmed and compared ignoring case, so " Horn" and "horn" clash as a
            // duplicate.
            if (string.Equals(label.Label.Trim(), target, StringComparison.OrdinalIgnoreCase))
            {
                if (found is not null)
                {
                    return new NativeLocoFunctionResolved(0, null, NameAmbiguous);
                }

                found = label.Number;
            }
        }

        foreach (var macro in decoder.FunctionMacros)
        {
            if (!string.Equals(macro.Label.Trim(), target, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A macro sharing a name with an ordinary function, or with a second macro, is
            // ambiguous, just as two ordinary functions are.
            if (found is not null || foundMacro is not null)
            {
                return new NativeLocoFunctionResolved(0, null, NameAmbiguous);
            }

            foundMacro = macro;
        }

        if (foundMacro is null)
        {
            if (found is not null)
            {
                // GetValueOrDefault is used only after found was checked as non-null, so the
                // stored number is returned unchanged.
                return new NativeLocoFunctionResolved(found.GetValueOrDefault(), null, null);
            }

            return new NativeLocoFunctionResolved(0, null, NameUnresolved);
        }

        return new NativeLocoFunctionResolved(-1, foundMacro, null);
    }

    /// <summary>
    /// Traces a step that finished without a change because its function name was ambiguous.
    /// </summary>
    internal static void TraceNoChange(NativeLocoFunctionTargets resolved, NativeAutomationRuleAction action)
    {
        System.ArgumentNullException.ThrowIfNull(resolved);
        System.ArgumentNullException.ThrowIfNull(action);
        var noChange = resolved.NoChange;
        if (noChange is null)
        {
            return;
        }

        // Only targets carrying NoChange are traced; callers may call this for any result.
        RuntimeTrace.Write(
            $"{noChange} target={action.TargetId:D} function=\"{RuntimeTrace.Bounded(action.LocoFunctionLabel)}\": " +
            "the name is both a decoder function and a macro function of the vehicle, or names two of them, " +
            "so nothing was set. Give each function its own name in the vehicle's function map.");
    }

    /// <summary>
    /// Resolves a "switch function on all vehicles of the layout" step to the driven vehicles
    /// whose decoder map names the function, and the names of those whose map does not (left as
    /// they were). A step naming another layout finds nothing here; when no vehicle carries the
    /// function the step is undefined.
    /// </summary>
    internal static NativeLocoFunctionOnAll OnAll(
        RuntimeRosterDefinition roster,
        Guid layoutId,
        NativeAutomationRuleAction action)
    {
        System.ArgumentNullException.ThrowIfNull(roster);
        System.ArgumentNullException.ThrowIfNull(action);

        int number;
        if (action.LocoFunctionNumber is int numeric)
        {
            if (!NativeAutomationRuleAction.IsLocoFunctionNumber(numeric))
            {
                return new NativeLocoFunctionOnAll(
                    ImmutableArray<NativeLocoFunctionVehicle>.Empty,
                    ImmutableArray<string>.Empty,
                    "automation_loco_function_invalid",
                    null);
            }

            number = numeric;
        }
        else if (!NativeAutomationRuleAction.IsLocoFunctionName(action.LocoFunctionName))
        {
            return new NativeLocoFunctionOnAll(
                ImmutableArray<NativeLocoFunctionVehicle>.Empty,
                ImmutableArray<string>.Empty,
                "automation_loco_function_invalid",
                null);
        }

        // The layout check follows validation, so an invalid step refuses even when it names
        // another layout.
        if (action.TargetId != layoutId)
        {
            return new NativeLocoFunctionOnAll(
                ImmutableArray<NativeLocoFunctionVehicle>.Empty,
                ImmutableArray<string>.Empty,
                null,
                OnAllOtherLayout);
        }

        // Every driven unit, ordered by id: a locomotive or a car carrying a function decoder.
        // A unit whose map lacks the function is skipped, not refused.
        var targets = ImmutableArray.CreateBuilder<NativeLocoFunctionVehicle>();
        var skippedVehicles = ImmutableArray.CreateBuilder<string>();
        // A default inventory is treated as empty; null items are filtered out before ordering by
        // id.
        var drivenUnits = roster.Inventory.IsDefault
            ? System.Linq.Enumerable.Empty<RuntimeRollingStock>()
            : roster.Inventory
                .Where(static item => item is not null && (item.IsLocomotive || CarFunctionDecoders.Has(item)))
                .OrderBy(static item => item.Id);
        // Ordering by id keeps the target and skipped lists stable between runs.
        foreach (var unit in drivenUnits)
        {
            int? resolvedNumber = null;
            RuntimeDecoderFunctionMacro? macro = null;
            // A numeric step checks each unit's own map here, unlike ResolveFunction, which would
            // accept the number without a map.
            if (action.LocoFunctionNumber is int unitNumber)
            {
                // The number acts only on units whose decoder map defines it.
                if (roster.DecoderCatalog.TryGet(unit.Id, out var decoder)
                    && decoder.TryGetFunction(unitNumber, out _))
                {
                    resolvedNumber = unitNumber;
                }
            }
            else
            {
                // Every refusal for a named function, ambiguous ones included, only skips this
                // vehicle; nothing here refuses the whole layout step.
                var function = ResolveFunction(roster.DecoderCatalog, unit.Id, action);
                if (function.Macro is { } functionMacro)
                {
                    macro = functionMacro;
                }
                else if (function.Refusal is null)
                {
                    resolvedNumber = function.Number;
                }
            }

            if (macro is not null)
            {
                targets.Add(new NativeLocoFunctionVehicle(
                    unit.Id, unit.Name, unit.IsLocomotive, unit.DccAddress, -1)
                {
                    Macro = macro,
                });
            }
            else if (resolvedNumber is int vehicleNumber)
            {
                targets.Add(new NativeLocoFunctionVehicle(
                    unit.Id, unit.Name, unit.IsLocomotive, unit.DccAddress, vehicleNumber));
            }
            else
            {
                // Skipped vehicles are listed by name, so two vehicles sharing a name appear
                // twice.
                skippedVehicles.Add(unit.Name);
            }
        }

        // No targets sets the undefined reason in the NoChange slot, not the Refusal slot, so it
        // is a finished no-change even when every vehicle was skipped.
        string? refusal = targets.Count == 0 ? OnAllUndefined : null;
        return new NativeLocoFunctionOnAll(
            targets.ToImmutable(), skippedVehicles.ToImmutable(), null, refusal);
    }

    /// <summary>Traces the no-change reason and the list of vehicles left as they were.</summary>
    internal static void TraceOnAll(
        NativeLocoFunctionOnAll resolved,
        NativeAutomationRuleAction action)
    {
        System.ArgumentNullException.ThrowIfNull(resolved);
        System.ArgumentNullException.ThrowIfNull(action);
        var label = RuntimeTrace.Bounded(action.LocoFunctionLabel);
        if (resolved.NoChange is { } noChange)
        {
            // Any NoChange other than the other-layout reason is reported as an undefined
            // function.
            var detail = noChange == NativeLocoFunctionResolution.OnAllOtherLayout
                ? "The step names another layout, so nothing was set on this one."
                : "No vehicle's decoder map names this function, so nothing was set. Name it in the decoder map of each vehicle that has it.";
            RuntimeTrace.Write($"{noChange} layout={action.TargetId:D} function=\"{label}\": {detail}");
        }

        // Skipped names are traced on their own line, and also alongside a no-change line when
        // every vehicle was skipped.
        if (!resolved.Skipped.IsDefaultOrEmpty)
        {
            RuntimeTrace.Write(
                $"{NativeLocoFunctionResolution.OnAllSkipped} layout={action.TargetId:D} function=\"{label}\": " +
                "these vehicles' decoder maps do not name it, so they were left as they were: " +
                string.Join(", ", resolved.Skipped.Select(static name => $"\"{RuntimeTrace.Bounded(name)}\"")));
        }
    }

    /// <summary>
    /// Resolves the requested state from the mode and the target's current state: On → on, Off →
    /// off, Toggle → the inverse of current (refused with "state unknown" when the current state
    /// is unknown).
    /// </summary>
    internal static (bool Value, string? Refusal) Requested(string mode, bool? current) =>
        mode switch
        {
            "On" => (true, null),
            "Off" => (false, null),
            "Toggle" when current is { } known => (!known, null),
            "Toggle" => (false, StateUnknown),
            _ => (false, "automation_loco_function_mode_invalid"),
        };
}

/// <summary>
/// What an "on all vehicles" step resolved: the vehicles the function is switched on, the names
/// of the vehicles whose map lacks it, a refusal for an invalid step, and the reason the step
/// finished without a change.
/// </summary>
internal sealed record NativeLocoFunctionOnAll(
    ImmutableArray<NativeLocoFunctionVehicle> Targets,
    ImmutableArray<string> Skipped,
    string? Refusal,
    string? NoChange);
