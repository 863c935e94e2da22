/*
 * Builds the rule sources that judge a route request from an organization layout capture. Bind
 * first classifies the capture, and a refused capture goes straight to Fail. Otherwise it compiles
 * the native route defaults for the capture's layout and combines them with any imported catalog
 * through NativeProductRuleSources.Bind. An evaluator is created only when that binding has no
 * refusal. An InvalidDataException raised while compiling or binding is turned into a refusal
 * carrying its message, so callers get a refusal result instead of an exception.
 */
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The rule sources a route request is judged by: the native route defaults, and the imported
/// catalog when one is captured. A capture that cannot be used leaves a refusal and no evaluator.
/// </summary>
internal sealed class NativeRouteOperatingRuleSources
{
    /// <summary>
    /// The prefix is passed to capture classification and also forms the fallback refusal reason,
    /// route_rule_capture_required.
    /// </summary>
    internal const string OverridePrefix = "route_rule_";

    private NativeRouteOperatingRuleSources(
        string? refusal,
        NativeProductRuleSources? product,
        NativeOperatingRuleEvaluator? evaluator,
        NativeRouteOperatingRuleProvenance provenance)
    {
        Refusal = refusal;
        Product = product;
        Evaluator = evaluator;
        Provenance = provenance;
    }

    internal string? Refusal { get; }
    internal NativeProductRuleSources? Product { get; }
    internal NativeOperatingRuleEvaluator? Evaluator { get; }
    internal NativeRouteOperatingRuleProvenance Provenance { get; }

    internal static NativeRouteOperatingRuleSources Bind(OrganizationRuntimeLayoutCapture capture)
    {
        var classified = NativeOperatingRuleCaptureValidation.Classify(capture, OverridePrefix);
        if (classified.Kind == NativeOperatingRuleCaptureValidation.Refused)
            return Fail(classified.Reason ?? OverridePrefix + "capture_required", classified.CatalogRevision);
        try
        {
            var defaults = NativeRouteOperatingRuleDefaults.Compile(
                capture.OrganizationId, capture.Definition.LayoutId);
            var product = NativeProductRuleSources.Bind(
                classified.Catalog, NativeRouteOperatingRuleDefaults.Source(defaults));
            // Provenance is computed before the product refusal check, so a refused product
            // binding still reports which defaults and catalog were involved.
            var provenance = ProvenanceOf(classified.Kind, defaults, classified.Catalog, classified.CatalogRevision);
            if (product.Refusal is { } refusal)
                return new(refusal, null, null, provenance);
            return new(null, product,
                new NativeOperatingRuleEvaluator(NativeRouteOperatingRuleDefaults.Hook, product.Sources),
                provenance);
        }
        catch (InvalidDataException error)
        {
            // The exception message becomes the refusal reason, which carries the invalid code a
            // template load fails with.
            return Fail(error.Message, classified.CatalogRevision);
        }
    }

    /// <summary>
    /// Only the Refused kind and the catalog revision are kept. Every version, hash and id field is
    /// zero, empty or Guid.Empty.
    /// </summary>
    internal static NativeRouteOperatingRuleSources Fail(string reason, long catalogRevision) =>
        new(reason, null, null, new NativeRouteOperatingRuleProvenance(
            NativeOperatingRuleCaptureValidation.Refused, 0, string.Empty, string.Empty,
            Guid.Empty, Guid.Empty, string.Empty, catalogRevision));

    /// <summary>
    /// Version, template hash, book id and rule id come from the static defaults, the source hash
    /// comes from the freshly compiled defaults, and the imported hash is empty when no catalog was
    /// captured.
    /// </summary>
    private static NativeRouteOperatingRuleProvenance ProvenanceOf(
        string kind, NativeRulebookCatalog defaults, NativeRulebookCatalog? imported, long catalogRevision) =>
        new(kind,
            NativeRouteOperatingRuleDefaults.Version,
            NativeRouteOperatingRuleDefaults.TemplateSha256,
            defaults.SourceSha256,
            NativeRouteOperatingRuleDefaults.BookId,
            NativeRouteOperatingRuleDefaults.RuleId,
            imported?.SourceSha256 ?? string.Empty,
            catalogRevision);
}
