/*
 * Decides which signal speed restrictions apply to one signal at one operating time, using rules
 * from an imported rulebook catalog in an organization layout capture. The constructor classifies
 * the capture once and keeps the catalog rows of three rule families: step rules, rejection rules
 * and numeric speed limits. It pre-parses each row's action parameters and records when the
 * family's rulebooks, and their bindings to this layout, are in force. Evaluate then checks the
 * scope, picks the books in force on the operating date and runs each bound family evaluator
 * against one shared work budget. It turns the rules that fired into actions, and the lowest step
 * among them is the most restrictive.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeSignalSpeedRules
{
    /// <summary>
    /// Step-rule family. Rows whose action type starts with this hook's ActionPrefix belong to it,
    /// and CompileParameters is handed to the hook as its per-row compiler.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new NativeOperatingRuleHook(
        "SetSignalMaxSpeed",
        "SignalAspectChanged",
        ["Step"],
        "signal_speed_rule_",
        CompileParameters);
    /// <summary>
    /// Rejection family. Rows are matched by exact trigger and exact action through
    /// IsSignalRejection, not by prefix.
    /// </summary>
    internal static NativeOperatingRuleHook RejectionHook { get; } = new NativeOperatingRuleHook(
        "Reject",
        "SignalAspectChanged",
        ["Movement"],
        "signal_reject_rule_",
        CompileRejectionParameters);
    /// <summary>
    /// Numeric-limit family. Like rejections, its rows are matched exactly, through
    /// IsNumericSignalSpeed.
    /// </summary>
    internal static NativeOperatingRuleHook NumericHook { get; } = new NativeOperatingRuleHook(
        "Enforce",
        "SignalAspectChanged",
        ["SpeedLimit"],
        "signal_numeric_speed_rule_",
        CompileNumericParameters);
    /// <summary>
    /// Holds the capture classification and catalog revision, plus the catalog's source hash when
    /// imported. It is rewritten to "refused" when the capture kind is unexpected.
    /// </summary>
    internal NativeSignalSpeedSourceProvenance Provenance { get; }
    /// <summary>
    /// Holds one bound evaluator per family that has at least one catalog row. When empty, Evaluate
    /// returns a no-action decision.
    /// </summary>
    private readonly ImmutableArray<BoundFamily> evaluators;
    /// <summary>
    /// Set only when classification is "imported" and a catalog came with it.
    /// </summary>
    private readonly NativeRulebookCatalog? imported;
    /// <summary>
    /// Keyed by rule id so fired evidence can be mapped back to parameters. Parameters is null when
    /// a row's JSON failed to parse, and that surfaces only if the rule fires.
    /// </summary>
    private readonly FrozenDictionary<Guid, CompiledEffect> compiledEffects;
    /// <summary>
    /// Sorted by ordinal id text, so book selection order and budget charges do not depend on
    /// catalog order.
    /// </summary>
    private readonly ImmutableArray<BookWindow> bookWindows;
    /// <summary>
    /// Contains only bindings for this layout. A book with no entry here is never selected.
    /// </summary>
    private readonly FrozenDictionary<Guid, ImmutableArray<BindingWindow>> bindingWindows;
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// When non-null, every evaluation returns unresolved with this reason.
    /// </summary>
    private readonly string? refusal;

    internal NativeSignalSpeedRules(
        RenvaTor.Runtime.Core.Organizations.OrganizationRuntimeLayoutCapture? capture)
    {
        // Every collection starts empty, so each early return below still leaves an object whose
        // Evaluate gives a refusal or a no-action decision.
        evaluators = ImmutableArray<BoundFamily>.Empty;
        // The step hook's refusal prefix is used for capture-level refusals on behalf of all three
        // families.
        var validation = NativeOperatingRuleCaptureValidation.Classify(capture, Hook.RefusalPrefix);
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        compiledEffects = FrozenDictionary<Guid, CompiledEffect>.Empty;
        bookWindows = ImmutableArray<BookWindow>.Empty;
        bindingWindows = FrozenDictionary<Guid, ImmutableArray<BindingWindow>>.Empty;
        Provenance = new NativeSignalSpeedSourceProvenance(
            validation.Kind, validation.CatalogRevision, null, null);
        // Keeps the classifier's reason and falls back to capture_required when it gives none.
        if (validation.Kind == "refused")
        {
            refusal = validation.Reason ?? Hook.Reason("capture_required");
            return;
        }
        // Neither kind carries imported rules. Leaving evaluators empty makes Evaluate return
        // None.
        if (validation.Kind is "native-origin" or "absent")
        {
            return;
        }
        // Any other kind, or "imported" without a catalog, is refused. Provenance is overwritten
        // so decisions do not report the unexpected kind.
        if (validation.Kind != "imported" || validation.Catalog is not { } catalog)
        {
            refusal = Hook.Reason("capture_required");
            Provenance = new NativeSignalSpeedSourceProvenance("refused", validation.CatalogRevision, null, null);
            return;
        }
        imported = catalog;
        Provenance = new NativeSignalSpeedSourceProvenance(
            "imported", validation.CatalogRevision, catalog.SourceSha256, catalog.SourceSha256);
        var family = catalog.DeclaredRules
            .Where(DeclaresFamily)
            .ToArray();
        // With no family rows, evaluators stays empty and evaluation yields no action even though
        // imported is set.
        if (family.Length == 0) return;
        var familyBooks = BookIds(family).ToHashSet();
        var compiled = new Dictionary<Guid, CompiledEffect>();
        foreach (var row in family)
        {
            string? reason;
            NativeSignalSpeedParameters parameters;
            // The rejection test runs first, then the numeric test, and only the remaining rows go
            // through the step parser. A failed parse stores null instead of throwing, so one bad
            // row does not disable the family.
            NativeSignalSpeedParameters? compiledParameters =
                IsSignalRejection(row)
                    ? (TryReadRejectionParameters(row.ActionParamsJson, out parameters, out reason)
                        ? parameters
                        : null)
                    : IsNumericSignalSpeed(row)
                        ? (TryReadNumericParameters(row.ActionParamsJson, out parameters, out reason)
                            ? parameters : null)
                        : (TryReadParameters(row.ActionParamsJson, out parameters) ? parameters : null);
            compiled[row.Id] = new CompiledEffect(
                row.Id, row.SystemRulebookId, compiledParameters, row.ActionParamsJson, row.ActionType);
        }
        compiledEffects = compiled.ToFrozenDictionary();
        // Keeps only rulebooks referenced by a family row, in the same ordinal id order as
        // BookIds.
        bookWindows = catalog.Rulebooks
            .Where(book => familyBooks.Contains(book.Id))
            .OrderBy(book => book.Id.ToString("D"), StringComparer.Ordinal)
            .Select(book => new BookWindow(book.Id, book.EffectiveFrom, book.EffectiveTo))
            .ToImmutableArray();
        // Bindings are grouped per rulebook, and each binding keeps its own effective window.
        bindingWindows = catalog.Bindings
            .Where(row => row.LayoutId == layoutId && familyBooks.Contains(row.SystemRulebookId))
            .GroupBy(row => row.SystemRulebookId)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.Select(row => new BindingWindow(row.EffectiveFrom, row.EffectiveTo)).ToImmutableArray());
        // Hooks stay in fixed order: step, rejection, numeric. That is the order Evaluate runs
        // them and gathers evidence. A hook is bound only when some family row belongs to it, and
        // each evaluator sees the whole catalog as source "imported".
        evaluators = new[] { Hook, RejectionHook, NumericHook }
            .Where(hook => family.Any(row =>
                hook == RejectionHook
                    ? IsSignalRejection(row)
                    : hook == NumericHook
                        ? IsNumericSignalSpeed(row)
                        : row.ActionType.StartsWith(hook.ActionPrefix, StringComparison.Ordinal)))
            .Select(hook => new BoundFamily(
                hook,
                new NativeOperatingRuleEvaluator(
                    hook,
                    [new NativeOperatingRuleSource("imported", catalog)])))
            .ToImmutableArray();
    }

    /// <summary>
    /// The decision's first value is null when unresolved, false when nothing fired and true when
    /// at least one action fired. Work is the budget this call consumed, even when the caller's
    /// budget already had usage.
    /// </summary>
    internal NativeSignalSpeedDecision Evaluate(
        NativeSignalRuleFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleScope? scope = null,
        Guid? targetId = null,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A non-zero offset would shift the UTC date that TryScope derives, and MinValue is
        // refused as an unset time.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
        {
            throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        }
        // The default budget is 1,000,000 units. usedBefore lets a budget shared across calls
        // report only this call's work.
        budget ??= new NativeRuleEvaluationBudget(1_000_000);
        var usedBefore = budget.Used;
        if (refusal is { } reason)
        {
            return Unresolved(reason, facts, operatingTimeUtc, work: budget.Used - usedBefore);
        }
        // TryScope rejects any resolved id that differs from facts.SignalId, so a targetId naming
        // another element gives scope_changed.
        var id = targetId ?? scope?.ElementInstanceId ?? facts.SignalId;
        if (!TryScope(scope, operatingTimeUtc, id, facts.SignalId, out var used, out var scopeReason))
        {
            return Unresolved(scopeReason!, facts, operatingTimeUtc, work: budget.Used - usedBefore);
        }
        // Nothing has been charged yet at this point, so the zero work that None reports is
        // accurate.
        if (evaluators.IsEmpty || imported is null)
        {
            return None(facts, operatingTimeUtc);
        }
        // Selection fails only when the budget runs out while scanning books or bindings.
        if (!TrySelectCurrentBooks(used.OperatingDate, budget, out var books))
        {
            return Unresolved(
                Hook.Reason("work_limit"), facts, operatingTimeUtc, work: budget.Used - usedBefore);
        }
        // With no book in force and no layout rules in the catalog, nothing can match. A no-action
        // decision is returned without invoking any evaluator.
        if (books.Length == 0 && imported.LayoutRules.IsEmpty)
        {
            return new NativeSignalSpeedDecision(
                false, null, Provenance, facts, operatingTimeUtc,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                ImmutableArray<NativeSignalSpeedAction>.Empty,
                null, null, budget.Used - usedBefore);
        }
        // One source selection is shared by every family, so all of them see the same set of
        // current books.
        var sources = new[] { new NativeOperatingRuleSourceSelection("imported", books) };
        var actions = ImmutableArray.CreateBuilder<NativeSignalSpeedAction>();
        var evidence = ImmutableArray.CreateBuilder<NativeOperatingRuleEvidence>();
        NativeOperatingRuleInvocation? displayInvocation = null;
        foreach (var family in evaluators)
        {
            // Single() throws unless the hook declares exactly one supported action. Each hook
            // here declares one.
            var invocation = new NativeOperatingRuleInvocation(
                family.Hook.TriggerType,
                family.Hook.SupportedActions.Single(),
                operatingTimeUtc,
                [new NativeOperatingRuleTarget(id, used, facts.ToContext(operatingTimeUtc), sources)]);
            var match = family.Evaluator.EvaluateEffects(invocation, budget);
            // The cap of 4096 counts evidence across all families. For example, 4000 gathered plus
            // a batch of 200 exceeds it, and the result carries only the 4000 from earlier
            // batches.
            if (evidence.Count + match.Evidence.Length > 4096)
            {
                return Unresolved(family.Hook.Reason("evidence_limit"), facts, operatingTimeUtc, match with
                {
                    Evidence = evidence.ToImmutable()
                }, budget.Used - usedBefore);
            }
            evidence.AddRange(match.Evidence);
            // partial carries all evidence so far for the unresolved returns further down.
            var partial = match with { Evidence = evidence.ToImmutable() };
            // A null Matched means the evaluator could not decide, so the whole decision is
            // unresolved. The reason falls back to expression_invalid.
            if (match.Matched is not { } matched)
            {
                return Unresolved(
                    match.Reason ?? family.Hook.Reason("expression_invalid"),
                    facts, operatingTimeUtc, partial, budget.Used - usedBefore);
            }
            // The first invocation is kept for display when nothing matches. A later matching
            // family replaces it below, so the last matching one wins.
            displayInvocation ??= invocation;
            if (!matched)
            {
                continue;
            }
            displayInvocation = invocation;
            foreach (var effect in match.Evidence)
            {
                // Only evidence whose Value is true becomes an action. False and null entries are
                // skipped without charge.
                if (!(effect.Value ?? false)) continue;
                // Each fired rule costs one unit of work.
                if (!budget.Charge(1))
                {
                    return Unresolved(
                        family.Hook.Reason("work_limit"), facts, operatingTimeUtc, partial,
                        budget.Used - usedBefore);
                }
                // A fired rule with no compiled entry, or whose JSON failed to parse at
                // construction, makes the whole decision unresolved. Actions already collected are
                // dropped.
                if (!compiledEffects.TryGetValue(effect.RuleId, out var compiled) ||
                    compiled.Parameters is not { } parameters)
                {
                    return Unresolved(
                        family.Hook.Reason("parameters_unsupported"), facts, operatingTimeUtc, partial,
                        budget.Used - usedBefore);
                }
                // Step, flags and speed come from the compiled parameters, while the rulebook and
                // override come from the evidence that fired.
                actions.Add(new NativeSignalSpeedAction(
                    compiled.RuleId,
                    effect.RulebookId,
                    effect.OverrideId,
                    parameters.Step,
                    parameters.PrepareToStopAtNextSignal,
                    parameters.ThroughTurnout,
                    compiled.ActionParamsJson,
                    effect,
                    parameters.MaximumSpeedMph,
                    compiled.ActionType,
                    invocation));
            }
        }
        // Actions are ordered by family order, then by evidence order within each family.
        var ordered = actions.ToImmutable();
        if (ordered.Length == 0)
        {
            return new NativeSignalSpeedDecision(
                false, null, Provenance, facts, operatingTimeUtc,
                evidence.ToImmutable(), ordered, null, displayInvocation,
                budget.Used - usedBefore);
        }
        // The lowest step wins. Steps 5 and 0 give 0, and rejections always carry step 0, the
        // lowest the step parser accepts.
        var mostRestrictive = ordered.Min(action => action.Step);
        return new NativeSignalSpeedDecision(
            true, null, Provenance, facts, operatingTimeUtc,
            evidence.ToImmutable(), ordered, mostRestrictive,
            displayInvocation, budget.Used - usedBefore);
    }

    /// <summary>
    /// Used before any budget is touched, so it reports zero work and no invocation.
    /// </summary>
    private NativeSignalSpeedDecision None(NativeSignalRuleFacts facts, DateTimeOffset operatingTimeUtc) =>
        new(false, null, Provenance, facts, operatingTimeUtc,
            ImmutableArray<NativeOperatingRuleEvidence>.Empty,
            ImmutableArray<NativeSignalSpeedAction>.Empty, null,
            null, Work: 0);

    /// <summary>
    /// Takes evidence and invocation from the match when one is given. The actions list is always
    /// empty here.
    /// </summary>
    private NativeSignalSpeedDecision Unresolved(
        string reason,
        NativeSignalRuleFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeOperatingRuleMatchDecision? match = null,
        int work = 0) => new(
        null,
        reason,
        Provenance,
        facts,
        operatingTimeUtc,
        match?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
        ImmutableArray<NativeSignalSpeedAction>.Empty,
        null,
        match?.Invocation,
        work);

    /// <summary>
    /// Fails with scope_changed when the scope or id does not fit this capture and operating time.
    /// used is assigned even on failure.
    /// </summary>
    private bool TryScope(
        NativeRuleScope? scope,
        DateTimeOffset operatingTimeUtc,
        Guid id,
        Guid signalId,
        out NativeRuleScope used,
        out string? reason)
    {
        // The default scope is built from the captured organization and layout, the UTC date of
        // the operating time and the signal itself. It can then fail only through a mismatched id.
        used = scope ?? new NativeRuleScope(
            organizationId,
            layoutId,
            DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime),
            elementInstanceId: signalId);
        // A time of 23:30 at offset zero maps to that same UTC day, so a scope carrying the next
        // day fails. A null ElementInstanceId passes the element check.
        if (used.OrganizationId != organizationId ||
            used.LayoutId != layoutId ||
            used.OperatingDate != DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime) ||
            (used.ElementInstanceId is { } target && target != signalId) ||
            id != signalId)
        {
            reason = Hook.Reason("scope_changed");
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// A book is selected when NativeRuleScopeResolver.Effective accepts its own window and at
    /// least one of its bindings on the date. Each book examined costs one unit, and each binding
    /// of a book in force costs one more.
    /// </summary>
    private bool TrySelectCurrentBooks(DateOnly date, NativeRuleEvaluationBudget budget, out Guid[] books)
    {
        var selected = new List<Guid>();
        foreach (var book in bookWindows)
        {
            if (!budget.Charge(1))
            {
                books = Array.Empty<Guid>(); return false;
            }
            if (!NativeRuleScopeResolver.Effective(date, book.EffectiveFrom, book.EffectiveTo)) continue;
            var attached = false;
            if (bindingWindows.TryGetValue(book.Id, out var windows))
            {
                // The loop does not stop at the first binding in force, so every binding is
                // charged. Three books in force with two bindings each cost 3 + 6 = 9 units.
                foreach (var binding in windows)
                {
                    if (!budget.Charge(1)) { books = Array.Empty<Guid>(); return false; }
                    if (NativeRuleScopeResolver.Effective(date, binding.EffectiveFrom, binding.EffectiveTo)) attached = true;
                }
            }
            if (attached) selected.Add(book.Id);
        }
        books = selected.ToArray();
        return true;
    }

    /// <summary>
    /// OfType&lt;Guid&gt; drops rows without a rulebook id. The rest are de-duplicated and sorted
    /// by ordinal "D" text.
    /// </summary>
    private static Guid[] BookIds(IEnumerable<NativeRule> rows) => rows
        .Select(row => row.SystemRulebookId)
        .OfType<Guid>()
        .Distinct()
        .OrderBy(id => id.ToString("D"), StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// A row belongs to the signal family by step-hook action prefix or by either exact rejection
    /// or numeric match.
    /// </summary>
    private static bool DeclaresFamily(NativeRule row) =>
        row.ActionType.StartsWith(Hook.ActionPrefix, StringComparison.Ordinal) ||
        IsSignalRejection(row) || IsNumericSignalSpeed(row);

    private static bool IsNumericSignalSpeed(NativeRule row) =>
        row.TriggerType == NumericHook.TriggerType &&
        NumericHook.DeclaresExactAction(row.ActionType);

    /// <summary>
    /// Rows with any applicability JSON are refused. Valid rows bind a function that returns the
    /// context unchanged.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileNumericParameters(NativeRule row)
    {
        if (!string.IsNullOrEmpty(row.AppliesToJson))
        {
            return NativeOperatingRuleParameterCompilation.Refuse(
                NumericHook.Reason("applicability_unsupported"));
        }
        if (!TryReadNumericParameters(row.ActionParamsJson, out _, out var reason))
        {
            return NativeOperatingRuleParameterCompilation.Refuse(reason!);
        }
        return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(
            context => context));
    }

    /// <summary>
    /// Parses a numeric limit into miles per hour, rejecting any property outside a small allowed
    /// set.
    /// </summary>
    internal static bool TryReadNumericParameters(
        string? json,
        out NativeSignalSpeedParameters parameters,
        out string? reason)
    {
        parameters = default;
        // The reason is preset, so each early false return reports parameters_unsupported unless a
        // case replaces it.
        reason = NumericHook.Reason("parameters_unsupported");
        // Input above 65,536 characters, or nested deeper than 8 levels, is refused before or
        // during parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65_536) return false;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var names = new HashSet<string>(StringComparer.Ordinal);
            decimal? mph = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A repeated property name fails the parse outright instead of letting the later
                // value count.
                if (!names.Add(property.Name)) return false;
                var value = property.Value;
                switch (property.Name)
                {
                    case "maxSpeedMph":
                    case "maxSpeedKmh":
                    case "maxSpeedKph":
                        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var speed) || speed < 0m) return false;
                        // Metric values are divided by 1.609344. maxSpeedKmh 80 gives about 49.71
                        // mph, and if maxSpeedMph 45 is also present the minimum, 45, is kept.
                        var normalized = property.Name == "maxSpeedMph" ? speed : speed / 1.609344m;
                        mph = mph is { } existing ? Math.Min(existing, normalized) : normalized;
                        break;
                    case "aspectName":
                        if (!NumericText(value)) return false;
                        break;
                    case "reason":
                    case "remediation":
                        if (value.ValueKind != JsonValueKind.Null && !NumericText(value)) return false;
                        break;
                    // Unknown names report the singular parameter_unsupported, which sets them
                    // apart from malformed values.
                    default:
                        reason = NumericHook.Reason("parameter_unsupported");
                        return false;
                }
            }
            if (mph is null)
            {
                reason = NumericHook.Reason("limit_required");
                return false;
            }
            // Only the speed is set here. The other fields keep their defaults.
            parameters = new NativeSignalSpeedParameters { MaximumSpeedMph = mph };
            reason = null;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Accepts a string of 1 to 128 characters with no control characters and no leading or
    /// trailing whitespace.
    /// </summary>
    private static bool NumericText(JsonElement value) =>
        value.ValueKind == JsonValueKind.String &&
        value.GetString() is { } text && text.Length > 0 && text.Length <= 128 &&
        text == text.Trim() && !text.Any(char.IsControl);

    /// <summary>
    /// Every failure, including a null row or applicability JSON, returns the same
    /// parameters_unsupported refusal.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        var refusal = NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
        if (row is null || !string.IsNullOrEmpty(row.AppliesToJson) ||
            !TryReadParameters(row.ActionParamsJson, out _))
        {
            return refusal;
        }
        return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(
            context => context));
    }

    /// <summary>
    /// Unlike the numeric reader, there is no length cap and unknown properties are ignored.
    /// Duplicate names still fail.
    /// </summary>
    internal static bool TryReadParameters(string? json, out NativeSignalSpeedParameters parameters)
    {
        parameters = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var names = new HashSet<string>(StringComparer.Ordinal);
            int? step = null;
            bool prepare = false;
            bool through = false;
            decimal? mph = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name)) return false;
                switch (property.Name)
                {
                    case "step":
                        if (property.Value.ValueKind != JsonValueKind.Number ||
                            !property.Value.TryGetInt32(out var value)) return false;
                        step = value;
                        break;
                    case "prepareToStopAtNextSignal":
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            return false;
                        prepare = property.Value.GetBoolean();
                        break;
                    case "throughTurnout":
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            return false;
                        through = property.Value.GetBoolean();
                        break;
                    case "maxSpeedMph":
                    case "maxSpeedKmh":
                    case "maxSpeedKph":
                        if (property.Value.ValueKind != JsonValueKind.Number ||
                            !property.Value.TryGetDecimal(out var speed) || speed < 0m)
                            return false;
                        var normalized = property.Name == "maxSpeedMph"
                            ? speed
                            : speed / 1.609344m;
                        // When several speed units are given, the lowest converted value is kept.
                        mph = mph is { } existing ? Math.Min(existing, normalized) : normalized;
                        break;
                    default:
                        continue;
                }
            }
            // A step is required and must lie in 0 to 128 with 1 excluded. So 0, 2 and 128 pass,
            // while 1, 129 and a missing step fail.
            if (step is not { } valid || valid is < 0 or > 128 or 1) return false;
            parameters = new NativeSignalSpeedParameters(valid, prepare, through, mph);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// A row is a rejection only when both its trigger and its exact action belong to the rejection
    /// hook.
    /// </summary>
    private static bool IsSignalRejection(NativeRule row) =>
        row.TriggerType == RejectionHook.TriggerType &&
        RejectionHook.DeclaresExactAction(row.ActionType);

    /// <summary>
    /// Refusal reasons come straight from TryReadRejectionParameters, so callers see which property
    /// was refused.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileRejectionParameters(NativeRule row)
    {
        if (!string.IsNullOrEmpty(row.AppliesToJson))
        {
            return NativeOperatingRuleParameterCompilation.Refuse(
                RejectionHook.Reason("applicability_unsupported"));
        }
        if (!TryReadRejectionParameters(row.ActionParamsJson, out _, out var reason))
        {
            return NativeOperatingRuleParameterCompilation.Refuse(reason!);
        }
        return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(
            context => context));
    }

    /// <summary>
    /// Empty or whitespace JSON is accepted as a plain rejection. Otherwise every property must
    /// pass a strict value rule.
    /// </summary>
    internal static bool TryReadRejectionParameters(
        string? json,
        out NativeSignalSpeedParameters parameters,
        out string? reason)
    {
        // Step is fixed at 0 whatever the JSON says. The step property itself is accepted only
        // when it equals 0.
        parameters = new NativeSignalSpeedParameters { Step = 0 };
        reason = null;
        if (string.IsNullOrWhiteSpace(json)) return true;
        if (json.Length > 65_536)
        {
            reason = RejectionHook.Reason("parameters_unsupported"); return false;
        }
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                reason = RejectionHook.Reason("parameters_unsupported"); return false;
            }
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    reason = RejectionHook.Reason("parameters_unsupported"); return false;
                }
                var value = property.Value;
                // Each known name has exactly one accepted shape, and any other name falls through
                // to false. trilingual needs 1 to 16 valid text items.
                var supported = property.Name switch
                {
                    "step" => value.ValueKind == JsonValueKind.Number &&
                              value.TryGetInt32(out var step) && step == 0,
                    "stopRequired" => value.ValueKind == JsonValueKind.True,
                    "brakeMode" => value.ValueKind == JsonValueKind.String &&
                                   value.GetString() == "FullService",
                    "reason" or "remediation" => value.ValueKind == JsonValueKind.Null ||
                                                 RejectionText(value),
                    "russianTerm" or "aspectName" or "koreanAspectName" or
                    "russianAspectName" or "japaneseAspectName" or
                    "reportingFramework" or "purpose" or
                    "absoluteOrPermissive" or "primaryControl" or
                    "backupControl" or "absolute_or_permissive" => RejectionText(value),
                    "absoluteAssoluto" or "kavachOverlay" or "absolute" or
                    "spadFailureModeAddressed" => value.ValueKind is
                                                  JsonValueKind.True or JsonValueKind.False,
                    "trilingual" => value.ValueKind == JsonValueKind.Array &&
                                    value.GetArrayLength() is > 0 and <= 16 &&
                                    value.EnumerateArray().All(RejectionText),
                    _ => false
                };
                if (!supported)
                {
                    // Some names get a specific reason. stopRequired set to false gives
                    // stop_requirement_unsupported, and behavior, scope, movementType and
                    // magnetFrequency always fail through the default arm but keep their own
                    // reasons.
                    reason = RejectionHook.Reason(
                        property.Name is "behavior" ? "behavior_unsupported" :
                        property.Name is "scope" or "movementType" ? "movement_scope_unsupported" :
                        property.Name is "magnetFrequency" ? "protection_hardware_unsupported" :
                        property.Name is "brakeMode" ? "brake_mode_unsupported" :
                        property.Name is "stopRequired" ? "stop_requirement_unsupported" :
                        "parameters_unsupported");
                    return false;
                }
            }
            return true;
        }
        catch (JsonException)
        {
            reason = RejectionHook.Reason("parameters_unsupported"); return false;
        }
    }

    /// <summary>
    /// Uses the same text rule as NumericText: 1 to 128 characters, no control characters and
    /// already trimmed.
    /// </summary>
    private static bool RejectionText(JsonElement value) =>
        value.ValueKind == JsonValueKind.String &&
        value.GetString() is { } text &&
        text.Length is > 0 and <= 128 &&
        !text.Any(char.IsControl) && text == text.Trim();

    /// <summary>
    /// Pairs a hook with the evaluator built over the imported catalog for that family.
    /// </summary>
    private sealed record BoundFamily(
        NativeOperatingRuleHook Hook,
        NativeOperatingRuleEvaluator Evaluator);
    /// <summary>
    /// Keeps the row data that Evaluate needs once a rule fires, so the catalog is not searched
    /// again.
    /// </summary>
    private sealed record CompiledEffect(
        Guid RuleId,
        Guid? RulebookId,
        NativeSignalSpeedParameters? Parameters,
        string? ActionParamsJson,
        string? ActionType);
    /// <summary>
    /// The start date is required and the end date is optional. Both are judged by
    /// NativeRuleScopeResolver.Effective.
    /// </summary>
    private sealed record BookWindow(Guid Id, DateOnly EffectiveFrom, DateOnly? EffectiveTo);
    /// <summary>
    /// Both ends are optional, and the binding is tested by the same Effective check as its book.
    /// </summary>
    private sealed record BindingWindow(DateOnly? EffectiveFrom, DateOnly? EffectiveTo);
}
