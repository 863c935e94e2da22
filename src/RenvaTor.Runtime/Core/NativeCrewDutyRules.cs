/*
 * Decides which rule sources apply to crew duty checks and to assignment authorization, based on a
 * captured organization layout, and then runs those checks. The constructor classifies the
 * capture, compiles defaults, binds product sources, detects imported rules for each hook, and
 * sizes evidence bounds and a byte reservation. A refusal found there is returned by the matching
 * evaluation method before any work is done. Evaluate and EvaluateAssignment follow the same
 * steps: check for refusal, check inputs, resolve scope with TryScope, select rulebooks in effect
 * on the operating date, evaluate, and attach provenance.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeCrewDutyRules
{
    /// <summary>
    /// These action types are one of the two tests used by DeclaresHos and DeclaresAssignment to
    /// recognize imported rules.
    /// </summary>
    private const string ExpireAssignment = "ExpireAssignment", CrewAuthorize = "crew.authorize";
    /// <summary>
    /// Per-row and per-decision byte sizes that feed the ActiveTenureReserveBytes formula.
    /// </summary>
    internal const int EvidenceRowReserveBytes = 512;
    internal const int DecisionMetadataReserveBytes = 1024;
    internal const int TenureMetadataReserveBytes = 2048;
    internal const int StoppedSlotReserveBytes = 256;
    private readonly NativeCrewDutyPolicy policy;
    private readonly NativeOperatingRuleEvaluator assignmentEvaluator;
    private readonly NativeProductRuleSources productSources;
    private readonly NativeOperatingRuleCaptureValidation source;
    /// <summary>
    /// defaults is null when the capture is refused. imported and assignmentImported are set to the
    /// whole catalog only when it declares rules for that hook.
    /// </summary>
    private readonly NativeRulebookCatalog? defaults, imported, assignmentImported;
    private readonly Guid[] declaredBooks, assignmentDeclaredBooks;
    private readonly Guid organizationId, layoutId;
    /// <summary>
    /// When set, the matching evaluation method returns this reason with no evidence.
    /// </summary>
    private readonly string? refusal, assignmentRefusal;
    internal NativeCrewDutySourceProvenance Provenance { get; }
    internal NativeCrewDutySourceProvenance AssignmentProvenance { get; }
    internal int HosEvidenceBound { get; }
    internal int AssignmentEvidenceBound { get; }
    internal long ActiveTenureReserveBytes { get; }
    /// <summary>
    /// True when any imported duty rule's condition text mentions crew.policyEra, ignoring case.
    /// Evaluate then refuses facts that have no era.
    /// </summary>
    internal bool RequiresEra { get; }

    internal NativeCrewDutyRules(Organizations.OrganizationRuntimeLayoutCapture? capture)
    {
        source = NativeOperatingRuleCaptureValidation.Classify(capture, NativeCrewDutyDefaults.Hook.RefusalPrefix);
        organizationId = capture?.OrganizationId ?? Guid.Empty; layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        declaredBooks = []; assignmentDeclaredBooks = [];
        // This placeholder provenance is kept only if a refusal path is taken; every later path
        // replaces it.
        Provenance = new NativeCrewDutySourceProvenance("refused", source.CatalogRevision, null, null, null, null);
        AssignmentProvenance = Provenance;
        if (source.Kind == "refused")
        {
            var refused = source.Reason ?? NativeCrewDutyDefaults.Hook.Reason("capture_required");
            Provenance = new NativeCrewDutySourceProvenance(source.Kind, source.CatalogRevision, null, null, null, null);
            AssignmentProvenance = Provenance;
            refusal = assignmentRefusal = refused;
            HosEvidenceBound = AssignmentEvidenceBound = 4096;
            // On a refusal both bounds sit at the 4096 cap, so the reserve is 3328 + 3 × 4096 ×
            // 512 + 2 × 1024 = 6,296,832 bytes. This equals the general formula below with both
            // bounds at 4096.
            ActiveTenureReserveBytes = 3328L + 3L * 4096 * EvidenceRowReserveBytes + 2L * DecisionMetadataReserveBytes;
            return;
        }
        defaults = NativeCrewDutyDefaults.Compile(organizationId, layoutId);
        productSources = NativeProductRuleSources.Bind(source.Catalog, NativeCrewDutyDefaults.Source(defaults));
        // A refusal from binding product sources blocks both hooks, just as a refused capture
        // does.
        var productRefused = productSources.Refusal;
        if (productRefused is not null)
        {
            refusal = assignmentRefusal = productRefused;
            HosEvidenceBound = AssignmentEvidenceBound = 4096;
            ActiveTenureReserveBytes = 3328L + 3L * 4096 * EvidenceRowReserveBytes + 2L * DecisionMetadataReserveBytes;
            return;
        }
        // One rule can satisfy both filters and so count for both hooks.
        var importedHos = productSources.AdditionalDeclaredRules.Where(DeclaresHos).ToArray();
        var importedAssignment = productSources.AdditionalDeclaredRules.Where(DeclaresAssignment).ToArray();
        if (importedHos.Length > 0) { RequiresEra = importedHos.Any(row => row.ConditionExpressionText.Contains("crew.policyEra", StringComparison.OrdinalIgnoreCase)); imported = source.Catalog; declaredBooks = BookIds(importedHos); Provenance = ImportedProvenance(source, imported); }
        else Provenance = DefaultProvenance(false);
        if (importedAssignment.Length > 0) { assignmentImported = source.Catalog; assignmentDeclaredBooks = BookIds(importedAssignment); AssignmentProvenance = ImportedProvenance(source, assignmentImported); }
        else AssignmentProvenance = DefaultProvenance(true);
        // The policy and the assignment evaluator read the same bound sources, but each is keyed
        // to its own hook.
        policy = new NativeCrewDutyPolicy(productSources.Sources);
        assignmentEvaluator = new NativeOperatingRuleEvaluator(NativeCrewDutyDefaults.AssignmentHook, productSources.Sources);
        // With imported rules, the bound counts only the declared books. Otherwise it is the
        // larger of the defaults and the catalog, both limited to the default book.
        HosEvidenceBound = imported is not null ? EvidenceBound(imported, NativeCrewDutyDefaults.Hook.ActionPrefix, declaredBooks) : Math.Max(EvidenceBound(defaults, NativeCrewDutyDefaults.Hook.ActionPrefix, [NativeCrewDutyDefaults.BookId]), source.Catalog is null ? 0 : EvidenceBound(source.Catalog, NativeCrewDutyDefaults.Hook.ActionPrefix, [NativeCrewDutyDefaults.BookId]));
        AssignmentEvidenceBound = assignmentImported is not null ? EvidenceBound(assignmentImported, NativeCrewDutyDefaults.AssignmentHook.ActionPrefix, assignmentDeclaredBooks) : Math.Max(EvidenceBound(defaults, NativeCrewDutyDefaults.AssignmentHook.ActionPrefix, [NativeCrewDutyDefaults.BookId]), source.Catalog is null ? 0 : EvidenceBound(source.Catalog, NativeCrewDutyDefaults.AssignmentHook.ActionPrefix, [NativeCrewDutyDefaults.BookId]));
        // The reserve is assignment rows + duty rows + one more set of rows at the larger bound,
        // plus two decision metadata blocks. For example, bounds of 10 and 20 give 3328 + 5120 +
        // 1024 + 10240 + 1024 + 10240 = 30,976 bytes.
        ActiveTenureReserveBytes = 3328L + AssignmentEvidenceBound * (long)EvidenceRowReserveBytes + DecisionMetadataReserveBytes + HosEvidenceBound * (long)EvidenceRowReserveBytes + DecisionMetadataReserveBytes +
            Math.Max(AssignmentEvidenceBound, HosEvidenceBound) * (long)EvidenceRowReserveBytes;
    }
    private static int EvidenceBound(NativeRulebookCatalog? catalog, string actionPrefix, Guid[] books)
    {
        if (catalog is null) return 4096;
        // A rule with no rulebook id counts whatever books are selected. The action type prefix is
        // compared ordinally.
        var selected = books.ToHashSet(); var rules = catalog.DeclaredRules.Where(row => (!row.SystemRulebookId.HasValue || selected.Contains(row.SystemRulebookId.Value)) && row.ActionType.StartsWith(actionPrefix, StringComparison.Ordinal)).ToArray();
        var ids = rules.Select(row => row.Id).ToHashSet(); var overrides = catalog.Overrides.Count(row => ids.Contains(row.RuleId));
        // Each override that targets a selected rule adds one row. For example, 3 rules and 2
        // overrides give 5, never more than 4096.
        return Math.Min(4096, rules.Length + overrides);
    }

    internal NativeCrewDutyRulesResult Evaluate(NativeCrewDutyFacts facts, DateTimeOffset operatingTimeUtc, NativeRuleScope? scope = null, Guid? targetId = null, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The refusal and era checks come before the UTC check, so a refused instance returns its
        // reason without throwing on a bad time.
        if (refusal is not null) return new NativeCrewDutyRulesResult(null, refusal, Provenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        if (RequiresEra && string.IsNullOrWhiteSpace(facts.Era))
            return new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.Hook.Reason("era_required"), Provenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue) throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        var id = targetId ?? scope?.ElementInstanceId ?? facts.AssignmentId;
        // A caller-supplied scope for another organization or layout yields scope_changed instead
        // of being evaluated.
        if (!TryScope(scope, operatingTimeUtc, id, out var used, out var reason)) return new NativeCrewDutyRulesResult(null, reason, Provenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        NativeOperatingRuleSourceSelection[] selections;
        if (imported is not null)
        {
            var books = CurrentBooks(imported, declaredBooks, used.OperatingDate);
            // Layout rules alone are enough to proceed, even with an empty book list. Only having
            // neither yields rulebook_not_bound.
            if (books.Length == 0 && imported.LayoutRules.IsEmpty) return new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.Hook.Reason("rulebook_not_bound"), Provenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
            selections = [productSources.SelectAdditional(used.OperatingDate, books)];
        }
        else selections = [productSources.SelectProduct(used.OperatingDate)];
        // Provenance for the product path is resolved per operating date, because adoption of the
        // canonical product catalog can vary by date.
        var provenance = imported is not null ? Provenance : ProductProvenance(used.OperatingDate, false);
        var decision = policy.Evaluate(facts, used, selections, operatingTimeUtc, id, budget);
        return new NativeCrewDutyRulesResult(decision.Matched, decision.Reason, provenance, decision.Evidence, decision);
    }

    /// <summary>
    /// This shorthand evaluates as a Human principal with role "Engineer".
    /// </summary>
    internal NativeCrewDutyRulesResult EvaluateAssignment(string status, DateTimeOffset operatingTimeUtc, Guid principalId, NativeRuleScope? scope = null, Guid? targetId = null, NativeRuleEvaluationBudget? budget = null, bool targetAvailable = true) => EvaluateAssignment(status, operatingTimeUtc, principalId, NativeCrewDutyPrincipalKind.Human, "Engineer", scope, targetId, budget, targetAvailable);

    internal NativeCrewDutyRulesResult EvaluateAssignment(string status, DateTimeOffset operatingTimeUtc, Guid principalId, NativeCrewDutyPrincipalKind principalKind, string role, NativeRuleScope? scope = null, Guid? targetId = null, NativeRuleEvaluationBudget? budget = null, bool targetAvailable = true)
    {
        if (assignmentRefusal is not null) return new NativeCrewDutyRulesResult(null, assignmentRefusal, AssignmentProvenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        if (operatingTimeUtc.Offset != TimeSpan.Zero || operatingTimeUtc == DateTimeOffset.MinValue) throw new ArgumentException("Operating time must be UTC.", nameof(operatingTimeUtc));
        // Unlike the facts constructor, an invalid principal, role or status returns
        // context_invalid here instead of throwing. Status follows the same 1–128, trimmed,
        // no-control-character rule as role.
        if (principalId == Guid.Empty || principalKind is not (NativeCrewDutyPrincipalKind.Human or NativeCrewDutyPrincipalKind.Npc) || role is not { Length: > 0 and <= 128 } || role != role.Trim() || role.Any(char.IsControl) || status is not { Length: > 0 and <= 128 } || status != status.Trim() || status.Any(char.IsControl))
            return new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.AssignmentHook.Reason("context_invalid"), AssignmentProvenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        // With no target or scope element, the principal id serves as the target.
        var id = targetId ?? scope?.ElementInstanceId ?? principalId;
        if (!TryScope(scope, operatingTimeUtc, id, out var used, out var reason)) return new NativeCrewDutyRulesResult(null, reason, AssignmentProvenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
        NativeOperatingRuleSourceSelection[] selections;
        if (assignmentImported is not null)
        {
            var books = CurrentBooks(assignmentImported, assignmentDeclaredBooks, used.OperatingDate);
            if (books.Length == 0 && assignmentImported.LayoutRules.IsEmpty) return new NativeCrewDutyRulesResult(null, NativeCrewDutyDefaults.AssignmentHook.Reason("rulebook_not_bound"), AssignmentProvenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, null);
            selections = [productSources.SelectAdditional(used.OperatingDate, books)];
        }
        else selections = [productSources.SelectProduct(used.OperatingDate)];
        // The assignment context carries no assignment id or times, only who the principal is, its
        // status and target availability.
        var valueFacts = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["principalId"] = NativeRuleExpressionValue.String(principalId.ToString("D")), ["kind"] = NativeRuleExpressionValue.String(principalKind == NativeCrewDutyPrincipalKind.Human ? "Human" : "Npc"), ["role"] = NativeRuleExpressionValue.String(role),
            ["status"] = NativeRuleExpressionValue.String(status), ["targetAvailable"] = NativeRuleExpressionValue.Boolean(targetAvailable)
        });
        var context = NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([new KeyValuePair<string, NativeRuleExpressionValue>("crew", valueFacts)]), operatingTimeUtc);
        var invocation = new NativeOperatingRuleInvocation(NativeCrewDutyDefaults.AssignmentHook.TriggerType, "authorize", operatingTimeUtc,
            ImmutableArray.Create(new NativeOperatingRuleTarget(id, used, context, selections)));
        var decision = assignmentEvaluator.Evaluate(invocation, budget);
        // This maps the outcome to three states: no reason means authorized (true), the hook's
        // "denied" reason means false, and any other reason means null (undecided).
        bool? matched = decision.Reason is null ? true : decision.Reason == NativeCrewDutyDefaults.AssignmentHook.Reason("denied") ? false : null;
        var provenance = assignmentImported is not null ? AssignmentProvenance : ProductProvenance(used.OperatingDate, true);
        return new NativeCrewDutyRulesResult(matched, decision.Reason, provenance, decision.Evidence, null);
    }

    private bool TryScope(NativeRuleScope? scope, DateTimeOffset operatingTimeUtc, Guid id, out NativeRuleScope used, out string? reason)
    {
        // Without a supplied scope, one is built from this instance's organization and layout, the
        // UTC calendar date of the operating time, and the target id.
        used = scope ?? new NativeRuleScope(organizationId, layoutId, DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime), elementInstanceId: id);
        if (used.OrganizationId != organizationId || used.LayoutId != layoutId) { reason = NativeCrewDutyDefaults.Hook.Reason("scope_changed"); return false; }
        reason = null; return true;
    }
    /// <summary>
    /// A declared book is kept only if some binding for this layout is in effect on the date.
    /// Declared order is preserved.
    /// </summary>
    private Guid[] CurrentBooks(NativeRulebookCatalog catalog, Guid[] books, DateOnly date) => books.Where(id => catalog.Bindings.Any(row => row.SystemRulebookId == id && row.LayoutId == layoutId && NativeRuleScopeResolver.Effective(date, row.EffectiveFrom, row.EffectiveTo, false))).ToArray();
    /// <summary>
    /// Rules with no rulebook id are dropped. Ids are deduplicated and sorted by their "D" text
    /// using ordinal comparison, so the order is deterministic.
    /// </summary>
    private static Guid[] BookIds(IEnumerable<NativeRule> rows) => rows.Select(row => row.SystemRulebookId).OfType<Guid>().Distinct().OrderBy(id => id.ToString("D"), StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The label depends on the capture kind: for an imported capture it says which hook's rules
    /// were absent, otherwise it is the capture kind itself.
    /// </summary>
    private NativeCrewDutySourceProvenance DefaultProvenance(bool assignment) => new((source.Kind == "imported" ? assignment ? "imported-assignment-absent" : "imported-hos-absent" : source.Kind), source.CatalogRevision, defaults!.SourceSha256, NativeCrewDutyDefaults.Version, NativeCrewDutyDefaults.TemplateSha256, source.Catalog?.SourceSha256);
    /// <summary>
    /// When the canonical product catalog is adopted for the date, its hash is reported. Otherwise
    /// the default provenance is used.
    /// </summary>
    private NativeCrewDutySourceProvenance ProductProvenance(DateOnly date, bool assignment) => productSources.CanonicalAdopted(date) ? new NativeCrewDutySourceProvenance("imported-product", source.CatalogRevision, productSources.ProductCatalog(date).SourceSha256, null, null, source.Catalog?.SourceSha256) : DefaultProvenance(assignment);
    private static NativeCrewDutySourceProvenance ImportedProvenance(NativeOperatingRuleCaptureValidation source, NativeRulebookCatalog catalog) => new("imported", source.CatalogRevision, catalog.SourceSha256, null, null, catalog.SourceSha256);
    private static bool DeclaresHos(NativeRule row) => row.TriggerType == NativeCrewDutyDefaults.Hook.TriggerType || row.ActionType == ExpireAssignment;
    private static bool DeclaresAssignment(NativeRule row) => row.TriggerType == NativeCrewDutyDefaults.AssignmentHook.TriggerType || row.ActionType == CrewAuthorize;
}
