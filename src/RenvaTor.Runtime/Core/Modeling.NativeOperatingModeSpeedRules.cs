/*
 * Turns an organization's layout capture into movement speed caps. Capture validation first sorts
 * the imported rulebook capture into imported, absent, native-origin or refused. The speed rules
 * then bind any imported catalog next to a compiled product-default source, build an evaluator
 * around the hook, and index every declared rule by source id and rule id. Evaluate checks its
 * inputs and resolves territory scope from the current block. It asks the additional source first
 * and the product source only if that abstains, then turns the matched evidence into the lowest
 * maximumSpeedMph. A refusal recorded at construction is returned by every later Evaluate call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Evaluates operating-mode speed caps from an imported rulebook, falling
/// back to the product defaults when the imported rules abstain.
/// </summary>
internal sealed class NativeOperatingModeSpeedRules
{
    /// <summary>
    /// Sources and evaluator stay null when construction refuses, and Evaluate checks for that
    /// before doing anything else.
    /// </summary>
    private readonly NativeProductRuleSources? sources;
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly Guid organization;
    private readonly Guid layout;
    /// <summary>
    /// Holds the reason from capture classification or from binding; it is null when the rules are
    /// usable.
    /// </summary>
    private readonly string? refusal;
    private readonly LayoutRuntimeDefinition? definition;
    /// <summary>
    /// Maps (source id, rule id) to the declared rule so Limit can read a matched rule's action
    /// parameters back.
    /// </summary>
    private readonly IReadOnlyDictionary<(string SourceId, Guid RuleId), NativeRule> rows;

    internal NativeOperatingModeSpeedRules(OrganizationRuntimeLayoutCapture capture)
    {
        organization = capture.OrganizationId;
        layout = capture.Definition.LayoutId;
        definition = capture.Definition;
        var classified = NativeOperatingRuleCaptureValidation.Classify(
            capture,
            Hook.RefusalPrefix);

        // Assigned before the early return so the readonly field is always set; when refused it
        // stays empty.
        rows = new Dictionary<(string SourceId, Guid RuleId), NativeRule>();
        // Only the refused kind stops here; absent and native-origin captures go on with a null
        // Catalog, so only the product defaults get bound.
        if (classified.Kind == NativeOperatingRuleCaptureValidation.Refused)
        {
            refusal = classified.Reason;
            return;
        }

        // The product speed defaults, compiled for this organization and layout, are always bound
        // as the fallback source next to whatever catalog was classified.
        sources = NativeProductRuleSources.Bind(
            classified.Catalog,
            new NativeOperatingRuleSource(
                "product-movement-speed",
                NativeMovementSpeedDefaults.Compile(organization, layout),
                Enforcement: null, Provenance: null));
        // Binding can refuse on its own, for example over the catalog it was handed; the evaluator
        // is then never built.
        refusal = sources.Refusal;
        if (refusal is not null) return;
        evaluator = new NativeOperatingRuleEvaluator(Hook, sources.Sources);
        // ToDictionary throws if two rules share the same source id and rule id.
        rows = sources.Sources.SelectMany(
                source => source.Catalog.DeclaredRules.Select(row => (source.Id, row)))
            .ToDictionary(item => (item.Id, item.row.Id), item => item.row);
    }

    /// <summary>
    /// Used only through ProductDefaults: there is no capture, so definition is null and Evaluate
    /// never resolves territories; organization is the product organization.
    /// </summary>
    private NativeOperatingModeSpeedRules(Guid layoutId)
    {
        organization = NativeMovementSpeedDefaults.ProductOrganization;
        layout = layoutId;
        sources = NativeProductRuleSources.Bind(
            null,
            new NativeOperatingRuleSource(
                "product-movement-speed",
                NativeMovementSpeedDefaults.Compile(organization, layout),
                Enforcement: null, Provenance: null));
        evaluator = new NativeOperatingRuleEvaluator(Hook, sources.Sources);
        rows = sources.Sources.SelectMany(source => source.Catalog.DeclaredRules.Select(row => (source.Id, row)))
            .ToDictionary(item => (item.Id, item.row.Id), item => item.row);
    }
    /// <summary>
    /// Builds rules that hold only the product defaults for the given layout.
    /// </summary>
    internal static NativeOperatingModeSpeedRules ProductDefaults(Guid layout)
        => new(layout);
    // Typed hook through which the speed rules are invoked before train movement.
        internal static NativeOperatingRuleHook Hook { get; } = new(
            "movement.", "BeforeTrainMovement", ["limitSpeedMph"],
            "movement_speed_rule_",
            CompileParameters, true, false);

    internal Decision Evaluate(Guid trainId,
        Guid? currentBlockId,
        RuntimeOperatingMode mode,
        DateTimeOffset at,
        NativeMovementTrainFacts train)
    {
        // Without an evaluator this returns the construction refusal, or capture_required when
        // there was none.
        if (evaluator is null || sources is null)
            return new Decision(null, refusal
                ?? Hook.Reason("capture_required"), ImmutableArray<NativeOperatingRuleEvidence>.Empty);
        // The train id must be non-empty, the mode and train type must be defined enum values, and
        // the instant must be real and carry a zero UTC offset.
        if (trainId == Guid.Empty || !Enum.IsDefined(mode)
            || at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero
            || !Enum.IsDefined(train.Type))
            return new Decision(null, Hook.Reason("context_invalid"), ImmutableArray<NativeOperatingRuleEvidence>.Empty);
        // The offset is already zero, so the rule day is the UTC calendar day; an instant at 23:30
        // UTC falls on that same UTC day.
        var day = DateOnly.FromDateTime(at.UtcDateTime);

        Guid? division = null, subdivision = null;
        bool resolved = false;
        // Division and subdivision are filled only when a block is given, the definition has
        // territories, and resolution does not refuse; otherwise both stay null and resolved stays
        // false.
        if (currentBlockId is { } block
            && definition?.OperatingTerritories is { } territories)
        {
            var assignment = territories.Resolve(
                block, definition.DefaultSignalingSystemCode);
            if (assignment.RefusalReason is null)
            {
                division = assignment.DivisionId;
                subdivision = assignment.SubdivisionId;
                resolved = true;
            }
        }
        // The resolved flag goes in two positions, so unresolved territory is passed to both of
        // them.
        NativeRuleScope scope = new(
            organization, layout, day, division, subdivision, null, null,
            trainId, ["Train"], resolved, resolved);
        // Rule expressions see the train as a record; shoving becomes an expression null when the
        // direction fact is unknown.
        NativeRuleExpressionValue value = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
        {
            ["id"] = NativeRuleExpressionValue.String(trainId.ToString("D")),
            ["operatingMode"] = NativeRuleExpressionValue.String(mode.ToString()),
            ["type"] = NativeRuleExpressionValue.String(train.Type.ToString()),
            ["shoving"] = train.Shoving is { } shoving
                ? NativeRuleExpressionValue.Boolean(shoving)
                : NativeRuleExpressionValue.Null
        });
        // Expressions reach these fields under the root name "train", evaluated at the given
        // instant.
        NativeRuleExpressionContext context = NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue> { ["train"] = value }), at);
        // One budget is shared by both evaluations below, so work spent on the additional source
        // reduces what the product source can use.
        NativeRuleEvaluationBudget budget = new(1_000_000);
        var previousEvidence = ImmutableArray<NativeOperatingRuleEvidence>.Empty;
        // There may be no additional source for the day; in that case only the product source is
        // evaluated.
        var selection = sources.SelectAdditional(day, null);
        if (selection is not null)
        {
            var additional = evaluator.EvaluateEffects(new(
                Hook.TriggerType, "limitSpeedMph", at,
                [new(trainId, scope, context, [selection], null)]), budget);
            // A null Matched means the additional source could not decide, which refuses the whole
            // decision instead of falling through to the product defaults.
            if (additional.Matched is not { } matched)
                return new Decision(null, additional.Reason ?? Hook.Reason("unresolved"), additional.Evidence);
            // A match in the additional source wins outright, and the product defaults are never
            // evaluated.
            if (matched) return Limit(additional);
            // Kept so the final decision also shows why the additional source abstained.
            previousEvidence = additional.Evidence;
        }
        // The product row applies only after the additional source abstains.
        var product = evaluator.EvaluateEffects(new(
            Hook.TriggerType, "limitSpeedMph", at,
            [new(trainId, scope, context, [
                sources.SelectProduct(day)], null)]),
            budget);
        // If the product source matches nothing, Limit finds no true evidence and returns a
        // decision with no maximum and no reason, meaning no cap applies.
        var decision = product.Matched is null
            ? new Decision(null, product.Reason
                ?? Hook.Reason("unresolved"), product.Evidence)
            : Limit(product);
        // The result lists the additional source's evidence first, then the product source's
        // evidence.
        return decision with { Evidence = previousEvidence.AddRange(decision.Evidence) };
    }

    /// <summary>
    /// Reads the limit of each evidence row whose Value is true and keeps the smallest; rows
    /// limiting to 45 and 30 give 30. One missing or unreadable rule refuses the whole decision.
    /// </summary>
    private Decision Limit(NativeOperatingRuleMatchDecision result)
    {
        decimal? current = null;
        foreach (var evidence in result.Evidence.Where(row => row.Value ?? false))
        {
            if (!rows.TryGetValue((evidence.SourceId, evidence.RuleId), out var row)
                || !TryReadMaximum(row.ActionParamsJson, out var limit))
                return new Decision(null, Hook.Reason("parameters_unsupported"), result.Evidence);
            current = current is null ? limit : Math.Min(current.Value, limit);
        }
        return new((double?)current, null, result.Evidence);
    }

    /// <summary>
    /// Rules that carry AppliesToJson, or whose action parameters fail TryReadMaximum, are refused
    /// at compile time; accepted rules bind the context unchanged.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        if (!string.IsNullOrEmpty(row.AppliesToJson)
            || !TryReadMaximum(row.ActionParamsJson, out _))
            return NativeOperatingRuleParameterCompilation.Refuse(
                Hook.Reason("parameters_unsupported"));
        return NativeOperatingRuleParameterCompilation.Bound(
            new NativeOperatingRuleParameterBinding(context => context));
    }

    /// <summary>
    /// Accepts only an object whose single property is a non-negative number named maximumSpeedMph:
    /// {"maximumSpeedMph":25} gives 25, while an extra property, -5, or a number too large for
    /// decimal gives false.
    /// </summary>
    internal static bool TryReadMaximum(string json, out decimal value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // Parse errors, including nesting deeper than 8, surface as JsonException and are
            // caught below as false.
            using var document = System.Text.Json.JsonDocument.Parse(
                json, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                && root.EnumerateObject().Count() == 1
                && root.TryGetProperty("maximumSpeedMph", out var field)
                && field.ValueKind == System.Text.Json.JsonValueKind.Number
                && field.TryGetDecimal(out value)
                && value >= 0m;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// A null maximum with a null reason means no cap applies; a non-null reason means the decision
    /// was refused.
    /// </summary>
    internal sealed record Decision(double? MaximumSpeedMph, string? Reason,
        ImmutableArray<NativeOperatingRuleEvidence> Evidence);
}

internal sealed record NativeMovementTrainFacts(NativeTrainType Type, bool? Shoving)
{
    /// <summary>
    /// Derives the train type from the running order and whether it shoves in the given direction.
    /// </summary>
    internal static NativeMovementTrainFacts Of(
        IReadOnlyList<SimulationConductorEquipment> runningOrder, bool forward)
        => new(NativeTrainTypeClassifier.Classify(runningOrder).Type,
            NativeCompositionMakeup.Shoves(runningOrder, forward));
}

/// <summary>
/// Sorts a capture's rulebook state into one of the four Kind strings; only Imported carries a
/// catalog.
/// </summary>
internal sealed class NativeOperatingRuleCaptureValidation
{
    internal const string Imported = "imported";
    internal const string Absent = "absent";
    internal const string NativeOrigin = "native-origin";
    internal const string Refused = "refused";

    internal string Kind { get; }
    internal string? Reason { get; }
    /// <summary>
    /// Holds the scope's catalog revision even on refusal, and 0 when the capture has no rulebooks.
    /// </summary>
    internal long CatalogRevision { get; }
    internal NativeRulebookCatalog? Catalog { get; }

    private NativeOperatingRuleCaptureValidation(string kind, string? reason,
        long catalogRevision, NativeRulebookCatalog? catalog)
    {
        Kind = kind;
        Reason = reason;
        CatalogRevision = catalogRevision;
        Catalog = catalog;
    }

    /// <summary>
    /// Checks run in a fixed order: presence, scope agreement, then imported, authenticated absent
    /// and native origin; anything else is refused.
    /// </summary>
    internal static NativeOperatingRuleCaptureValidation Classify(
        OrganizationRuntimeLayoutCapture? capture,
        string reasonPrefix)
    {
        if (capture?.Rulebooks is null)
            return Failed(reasonPrefix, "capture_required", 0);
        var result = capture.Rulebooks;
        // The rulebook scope must match the capture's organization, mount, layout and definition
        // revision, and its catalog revision must be positive.
        if (result.Scope.OrganizationId != capture.OrganizationId
            || result.Scope.MountId != capture.MountId
            || result.Scope.LayoutId != capture.Definition.LayoutId
            || result.Scope.DefinitionRevision != capture.DefinitionRevision
            || result.Scope.CatalogRevision <= 0)
            return Failed(reasonPrefix, "scope_changed", result.Scope.CatalogRevision);
        if (IsAvailable(result, capture.DefinitionRevision) is { } catalog)
            return new(Imported, null, result.Scope.CatalogRevision, catalog);
        if (IsAuthenticatedAbsent(result))
            return new(Absent, null, result.Scope.CatalogRevision, null);
        if (IsNativeOrigin(result))
            return new(NativeOrigin, null, result.Scope.CatalogRevision, null);
        // A capture that claims native origin or an available or absent status, but failed the
        // strict checks above, is reported as source_changed.
        if (result.NativeOrigin
            || result.Provenance is { Status: "available" or Absent })
            return Failed(reasonPrefix, "source_changed", result.Scope.CatalogRevision);
        // Any other shape is refused with the capture's own reason, or with the prefix plus
        // capture_required.
        return new(Refused,
            result.Reason ?? reasonPrefix + "capture_required",
            result.Scope.CatalogRevision, null);
    }

    /// <summary>
    /// The provenance, scope and catalog must all carry the same source digest, the catalog must
    /// match the scope's organization and layout, and the imported revision must lie between 1 and
    /// the current definition revision.
    /// </summary>
    private static NativeRulebookCatalog? IsAvailable(
        OrganizationRulebookCapture source,
        long definitionRevision)
    {
        if (source.NativeOrigin
            || source.Provenance is not
            {
                SchemaVersion: 1,
                Status: "available",
                SourceSha256: { } provenanceDigest
            }
            || source.Catalog is not { } sourceCatalog
            || source.Reason is not null
            || source.Scope.SourceSha256 != provenanceDigest
            || sourceCatalog.SourceSha256 != provenanceDigest
            || sourceCatalog.OrganizationId != source.Scope.OrganizationId
            || sourceCatalog.LayoutId != source.Scope.LayoutId
            || source.Scope.ImportedDefinitionRevision is not { } importedRevision
            || importedRevision <= 0
            || importedRevision > definitionRevision
            || !ValidTransport(source.Scope.TransportSha256))
            return null;
        return sourceCatalog;
    }

    /// <summary>
    /// An absence counts only with schema 1 provenance, no digests, no catalog, the exact
    /// native_rulebook_absent reason, a valid imported revision and a well-formed transport digest.
    /// </summary>
    private static bool IsAuthenticatedAbsent(
        OrganizationRulebookCapture source)
        => !source.NativeOrigin
            && source.Provenance is
            {
                SchemaVersion: 1,
                Status: Absent,
                SourceSha256: null
            }
            && source.Catalog is null
            && source.Scope.SourceSha256 is null
            && source.Reason == "native_rulebook_absent"
            && source.Scope.ImportedDefinitionRevision is { } importedRevision
            && importedRevision > 0
            && importedRevision <= source.Scope.DefinitionRevision
            && ValidTransport(source.Scope.TransportSha256);

    /// <summary>
    /// Native origin needs the exact unobserved reason and no provenance, catalog, imported
    /// revision or digests.
    /// </summary>
    private static bool IsNativeOrigin(OrganizationRulebookCapture source)
        => source.NativeOrigin
            && source.Reason == "organization_rulebook_source_unobserved"
            && source.Provenance is null
            && source.Catalog is null
            && source.Scope.ImportedDefinitionRevision is null
            && source.Scope.TransportSha256 is null
            && source.Scope.SourceSha256 is null;

    /// <summary>
    /// Requires exactly 64 lowercase hex characters; uppercase digits are rejected.
    /// </summary>
    private static bool ValidTransport(string? digest)
        => digest is { Length: 64 } && digest.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The key is appended to the caller's prefix, so the hook prefix plus scope_changed forms the
    /// reason.
    /// </summary>
    private static NativeOperatingRuleCaptureValidation Failed(
        string reasonPrefix,
        string key,
        long catalogRevision)
        => new(Refused, reasonPrefix + key, catalogRevision, null);
}
