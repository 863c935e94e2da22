using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which rules of an imported catalog a source carries: with a product rulebook, only the rules
/// that book owns; without one, only rules no product book owns, and only when Include is set.
/// </summary>
internal sealed record NativeOperatingRuleSourceProvenance(Guid? ProductRulebookId, bool Include)
{
    internal bool Includes(NativeRule row)
    {
        var owner = NativeProductRuleManifest.BookForRule(row.Id);
        return ProductRulebookId is { } book ? owner == book : Include && owner is null;
    }
}

/// <summary>
/// One named rulebook catalog an evaluator reads, with the overrides laid over it and the part of
/// the catalog it carries.
/// </summary>
internal sealed class NativeOperatingRuleSource
{
    internal NativeOperatingRuleSource(
        string id,
        NativeRulebookCatalog catalog,
        IEnumerable<NativeRuleOverride>? Enforcement = null,
        NativeOperatingRuleSourceProvenance? Provenance = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (string.IsNullOrWhiteSpace(id) || id.Length > NativeOperatingRuleEvaluator.MaximumIdentifierLength)
            throw new InvalidDataException("operating_rule_source_invalid");
        Id = id;
        Catalog = catalog;
        // The overrides laid over the catalog are the source's enforcement.
        OverlayOverrides = Enforcement?.ToImmutableArray() ?? ImmutableArray<NativeRuleOverride>.Empty;
        this.Provenance = Provenance;
    }

    internal string Id { get; }
    internal NativeRulebookCatalog Catalog { get; }
    internal ImmutableArray<NativeRuleOverride> OverlayOverrides { get; }
    internal NativeOperatingRuleSourceProvenance? Provenance { get; }

    /// <summary>
    /// The catalog's digest; evidence names the catalog the rules came from.
    /// </summary>
    internal string Digest => Catalog.SourceSha256;

    internal bool Includes(NativeRule row) => Provenance?.Includes(row) ?? true;
}

/// <summary>
/// The rulebooks of one source that apply to a target.
/// </summary>
internal sealed class NativeOperatingRuleSourceSelection
{
    internal NativeOperatingRuleSourceSelection(string sourceId, IEnumerable<Guid> rulebookIds)
    {
        ArgumentNullException.ThrowIfNull(rulebookIds);
        SourceId = sourceId;
        RulebookIds = rulebookIds.ToImmutableArray();
        if (RulebookIds.Length > NativeOperatingRuleEvaluator.MaximumSelectedBooks)
            throw new InvalidDataException("operating_rule_selection_invalid");
    }

    internal string SourceId { get; }
    internal ImmutableArray<Guid> RulebookIds { get; }
}

/// <summary>
/// One thing a rule is evaluated for: its id, the scope it stands in, the facts rules read, and the
/// rulebooks selected for it. A context factory, when given, builds the facts at evaluation time.
/// </summary>
internal sealed class NativeOperatingRuleTarget
{
    private readonly Func<NativeRuleExpressionContext>? contextFactory;

    internal NativeOperatingRuleTarget(
        Guid targetId,
        NativeRuleScope scope,
        NativeRuleExpressionContext context,
        IEnumerable<NativeOperatingRuleSourceSelection> selections,
        Func<NativeRuleExpressionContext>? contextFactory = null)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(selections);
        TargetId = targetId;
        Scope = scope;
        Context = context;
        Selections = selections.ToImmutableArray();
        if (Selections.Length > NativeOperatingRuleEvaluator.MaximumSelections || Selections.Any(row => row is null))
            throw new InvalidDataException("operating_rule_selection_invalid");
        this.contextFactory = contextFactory;
    }

    internal Guid TargetId { get; }
    internal NativeRuleScope Scope { get; }
    internal NativeRuleExpressionContext Context { get; }
    internal ImmutableArray<NativeOperatingRuleSourceSelection> Selections { get; }

    /// <summary>
    /// Throws InvalidDataException when the facts cannot be built.
    /// </summary>
    internal NativeRuleExpressionContext BindContext() =>
        contextFactory is null
            ? Context ?? throw new InvalidDataException("operating_rule_context_invalid")
            : contextFactory() ?? throw new InvalidDataException("operating_rule_context_invalid");
}

/// <summary>
/// An effects evaluation together with each rule's own outcome, in evaluation order.
/// </summary>
internal sealed record NativeOperatingRuleOutcomes(
    NativeOperatingRuleMatchDecision Decision,
    ImmutableArray<NativeOperatingRuleOutcome> Rules);
