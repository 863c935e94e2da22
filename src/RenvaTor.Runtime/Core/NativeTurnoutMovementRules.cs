/*
 * Decides whether a turnout position change should be rejected, using the rules of an imported
 * operating-rule catalog. The constructor checks the layout capture once and, for an imported
 * catalog, precomputes that family's rules, rulebooks and this layout's binding windows; for any
 * other capture it keeps either a refusal or an empty rule set. Evaluate then checks the scope,
 * picks the rulebooks in force on the operating date, runs the shared evaluator and turns every
 * rule that matched into an action. Every step charges the caller's work budget, so the evaluation
 * stops with an unresolved decision once the budget runs out.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>Validated native turnout-movement family on the shared operating-rule substrate.</summary>
internal sealed class NativeTurnoutMovementRules
{
    /// <summary>
    /// The shared substrate receives this family's trigger, its exact Reject action, the Movement
    /// phase, the prefix for refusal reasons and the parameter compiler below.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "Reject",
        "TurnoutPositionChanged",
        new[] { "Movement" },
        "turnout_movement_rule_",
        CompileParameters);

    /// <summary>
    /// Stays null unless the capture is an imported catalog that declares at least one rule of this
    /// family; Evaluate then answers with no rejection.
    /// </summary>
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly NativeRulebookCatalog? imported;
    /// <summary>
    /// Holds one entry per declared rule id, each with its parameters, authored explanation and
    /// citation.
    /// </summary>
    private readonly FrozenDictionary<Guid, CompiledEffect> compiledEffects;
    private readonly FrozenDictionary<Guid, NativeRulebook> books;
    /// <summary>
    /// Sorted by the text form of the book id, so books are selected in the same order on every
    /// run.
    /// </summary>
    private readonly ImmutableArray<BookWindow> bookWindows;
    /// <summary>
    /// Keeps only binding rows for this layout, grouped by rulebook.
    /// </summary>
    private readonly FrozenDictionary<Guid, ImmutableArray<BindingWindow>> bindingWindows;
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// When set, every Evaluate call returns an unresolved decision carrying this reason.
    /// </summary>
    private readonly string? refusal;

    internal NativeTurnoutMovementSourceProvenance Provenance { get; }

    internal NativeTurnoutMovementRules(OrganizationRuntimeLayoutCapture? capture)
    {
        // The gate kind drives every branch below, and Provenance records which one was taken.
        var gate = NativeOperatingRuleCaptureValidation.Classify(capture, Hook.RefusalPrefix);
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        // Starts from empty tables, so the refused, native-origin and absent paths leave a
        // complete object with no rules.
        compiledEffects = FrozenDictionary<Guid, CompiledEffect>.Empty;
        books = FrozenDictionary<Guid, NativeRulebook>.Empty;
        bookWindows = ImmutableArray<BookWindow>.Empty;
        bindingWindows = FrozenDictionary<Guid, ImmutableArray<BindingWindow>>.Empty;
        Provenance = new NativeTurnoutMovementSourceProvenance(gate.Kind, gate.CatalogRevision, null, null);
        if (gate.Kind == "refused")
            refusal = gate.Reason ?? Hook.Reason("capture_required");
        else if (gate.Kind is "native-origin" or "absent")
        {
        }
        else if (gate.Kind != "imported" || gate.Catalog is not { } catalog)
        {
            // Covers a gate kind other than the known ones, and an imported kind that comes
            // without a catalog.
            refusal = Hook.Reason("capture_required");
            Provenance = new NativeTurnoutMovementSourceProvenance("refused", gate.CatalogRevision, null, null);
        }
        else
        {
            imported = catalog;
            Provenance = new NativeTurnoutMovementSourceProvenance(
                "imported", gate.CatalogRevision, catalog.SourceSha256, catalog.SourceSha256);
            // Only rules whose trigger and action both belong to this family are kept; if there
            // are none, evaluator stays null.
            var declared = catalog.DeclaredRules.Where(DeclaresFamily).ToArray();
            if (declared.Length == 0)
                return;

            // The rulebooks that these rules reference limit which books and bindings are kept
            // below.
            var familyBooks = BookIds(declared).ToHashSet();
            var effects = new Dictionary<Guid, CompiledEffect>();
            foreach (var rule in declared)
            {
                var hasExplanation = TryReadExplanation(rule.ActionParamsJson, out var reason, out var remediation);
                // If a rule id is repeated, the later row replaces the earlier one. An explanation
                // that fails to read is stored as null reason and remediation rather than refusing
                // the rule.
                effects[rule.Id] = new CompiledEffect(
                    rule.Id, rule.SystemRulebookId, rule.RuleNumber, rule.Name, rule.ActionParamsJson,
                    hasExplanation ? reason : null, hasExplanation ? remediation : null, rule.SourceCitation);
            }
            compiledEffects = effects.ToFrozenDictionary();
            books = catalog.Rulebooks.Where(book => familyBooks.Contains(book.Id)).ToFrozenDictionary(book => book.Id);
            bookWindows = catalog.Rulebooks
                .Where(book => familyBooks.Contains(book.Id))
                .OrderBy(book => book.Id.ToString("D"), StringComparer.Ordinal)
                .Select(book => new BookWindow(book.Id, book.EffectiveFrom, book.EffectiveTo))
                .ToArray()
                .ToImmutableArray();
            // A rulebook with no binding row for this layout gets no entry here and is never
            // selected.
            bindingWindows = catalog.Bindings
                .Where(row => row.LayoutId == layoutId && familyBooks.Contains(row.SystemRulebookId))
                .GroupBy(row => row.SystemRulebookId)
                .ToFrozenDictionary(
                    group => group.Key,
                    group => group.Select(row => new BindingWindow(row.EffectiveFrom, row.EffectiveTo)).ToImmutableArray());
            // The evaluator sees only the imported catalog as a source.
            evaluator = new NativeOperatingRuleEvaluator(
                Hook, [new NativeOperatingRuleSource("imported", catalog, null, null)]);
        }
    }

    /// <summary>
    /// Returns null for unresolved, false when nothing rejects the movement, and true with a reason
    /// when at least one rule matched.
    /// </summary>
    internal NativeTurnoutMovementDecision Evaluate(NativeTurnoutMovementFacts facts,
        DateTimeOffset operatingTimeUtc, NativeRuleScope? scope = null, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Needs a zero offset; MinValue is also refused even though its offset is zero.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
            throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        budget ??= new NativeRuleEvaluationBudget(1000000);
        // The budget may come in already partly used, so work is reported as the difference. For
        // example, Used going from 400 to 405 reports 5.
        var baseline = budget.Used;
        if (refusal is not null)
            return Unresolved(refusal, facts, operatingTimeUtc, null, budget.Used - baseline);
        var id = facts.Point.NodeId;
        // Checked after the refusal, so a refused capture reports its own reason and not a scope
        // mismatch.
        if (!TryScope(scope, operatingTimeUtc, id, out var used, out var scopeReason))
            return Unresolved(scopeReason!, facts, operatingTimeUtc, null, budget.Used - baseline);
        if (evaluator is null || imported is null)
            return None(facts, operatingTimeUtc);
        if (!TrySelectCurrentBooks(used.OperatingDate, budget, out var selected))
            return Unresolved(Hook.Reason("work_limit"), facts, operatingTimeUtc, null, budget.Used - baseline);

        // With no rulebook in force and no layout rules, the evaluator is skipped and the movement
        // is not rejected.
        if (selected.Length == 0 && imported.LayoutRules.IsEmpty)
        {
            return new NativeTurnoutMovementDecision(
                false, null!, Provenance, facts, operatingTimeUtc,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                ImmutableArray<NativeTurnoutMovementAction>.Empty,
                null!,
                budget.Used - baseline);
        }

        var selections = new[] { new NativeOperatingRuleSourceSelection("imported", selected) };

        var invocation = new NativeOperatingRuleInvocation(
            Hook.TriggerType, "Movement", operatingTimeUtc,
            ImmutableArray.Create(new NativeOperatingRuleTarget(id, used, facts.ToContext(operatingTimeUtc), selections)));
        var match = evaluator.EvaluateEffects(invocation, budget);
        // A null Matched means the evaluator could not decide; its reason is passed on when it
        // gives one.
        if (match.Matched is null)
            return Unresolved(match.Reason ?? Hook.Reason("expression_invalid"), facts, operatingTimeUtc, match, budget.Used - baseline);
        if (!match.Matched.Value)
            return new NativeTurnoutMovementDecision(false, null, Provenance, facts, operatingTimeUtc, match.Evidence,
                ImmutableArray<NativeTurnoutMovementAction>.Empty, match.Invocation, budget.Used - baseline);

        var actions = ImmutableArray.CreateBuilder<NativeTurnoutMovementAction>();
        // Only evidence whose value is true becomes an action, and each one costs one unit of
        // budget.
        foreach (var evidence in match.Evidence)
        {
            if (evidence.Value != true)
                continue;
            if (!budget.Charge(1))
                return Unresolved(Hook.Reason("work_limit"), facts, operatingTimeUtc, match, budget.Used - baseline);
            // Evidence for a rule that was never compiled here makes the whole decision unresolved
            // rather than being skipped.
            if (!compiledEffects.TryGetValue(evidence.RuleId, out var effect))
                return Unresolved(Hook.Reason("parameters_unsupported"), facts, operatingTimeUtc, match, budget.Used - baseline);
            // Citation and jurisdiction come from the rule first, then from its rulebook, then
            // fall back to an empty string.
            var book = evidence.RulebookId is { } bookId ? books.GetValueOrDefault(bookId) : null;
            actions.Add(new NativeTurnoutMovementAction(
                effect.RuleId, evidence.RulebookId, evidence.OverrideId, effect.RuleNumber, effect.Name,
                effect.SourceCitation?.Citation ?? book?.Citation ?? "",
                book?.Edition ?? "", book?.Era ?? "",
                effect.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "",
                effect.ActionParamsJson, effect.AuthoredReason, effect.Remediation, evidence));
        }
        var effects = actions.ToImmutable();
        if (effects.Length == 0)
            return new NativeTurnoutMovementDecision(false, null, Provenance, facts, operatingTimeUtc, match.Evidence,
                effects, match.Invocation, budget.Used - baseline);
        // The first action's authored reason becomes the decision's reason; without one, the
        // generic rejected reason is used.
        return new NativeTurnoutMovementDecision(true, effects[0].AuthoredReason ?? Hook.Reason("rejected"),
            Provenance, facts, operatingTimeUtc, match.Evidence, effects, match.Invocation, budget.Used - baseline);
    }

    /// <summary>
    /// Reports zero work, because it is reached before any budget is charged.
    /// </summary>
    private NativeTurnoutMovementDecision None(NativeTurnoutMovementFacts facts, DateTimeOffset instant) => new(
        false, null, Provenance, facts, instant,
        ImmutableArray<NativeOperatingRuleEvidence>.Empty,
        ImmutableArray<NativeTurnoutMovementAction>.Empty, null, 0);

    private NativeTurnoutMovementDecision Unresolved(
        string reason,
        NativeTurnoutMovementFacts facts,
        DateTimeOffset instant,
        NativeOperatingRuleMatchDecision? match = null,
        int work = 0) =>
        new(null, reason, Provenance, facts, instant,
            match?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
            ImmutableArray<NativeTurnoutMovementAction>.Empty, match?.Invocation, work);

    /// <summary>
    /// When no scope is given, it is built from the capture's organization and layout, the UTC date
    /// of the instant and the turnout node. A supplied scope must match on all of these. For
    /// example, an instant at 23:30 UTC paired with a scope dated the next day is refused. A null
    /// element instance matches any node.
    /// </summary>
    private bool TryScope(NativeRuleScope? scope, DateTimeOffset instant, Guid id, out NativeRuleScope used, out string? reason)
    {
        var typed = scope ?? new NativeRuleScope(organizationId, layoutId, DateOnly.FromDateTime(instant.UtcDateTime), elementInstanceId: id);
        used = typed;
        if (typed.OrganizationId != organizationId || typed.LayoutId != layoutId ||
            typed.OperatingDate != DateOnly.FromDateTime(instant.UtcDateTime) ||
            typed.ElementInstanceId is { } selected && selected != id)
        {
            reason = Hook.Reason("scope_changed");
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Charges one unit per book and one per binding window it checks. For example, three books in
    /// force, one of them with two windows, cost five units.
    /// </summary>
    private bool TrySelectCurrentBooks(DateOnly date, NativeRuleEvaluationBudget budget, out Guid[] selected)
    {
        var values = new List<Guid>();
        foreach (var book in bookWindows)
        {
            if (!budget.Charge(1))
            {
                // Running out of budget returns an empty selection together with false, never a
                // partial list.
                selected = Array.Empty<Guid>();
                return false;
            }
            // A book that is not in force on the date is skipped before its bindings are charged.
            if (!NativeRuleScopeResolver.Effective(date, book.EffectiveFrom, book.EffectiveTo, false))
                continue;
            var bound = false;
            if (bindingWindows.TryGetValue(book.Id, out var windows))
            {
                foreach (var row in windows)
                {
                    if (!budget.Charge(1))
                    {
                        selected = Array.Empty<Guid>();
                        return false;
                    }
                    // A book is selected if any of its binding windows is in force. Every window
                    // is still visited and charged.
                    bound |= NativeRuleScopeResolver.Effective(date, row.EffectiveFrom, row.EffectiveTo, false);
                }
            }
            if (bound)
                values.Add(book.Id);
        }
        selected = values.ToArray();
        return true;
    }

    /// <summary>
    /// Removes any null rulebook id and duplicate ids, then sorts by the lowercase hyphenated text
    /// form using ordinal comparison.
    /// </summary>
    private static Guid[] BookIds(IEnumerable<NativeRule> rows) => rows
        .Select(row => (Guid?)row.SystemRulebookId).OfType<Guid>().Distinct()
        .OrderBy(id => id.ToString("D"), StringComparer.Ordinal).ToArray();

    internal bool TryDescribe(Guid ruleId, out string ruleNumber, out string name, out string citation,
        out string edition, out string era, out string jurisdiction)
    {
        // All outputs are blanked first, so an unknown rule returns false with empty strings.
        ruleNumber = name = citation = edition = era = jurisdiction = "";
        if (!compiledEffects.TryGetValue(ruleId, out var effect))
            return false;
        // Uses the same citation fallback order as the actions built by Evaluate.
        var book = effect.RulebookId is { } bookId ? books.GetValueOrDefault(bookId) : null;
        ruleNumber = effect.RuleNumber;
        name = effect.Name;
        citation = effect.SourceCitation?.Citation ?? book?.Citation ?? "";
        edition = book?.Edition ?? "";
        era = book?.Era ?? "";
        jurisdiction = effect.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "";
        return true;
    }

    private sealed record CompiledEffect(Guid RuleId, Guid? RulebookId, string RuleNumber, string Name,
        string ActionParamsJson, string? AuthoredReason, string? Remediation,
        NativeRuleSourceCitation? SourceCitation);

    /// <summary>
    /// Only the end of the window may be missing; a binding window may also lack a start.
    /// </summary>
    private sealed record BookWindow(Guid Id, DateOnly EffectiveFrom, DateOnly? EffectiveTo);

    private sealed record BindingWindow(DateOnly? EffectiveFrom, DateOnly? EffectiveTo);

    /// <summary>
    /// The trigger and the action must both belong to this family.
    /// </summary>
    private static bool DeclaresFamily(NativeRule row) => row.TriggerType == Hook.TriggerType &&
        Hook.DeclaresExactAction(row.ActionType);

    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        var refused = NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
        // A rule is refused if it has any AppliesTo content or an explanation that cannot be read.
        if (row is null || !string.IsNullOrEmpty(row.AppliesToJson) ||
            !TryReadExplanation(row.ActionParamsJson, out _, out _))
            return refused;
        // The binding passes the evaluation context through unchanged.
        return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(context => context));
    }

    internal static bool TryReadExplanation(string? json, out string? reason, out string? remediation)
    {
        reason = remediation = null;
        // An empty or whitespace-only parameter string counts as valid and carries no explanation.
        if (string.IsNullOrWhiteSpace(json))
            return true;
        try
        {
            // A syntax error, or nesting deeper than eight levels, throws a JsonException, which
            // is turned into false below.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? authored = null;
            string? remediationText = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Names are compared case-sensitively, so a repeated name fails but "Reason" and
                // "reason" count as different names, and "Reason" is then ignored.
                if (!seen.Add(property.Name))
                    return false;
                // Other properties are allowed and ignored, apart from the duplicate check above.
                if (property.Name is not ("reason" or "remediation"))
                    continue;
                if (property.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                    return false;
                var text = property.Value.GetString();
                // A JSON null leaves that field unset without failing.
                if (text is null)
                    continue;
                // Text must be 1 to 128 characters long, with no leading or trailing whitespace
                // and no control characters. For example, " Stop" fails, and so does any text
                // containing a newline.
                if (text.Length is 0 or > 128 || text != text.Trim() || text.Any(char.IsControl))
                    return false;
                if (property.Name == "reason")
                    authored = text;
                else
                    remediationText = text;
            }
            reason = authored;
            remediation = remediationText;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
