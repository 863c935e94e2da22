/*
 * Combines an embedded product rulebook source with an optional imported catalog and, for a given
 * date, picks the source that should answer for the product book and for any other imported books.
 * Dates decide whether the imported copy of the product book has been adopted through an effective
 * binding. A separate reader checks the restricted block "features" list from configuration JSON,
 * and two records carry movement evaluation results and evidence.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeProductRuleSources
{
    internal const string AdditionalSourceId="imported";
    internal const string CanonicalSourceId="imported-product";
    private readonly NativeOperatingRuleSource embedded;
    private readonly NativeRulebookCatalog? imported; private readonly Guid book;
    internal string? Refusal{get;} internal ImmutableArray<NativeOperatingRuleSource> Sources{get;} internal ImmutableArray<NativeRule> AdditionalDeclaredRules{get;}
    /// <summary>
    /// The embedded source must hold exactly one rulebook, and it must be a product book. When the
    /// imported catalog also carries that book, the embedded overlay overrides are dropped. Refusal
    /// is set only when a catalog was imported.
    /// </summary>
    private NativeProductRuleSources(NativeRulebookCatalog? imported,NativeOperatingRuleSource embedded)
    { this.imported=imported;book=embedded.Catalog.Rulebooks.Single().Id; if(!NativeProductRuleManifest.IsProductBook(book))throw new InvalidDataException("product_rule_source_identity_invalid");
        if(imported!=null&&imported.Rulebooks.Any(row=>row.Id==book)&&!embedded.OverlayOverrides.IsEmpty) embedded=new NativeOperatingRuleSource(embedded.Id,embedded.Catalog,null);
        this.embedded=embedded;Refusal=imported==null?null:NativeProductRuleManifest.Validate(imported);
        if(imported==null){Sources=[embedded];AdditionalDeclaredRules=[];return;}
        // With an import there are three sources, in order: the embedded one, the "imported"
        // source built with a null book and Include true, and the canonical source built with the
        // product book and Include false.
        var additional=new NativeOperatingRuleSource(AdditionalSourceId,imported,null,new(null,Include:true)); Sources=[embedded,additional,new(CanonicalSourceId,imported,null,new(book,Include:false))];
        AdditionalDeclaredRules=imported.DeclaredRules.Where(additional.Includes).ToImmutableArray();
    }
    internal static NativeProductRuleSources Bind(NativeRulebookCatalog? imported,NativeOperatingRuleSource embedded)=>new(imported,embedded);
    /// <summary>
    /// Adoption needs two things: the imported catalog must contain the product book, and a binding
    /// in the imported layout must be effective on the date. Without an import the result is false.
    /// </summary>
    internal bool CanonicalAdopted(DateOnly date)=>imported!=null&&imported.Rulebooks.Any(row=>row.Id==book)&&imported.Bindings.Any(row=>row.SystemRulebookId==book&&row.LayoutId==imported.LayoutId&&NativeRuleScopeResolver.Effective(date,row.EffectiveFrom,row.EffectiveTo,false));
    internal NativeRulebookCatalog ProductCatalog(DateOnly date)=>CanonicalAdopted(date)?imported!:embedded.Catalog;
    internal NativeOperatingRuleSourceSelection SelectProduct(DateOnly date)=>new(CanonicalAdopted(date)?CanonicalSourceId:embedded.Id,[book]);
    internal string ProductEdition(DateOnly date)=>ProductCatalog(date).Rulebooks.Single(row=>row.Id==book).Edition;
    internal bool ProductCarries(DateOnly date,string trigger)=>NativeProductBookEditions.Embedded.Carries(book,ProductEdition(date),trigger);
    /// <summary>
    /// When the adopted edition does not carry the trigger, the embedded source is chosen instead.
    /// For example, an imported edition lacking trigger "x" yields the embedded id for "x", while
    /// other triggers still use the canonical source.
    /// </summary>
    internal NativeOperatingRuleSourceSelection SelectProduct(DateOnly date,string trigger)=>CanonicalAdopted(date)&&!ProductCarries(date,trigger)?new(embedded.Id,[book]):SelectProduct(date);
    /// <summary>
    /// A null books argument keeps every non-product book. An empty sequence keeps none, because
    /// the empty set matches no binding. Ids bound more than once appear only once.
    /// </summary>
    internal NativeOperatingRuleSourceSelection? SelectAdditional(DateOnly date,IEnumerable<Guid>? books=null){if(imported==null)return null;var selected=books==null?null:books.ToHashSet();return new(AdditionalSourceId,imported.Bindings.Where(row=>row.LayoutId==imported.LayoutId&&!NativeProductRuleManifest.IsProductBook(row.SystemRulebookId)&&(selected==null||selected.Contains(row.SystemRulebookId))&&NativeRuleScopeResolver.Effective(date,row.EffectiveFrom,row.EffectiveTo,false)).Select(row=>row.SystemRulebookId).Distinct());}
    /// <summary>
    /// The product selection always comes first, and the additional one follows only when a catalog
    /// was imported.
    /// </summary>
    internal ImmutableArray<NativeOperatingRuleSourceSelection> Select(DateOnly date){var additional=SelectAdditional(date);return additional==null?[SelectProduct(date)]:[SelectProduct(date),additional];}
}

internal static class NativeRestrictedBlockFeatures
{
    /// <summary>
    /// Blank input or an absent or null "features" property gives null. Every other fault, JSON
    /// parse errors included, throws the same InvalidDataException.
    /// </summary>
    internal static ImmutableArray<string>? Read(string? configJson)
    {
        if(string.IsNullOrWhiteSpace(configJson))return null;
        try{
        using var document=JsonDocument.Parse(configJson);var root=document.RootElement;
        if(root.ValueKind!=JsonValueKind.Object)throw Invalid();var governed=BlockGovernedConfiguration.Root(root)??throw Invalid();var property=Property(governed,"features");if(property==null||property.Value.ValueKind==JsonValueKind.Null)return null;
        var array=property.Value;if(array.ValueKind!=JsonValueKind.Array||array.GetArrayLength()>64)throw Invalid();
        var builder=ImmutableArray.CreateBuilder<string>();var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(var element in array.EnumerateArray())
        {
            // Each entry must be a string of 1 to 128 characters with no leading or trailing
            // whitespace and no control characters. Repeats are rejected by ordinal comparison, so
            // "A" and "a" are both allowed.
            if(element.ValueKind!=JsonValueKind.String||element.GetString() is not {Length:>0 and <=128} value||value!=value.Trim()||value.Any(char.IsControl)||!seen.Add(value))throw Invalid();
            builder.Add(value);
        }
        return builder.ToImmutable();
        }catch(JsonException){throw Invalid();}
    }
    private static JsonElement? Property(JsonElement parent,string name)
    {
        // The name is matched case-insensitively, so "Features" and "features" in one object count
        // as a duplicate and are rejected.
        var properties=parent.EnumerateObject().Where(p=>string.Equals(p.Name,name,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(properties.Length>1)throw Invalid();return properties.Length==0?null:properties[0].Value;
    }
    private static InvalidDataException Invalid()=>new("restricted_speed_block_features_invalid");
}

internal sealed record NativeRestrictedMovementEvaluation(
    bool Permitted,
    string Reason,
    int? MaximumStep,
    decimal? MaximumSpeedMph,
    ImmutableArray<string> MissingObligations,
    string PassagePermission);

/// <summary>
/// Every field defaults to null, so a caller sets only the evidence it has.
/// </summary>
internal sealed record NativeRestrictedMovementEvidence(
    bool? StopCompleted=null,double? RemainingVisibleDistanceMm=null,double? ProjectedStoppingDistanceMm=null,
    double? AvailableStoppingDistanceMm=null,string? ActualPurpose=null,bool? NextSignalKnown=null,
    bool? PzbEvidencePresent=null,bool? PassageEnvelopeAvailable=null,bool? MainlineAuthorityRequested=null,
    bool? DesignatedTargetKnown=null,bool? ExpectedNextSignalPermitsPassage=null);
