/*
 * Decides whether a train movement is rejected by imported operating rules for one organization
 * and layout. The constructor classifies a layout capture once. For an imported catalog it
 * precompiles each matching rule's explanation, the rulebooks those rules cite, and each
 * rulebook's effective and binding date windows into frozen tables; an unusable capture stores a
 * refusal reason instead. Evaluate and EvaluateSimulation check the UTC time and the rule scope,
 * then EvaluateContext picks the rulebooks in force, runs the shared evaluator and turns each true
 * match into an action carrying citations. Work is charged to a budget and reported as this call's
 * share.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeTrainMovementRules
{
    /// <summary>
    /// Null unless an imported catalog declared at least one rule of this family; EvaluateContext
    /// then returns a decision with no actions.
    /// </summary>
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly NativeRulebookCatalog? imported;
    /// <summary>
    /// Keyed by rule id; if two declared rules share an id, the later row wins because the table is
    /// filled by indexer assignment.
    /// </summary>
    private readonly FrozenDictionary<Guid, CompiledEffect> compiledEffects;
    private readonly FrozenDictionary<Guid, NativeRulebook> books;
    /// <summary>
    /// Sorted by the rulebook id's ordinal string form, so book selection and its budget charges do
    /// not depend on catalog order.
    /// </summary>
    private readonly ImmutableArray<BookWindow> bookWindows;
    /// <summary>
    /// Holds only bindings for this instance's layout, grouped by rulebook id; a rulebook with no
    /// entry here is never selected.
    /// </summary>
    private readonly FrozenDictionary<Guid, ImmutableArray<BindingWindow>> bindingWindows;
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// When set, every evaluation returns an unresolved decision carrying this reason.
    /// </summary>
    private readonly string? refusal;

    internal NativeTrainMovementSourceProvenance Provenance { get; }

    internal NativeTrainMovementRules(OrganizationRuntimeLayoutCapture capture)
    {
        var catalog = NativeOperatingRuleCaptureValidation.Classify(capture, Hook.RefusalPrefix);
        // A null capture leaves empty organization and layout ids, which any caller-supplied scope
        // must then match.
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        // The tables start empty, so every early return below leaves them usable.
        compiledEffects = FrozenDictionary<Guid, CompiledEffect>.Empty;
        books = FrozenDictionary<Guid, NativeRulebook>.Empty;
        bookWindows = ImmutableArray<BookWindow>.Empty;
        bindingWindows = FrozenDictionary<Guid, ImmutableArray<BindingWindow>>.Empty;
        Provenance = new NativeTrainMovementSourceProvenance(catalog.Kind, catalog.CatalogRevision, null, null);
        if (catalog.Kind == "refused")
        {
            refusal = catalog.Reason ?? Hook.Reason("capture_required");
            return;
        }
        // Native-origin and absent catalogs keep no evaluator, so evaluations return an outcome of
        // false with no reason or actions.
        if (catalog.Kind is "native-origin" or "absent") return;
        // Any other kind, or an imported kind without a catalog, becomes a refusal, and Provenance
        // is rewritten to say so.
        if (catalog.Kind != "imported" || catalog.Catalog is null)
        {
            refusal = Hook.Reason("capture_required");
            Provenance = new NativeTrainMovementSourceProvenance("refused", catalog.CatalogRevision, null, null);
            return;
        }
        imported = catalog.Catalog;
        Provenance = new NativeTrainMovementSourceProvenance("imported", catalog.CatalogRevision, catalog.Catalog.SourceSha256, catalog.Catalog.SourceSha256);
        // Only rules whose trigger type and exact action type match Hook belong here; with none,
        // the evaluator stays null.
        var familyRows = catalog.Catalog.DeclaredRules.Where(DeclaresFamily).ToArray();
        if (familyRows.Length == 0) return;
        var familyBooks = BookIds(familyRows).ToHashSet();
        var table = new Dictionary<Guid, CompiledEffect>();
        foreach (var rule in familyRows)
        {
            // A rule whose parameters fail TryReadExplanation is still recorded, but it is marked
            // unsupported, so any true match on it makes the decision unresolved.
            var ok = TryReadExplanation(rule.ActionParamsJson, out var reason, out var remediation);
            table[rule.Id] = new CompiledEffect(
                rule.Id,
                rule.SystemRulebookId,
                rule.RuleNumber,
                rule.Name,
                rule.ActionParamsJson,
                ok,
                ok ? reason : null,
                ok ? remediation : null,
                rule.SourceCitation);
        }
        compiledEffects = table.ToFrozenDictionary();
        // ToFrozenDictionary throws if the catalog lists the same family rulebook id twice.
        books = catalog.Catalog.Rulebooks.Where(book => familyBooks.Contains(book.Id)).ToFrozenDictionary(book => book.Id);
        bookWindows = ImmutableCollectionsMarshal.AsImmutableArray(catalog.Catalog.Rulebooks
            .Where(book => familyBooks.Contains(book.Id))
            .OrderBy(static book => book.Id.ToString("D"), StringComparer.Ordinal)
            .Select(static book => new BookWindow(book.Id, book.EffectiveFrom, book.EffectiveTo))
            .ToArray());
        bindingWindows = catalog.Catalog.Bindings
            .Where(row => row.LayoutId == layoutId && familyBooks.Contains(row.SystemRulebookId))
            .GroupBy(static row => row.SystemRulebookId)
            .ToFrozenDictionary(
                static group => group.Key,
                static group => group.Select(static row => new BindingWindow(row.EffectiveFrom, row.EffectiveTo)).ToImmutableArray());
        // The evaluator sees the whole imported catalog; each call limits it to the current
        // rulebooks through its source selection.
        evaluator = new NativeOperatingRuleEvaluator(Hook, [new NativeOperatingRuleSource("imported", catalog.Catalog, null, null)]);
    }

    /// <summary>
    /// Returns an unresolved decision on refusal, on a scope mismatch or on a changed rule source;
    /// otherwise EvaluateContext decides.
    /// </summary>
    internal NativeTrainMovementDecision Evaluate(
        NativeTrainMovementFacts facts,
        DateTimeOffset operatingTimeUtc,
        NativeRuleScope? scope = null,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A nonzero offset is rejected rather than converted, because the operating date is taken
        // from the UTC date; MinValue is rejected as an unset time.
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
            throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        // Work is the budget's growth from start, so a budget shared across calls reports only
        // this call's charges.
        budget ??= new NativeRuleEvaluationBudget(1000000);
        var start = budget.Used;
        if (refusal is not null) return Unresolved(refusal, facts, operatingTimeUtc, null, budget.Used - start);
        var id = facts.BlockId;
        if (!TryScope(scope, operatingTimeUtc, id, out var used, out var scopeReason))
            return Unresolved(scopeReason!, facts, operatingTimeUtc, null, budget.Used - start);
        // A digest recorded with the facts must equal the catalog digest in Provenance. A null
        // digest skips this check.
        var source = facts.SelectedRuleSourceDigest;
        if (source is not null && source != Provenance.SelectedCatalogDigest)
            return Unresolved(Hook.Reason("source_changed"), facts, operatingTimeUtc, null, budget.Used - start);
        return EvaluateContext(facts, facts.ToContext(operatingTimeUtc), operatingTimeUtc, used, id, budget, start);
    }

    /// <summary>
    /// Unlike Evaluate, this does no source-digest check and passes no NativeTrainMovementFacts;
    /// the simulation facts are attached afterwards. Refusal and scope failures report zero work.
    /// </summary>
    internal NativeTrainMovementDecision EvaluateSimulation(NativeSimulationTrainMovementFacts facts, DateTimeOffset operatingTimeUtc, NativeRuleScope scope, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue)
            throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        budget ??= new NativeRuleEvaluationBudget(1000000);
        var start = budget.Used;
        var decision = refusal is not null
            ? Unresolved(refusal, null, operatingTimeUtc)
            : TryScope(scope, operatingTimeUtc, facts.BlockId, out var used, out var reason)
                ? EvaluateContext(null, facts.ToContext(operatingTimeUtc), operatingTimeUtc, used, facts.BlockId, budget, start)
                : Unresolved(reason!, null, operatingTimeUtc);
        return decision with { SimulationFacts = facts };
    }

    private NativeTrainMovementDecision EvaluateContext(NativeTrainMovementFacts? facts, NativeRuleExpressionContext context, DateTimeOffset operatingTimeUtc, NativeRuleScope used, Guid id, NativeRuleEvaluationBudget budget, int start)
    {
        // Without an evaluator nothing can match, so the outcome is false with no reason, evidence
        // or work.
        if (evaluator is null || imported is null) return None(facts, operatingTimeUtc);
        if (!TrySelectCurrentBooks(used.OperatingDate, budget, out var selectedBooks))
            return Unresolved(Hook.Reason("work_limit"), facts, operatingTimeUtc, null, budget.Used - start);
        // With no current rulebook and no layout-level rules there is nothing to match, so the
        // evaluator is skipped.
        if (selectedBooks.Length == 0 && imported.LayoutRules.IsEmpty)
            return new NativeTrainMovementDecision(false, null, Provenance, facts, operatingTimeUtc, ImmutableArray<NativeOperatingRuleEvidence>.Empty, ImmutableArray<NativeTrainMovementAction>.Empty, null, budget.Used - start);
        var sources = new[] { new NativeOperatingRuleSourceSelection("imported", selectedBooks) };
        // A single target carries the element id, the checked scope and the context, limited to
        // the rulebooks selected above.
        var invocation = new NativeOperatingRuleInvocation(Hook.TriggerType, "Movement", operatingTimeUtc, [new NativeOperatingRuleTarget(id, used, context, sources)]);
        var match = evaluator.EvaluateEffects(invocation, budget);
        // A null Matched means the evaluator could not decide. False means nothing matched, and
        // its evidence is still returned.
        if (match.Matched is null)
            return Unresolved(match.Reason ?? Hook.Reason("expression_invalid"), facts, operatingTimeUtc, match, budget.Used - start);
        if (!match.Matched.Value)
            return new NativeTrainMovementDecision(false, null, Provenance, facts, operatingTimeUtc, match.Evidence, ImmutableArray<NativeTrainMovementAction>.Empty, match.Invocation, budget.Used - start);
        var builder = ImmutableArray.CreateBuilder<NativeTrainMovementAction>();
        foreach (var evidence in match.Evidence)
        {
            // Only evidence whose value is true becomes an action, and each one costs one budget
            // unit.
            if (!evidence.Value.GetValueOrDefault()) continue;
            if (!budget.Charge(1))
                return Unresolved(Hook.Reason("work_limit"), facts, operatingTimeUtc, match, budget.Used - start);
            // A matched rule with no compiled entry or unsupported parameters makes the whole
            // decision unresolved rather than being skipped.
            if (!compiledEffects.TryGetValue(evidence.RuleId, out var effect) || !effect.ParametersSupported)
                return Unresolved(Hook.Reason("parameters_unsupported"), facts, operatingTimeUtc, match, budget.Used - start);
            // Citation and jurisdiction come from the rule's own source citation, then from the
            // rulebook, then fall back to an empty string; edition and era come only from the
            // rulebook.
            var book = evidence.RulebookId is { } bookId ? books.GetValueOrDefault(bookId) : null;
            builder.Add(new NativeTrainMovementAction(
                effect.RuleId, evidence.RulebookId, evidence.OverrideId,
                effect.RuleNumber, effect.Name,
                effect.SourceCitation?.Citation ?? book?.Citation ?? "",
                book?.Edition ?? "", book?.Era ?? "", effect.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "",
                effect.ActionParamsJson, effect.AuthoredReason, effect.Remediation, evidence));
        }
        var actions = builder.ToImmutable();
        // If Matched is true but no evidence was true, the outcome is still false and the evidence
        // is kept.
        if (actions.IsDefaultOrEmpty)
            return new NativeTrainMovementDecision(false, null, Provenance, facts, operatingTimeUtc, match.Evidence, actions, match.Invocation, budget.Used - start);
        // The reason comes from the first action in evidence order; if that rule authored none,
        // Hook's generic rejected reason is used.
        return new NativeTrainMovementDecision(
            true,
            actions[0].AuthoredReason ?? Hook.Reason("rejected"),
            Provenance,
            facts,
            operatingTimeUtc,
            match.Evidence,
            actions,
            match.Invocation,
            budget.Used - start);
    }

    /// <summary>
    /// Reports zero work because no budget was charged on this path.
    /// </summary>
    private NativeTrainMovementDecision None(NativeTrainMovementFacts? facts, DateTimeOffset operatingTimeUtc) =>
        new(false, null, Provenance, facts, operatingTimeUtc, ImmutableArray<NativeOperatingRuleEvidence>.Empty, ImmutableArray<NativeTrainMovementAction>.Empty, null, 0);

    /// <summary>
    /// A null outcome marks an undecided result; evidence and invocation from a partial match are
    /// kept when supplied.
    /// </summary>
    private NativeTrainMovementDecision Unresolved(string reason, NativeTrainMovementFacts? facts, DateTimeOffset operatingTimeUtc, NativeOperatingRuleMatchDecision? match = null, int work = 0) =>
        new(null, reason, Provenance, facts, operatingTimeUtc,
            match?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
            ImmutableArray<NativeTrainMovementAction>.Empty,
            match?.Invocation, work);

    /// <summary>
    /// Without a scope, one is built from this instance's ids, the UTC date and id, so the check
    /// always passes. A supplied scope must match organization, layout and date, and its element id
    /// must be null or equal id. Example: a time of 00:30Z with a scope dated the previous day
    /// fails with scope_changed.
    /// </summary>
    private bool TryScope(NativeRuleScope? scope, DateTimeOffset operatingTimeUtc, Guid id, out NativeRuleScope used, out string? reason)
    {
        used = scope ?? new NativeRuleScope(organizationId, layoutId, DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime), elementInstanceId: id);
        if (used.OrganizationId != organizationId || used.LayoutId != layoutId ||
            used.OperatingDate != DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime) ||
            used.ElementInstanceId is { } scoped && scoped != id)
        {
            reason = Hook.Reason("scope_changed");
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Charges one unit per rulebook examined and one per binding of each effective rulebook,
    /// checking every binding even after one matches. Example: an effective rulebook with three
    /// bindings plus a rulebook out of its window costs 1+3+1 = 5. Running out returns false with
    /// an empty selection.
    /// </summary>
    private bool TrySelectCurrentBooks(DateOnly date, NativeRuleEvaluationBudget budget, out Guid[] selected)
    {
        var list = new List<Guid>();
        foreach (var book in bookWindows)
        {
            if (!budget.Charge(1))
            {
                selected = Array.Empty<Guid>();
                return false;
            }
            if (!NativeRuleScopeResolver.Effective(date, book.EffectiveFrom, book.EffectiveTo, false)) continue;
            var bound = false;
            if (bindingWindows.TryGetValue(book.Id, out var bindings))
            {
                foreach (var binding in bindings)
                {
                    if (!budget.Charge(1))
                    {
                        selected = Array.Empty<Guid>();
                        return false;
                    }
                    if (NativeRuleScopeResolver.Effective(date, binding.EffectiveFrom, binding.EffectiveTo, false)) bound = true;
                }
            }
            // A rulebook is selected only when its own window and at least one binding window
            // cover the date.
            if (bound) list.Add(book.Id);
        }
        selected = list.ToArray();
        return true;
    }

    /// <summary>
    /// Distinct non-null rulebook ids, sorted ordinally by their hyphenated string form; rules
    /// without a rulebook contribute none.
    /// </summary>
    private static Guid[] BookIds(IEnumerable<NativeRule> rows) =>
        rows.Select(static row => row.SystemRulebookId).OfType<Guid>().Distinct().OrderBy(static id => id.ToString("D"), StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns false with every output empty when the rule id is not in this family. Found rules
    /// are described even if their parameters are unsupported, using the same citation fallbacks as
    /// EvaluateContext.
    /// </summary>
    internal bool TryDescribe(
        Guid ruleId,
        out string ruleNumber,
        out string name,
        out string citation,
        out string edition,
        out string era,
        out string jurisdiction)
    {
        ruleNumber = name = citation = edition = era = jurisdiction = "";
        if (!compiledEffects.TryGetValue(ruleId, out var effect)) return false;
        var book = effect.RulebookId is { } bookId ? books.GetValueOrDefault(bookId) : null;
        ruleNumber = effect.RuleNumber;
        name = effect.Name;
        citation = effect.SourceCitation?.Citation ?? book?.Citation ?? "";
        edition = book?.Edition ?? "";
        era = book?.Era ?? "";
        jurisdiction = effect.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "";
        return true;
    }

    /// <summary>
    /// Its Reason builds every reason string used here, and its TriggerType drives both rule
    /// filtering and invocations.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "Reject",
        "TrainSpeedChanged",
        new[] { "Movement" },
        "train_movement_rule_",
        CompileParameters,
        true,
        false);
    private static bool DeclaresFamily(NativeRule row) =>
        row.TriggerType == Hook.TriggerType &&
        Hook.DeclaresExactAction(row.ActionType);

    /// <summary>
    /// Rules with an applies-to filter or unreadable explanation parameters are refused; accepted
    /// rules pass the expression context through unchanged.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule? row)
    {
        var refusal = NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
        if (row is null || !string.IsNullOrEmpty(row.AppliesToJson) || !TryReadExplanation(row.ActionParamsJson, out _, out _)) return refusal;
        return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(static context => context));
    }

    /// <summary>
    /// Empty or whitespace parameters are valid and yield no reason or remediation. Otherwise the
    /// text must be a JSON object, at most 8 levels deep, holding only reason and remediation, each
    /// at most once. Example: {"reason":"Block occupied"} returns true; {"reason":" x"} or
    /// {"note":"x"} returns false.
    /// </summary>
    internal static bool TryReadExplanation(string? json, out string? reason, out string? remediation)
    {
        reason = null;
        remediation = null;
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? parsedReason = null;
            string? parsedRemediation = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps duplicate property names, so the seen set is what rejects a
                // repeated key.
                if (!seen.Add(property.Name) || property.Name is not ("reason" or "remediation")) return false;
                if (property.Value.ValueKind is not System.Text.Json.JsonValueKind.String and not System.Text.Json.JsonValueKind.Null) return false;
                var value = property.Value.GetString();
                // A string value must be 1 to 128 characters long, with no leading or trailing
                // whitespace and no control characters; a JSON null is allowed.
                if (value is not null && (value.Length is > 128 or 0 || value != value.Trim() || value.Any(char.IsControl))) return false;
                if (property.Name == "reason") parsedReason = value; else parsedRemediation = value;
            }
            // The outputs are set only after the whole object passes, so a false result leaves
            // both null.
            reason = parsedReason;
            remediation = parsedRemediation;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            // Both malformed JSON and nesting deeper than MaxDepth arrive here as JsonException.
            return false;
        }
    }

    /// <summary>
    /// AuthoredReason and Remediation are null whenever ParametersSupported is false.
    /// </summary>
    private sealed record CompiledEffect(
        Guid RuleId,
        Guid? RulebookId,
        string RuleNumber,
        string Name,
        string? ActionParamsJson,
        bool ParametersSupported,
        string? AuthoredReason,
        string? Remediation,
        NativeRuleSourceCitation? SourceCitation);
    /// <summary>
    /// A rulebook's own window has a required start and an optional end, while bindings may leave
    /// either end open.
    /// </summary>
    private sealed record BookWindow(Guid Id, DateOnly EffectiveFrom, DateOnly? EffectiveTo);
    private sealed record BindingWindow(DateOnly? EffectiveFrom, DateOnly? EffectiveTo);
}
