/*
 * Checks industry spot requests and returned catalog snapshots locally before they are sent or
 * accepted. A save request is reduced to its read fields with ReadRequest, so both request kinds
 * share one set of id and revision rules. ValidSnapshot ties a catalog to the account, the mounted
 * files and the selected layout, and checks site and spot shapes. It also requires the flat spot
 * list to agree with the spots nested in sites. Matches then binds a valid snapshot to its
 * request, and lets a save advance both revisions by exactly one.
 */
using System.Linq;

namespace RenvaTor.Presentation.Accounts;

// Locally validated share of the industry spot contract. A suspended layout
// remains visible, but editing stays closed while it is suspended.
public static class IndustrySpotsValidation
{
    /// <summary>
    /// Both ids must be set and both expected revisions must be at least 1, so a default request
    /// fails.
    /// </summary>
    public static bool ValidRequest(RenvaTor.Runtime.Contracts.ReadIndustrySpotsRequest request) =>
        request is not null
            && request.MountId != System.Guid.Empty
            && request.LayoutId != System.Guid.Empty
            && request.ExpectedCatalogRevision > 0
            && request.ExpectedDefinitionRevision > 0;

    public static bool ValidRequest(RenvaTor.Runtime.Contracts.SaveIndustrySpotRequest request)
    {
        // Ids and revisions are checked once, through the read form of the save request.
        if (request is null || !ValidRequest(ReadRequest(request))) return false;
        // A save takes exactly one form: a removal with a non-empty RemoveSpotId and no Spot, or
        // an upsert with a valid Spot and no RemoveSpotId. Setting both, or neither, fails.
        return request.Spot is null
            ? request.RemoveSpotId is System.Guid id && id != System.Guid.Empty
            : request.RemoveSpotId is null && ValidSpot(request.Spot);
    }

    public static RenvaTor.Runtime.Contracts.ReadIndustrySpotsRequest ReadRequest(
        RenvaTor.Runtime.Contracts.SaveIndustrySpotRequest request) =>
            new(request.MountId, request.LayoutId,
                request.ExpectedCatalogRevision, request.ExpectedDefinitionRevision);
    /// <summary>
    /// Null and empty fail, and so does surrounding whitespace: " Yard" is rejected because Trim
    /// changes it.
    /// </summary>
    public static bool Label(string? text, int maximum) =>
        !string.IsNullOrEmpty(text) && text.Length <= maximum && text == text.Trim() &&
        !text.Any(char.IsControl);

    public static bool ValidSpot(RenvaTor.Runtime.Contracts.IndustrySpotDefinition? spot)
    {
        // Positions are millimetres with FromMm below ToMm, so 0 to 12000 passes and 500 to 500
        // fails. Car types must be at most 64 labels that are distinct under ordinal comparison.
        // Cycle counts must satisfy 0 <= MinimumCycles <= MaximumCycles <= 365.
        bool valid = spot is not null
            && spot.SpotId != System.Guid.Empty
            && spot.IndustryNodeId != System.Guid.Empty
            && spot.EdgeId != System.Guid.Empty
            && Label(spot.Name, 120)
            && double.IsFinite(spot.FromMm)
            && double.IsFinite(spot.ToMm)
            && spot.FromMm >= 0
            && spot.ToMm > spot.FromMm
            && spot.ToMm <= 1_000_000
            && spot.CapacityCars is > 0 and <= 512
            && !spot.AcceptedCarTypes.IsDefault
            && spot.AcceptedCarTypes.Length <= 64
            && spot.AcceptedCarTypes.All(type => Label(type, 128))
            && spot.AcceptedCarTypes.Distinct(System.StringComparer.Ordinal).Count() ==
                spot.AcceptedCarTypes.Length
            && spot.Operation is "load" or "unload"
            && SimulationIndustryValidation.Commodity(spot.Commodity)
            && spot.MinimumCycles >= 0
            && spot.MaximumCycles <= 365
            && spot.MaximumCycles >= spot.MinimumCycles;
        return valid;
    }

    // JSON round-trip can reorder a set. Normalize only the set member, so the
    // saved durable catalog still must match every other unchanged field exactly.
    public static bool SameSpot(
        RenvaTor.Runtime.Contracts.IndustrySpotDefinition left,
        RenvaTor.Runtime.Contracts.IndustrySpotDefinition right)
    {
        // Copying right's car types into left lets record equality compare every other field. The
        // sorted ordinal comparison then accepts ["box","tank"] against ["tank","box"], but
        // rejects lists with different contents.
        var normalized = left with { AcceptedCarTypes = right.AcceptedCarTypes };
        return normalized == right &&
            left.AcceptedCarTypes.Order(System.StringComparer.Ordinal)
                .SequenceEqual(right.AcceptedCarTypes.Order(System.StringComparer.Ordinal));
    }

    // Record equality over the array members cannot prove a JSON round-trip. Compare
    // every supplied field and the exact supplied spot collection with the
    // normalized-set spot rule.
    public static bool SameSite(
        RenvaTor.Runtime.Contracts.SimulationIndustrySite left,
        RenvaTor.Runtime.Contracts.SimulationIndustrySite right) =>
            left with { Edges = right.Edges, Spots = right.Spots } == right &&
            left.Edges.SequenceEqual(right.Edges) &&
            left.Spots.Length == right.Spots.Length &&
            left.Spots.Zip(right.Spots).All(pair => SameSpot(pair.First, pair.Second));

    public static bool ValidSites(
        System.Collections.Immutable.ImmutableArray<
            RenvaTor.Runtime.Contracts.SimulationIndustrySite> sites)
    {
        // A default array, or more than 65536 sites, fails before any site is examined.
        if (sites.IsDefault || sites.Length > 65536) return false;
        var ids = new System.Collections.Generic.HashSet<System.Guid>();
        // This set spans all sites, so a spot id reused in another site fails. The final count
        // caps the spots across all sites at 1024.
        var spotIds = new System.Collections.Generic.HashSet<System.Guid>();
        // Each site needs a node id not seen before and edges with unique ids and positive finite
        // lengths. Every spot must belong to this node and end within its referenced edge, so a
        // spot reaching 6000 on a 5000 mm edge fails.
        return sites.All(site => site is not null &&
            site.NodeId != System.Guid.Empty && ids.Add(site.NodeId) &&
            Label(site.Name, 256) && !site.Edges.IsDefault && site.Edges.Length <= 65536 &&
            site.Edges.All(edge => edge is not null && edge.EdgeId != System.Guid.Empty &&
                Label(edge.Name, 512) && double.IsFinite(edge.LengthMm) && edge.LengthMm > 0) &&
            site.Edges.Select(edge => edge.EdgeId).Distinct().Count() == site.Edges.Length &&
            !site.Spots.IsDefault && site.Spots.Length <= 1024 &&
            site.Spots.All(spot => ValidSpot(spot) && spotIds.Add(spot.SpotId) &&
                spot.IndustryNodeId == site.NodeId && site.Edges.Any(edge =>
                    edge.EdgeId == spot.EdgeId && spot.ToMm <= edge.LengthMm)))
            && spotIds.Count <= 1024;
    }

    public static bool ValidSnapshot(
        RenvaTor.Runtime.Contracts.IndustrySpotsResult result)
    {
        var value = result.Catalog;
        // A missing catalog is acceptable only in a failed result.
        if (value is null) return !result.Success;
        var files = result.Files;
        // The catalog must come from a successful local result and name the same organization,
        // mount, layout and catalog revision as the files. The files must not be changing or
        // stopping.
        bool authority = result.Success
            && RenvaTor.Runtime.Contracts.UserAccountOperating.OperatesLocally(result.Account)
            && result.ErrorMessage is null
            && value.MountId != System.Guid.Empty
            && value.OrganizationId != System.Guid.Empty
            && value.LayoutId != System.Guid.Empty
            && value.OrganizationId == result.Account.AuthorizedOrganizationId
            && value.MountId == files.MountId
            && value.OrganizationId == files.OrganizationId
            && value.LayoutId == files.SelectedLayoutId
            && !files.IsChanging && !files.IsStopping
            && value.CatalogRevision > 0 && value.CatalogRevision == files.CatalogRevision
            && value.DefinitionRevision > 0
            && !files.Layouts.IsDefault;
        // Without authority no layout row is looked up, so the null row makes every shape check
        // fail.
        var layoutMatches = authority
            ? files.Layouts.FirstOrDefault(row => row.LayoutId == value.LayoutId)
            : null;
        // The selected layout row must agree on definition revision and name. An editable catalog
        // must carry no editing reason.
        bool shapes = layoutMatches is not null
            && layoutMatches.DefinitionRevision == value.DefinitionRevision
            && layoutMatches.Name == value.LayoutName
            && ValidSites(value.Sites)
            && !value.Spots.IsDefault && value.Spots.Length <= 1024
            && !value.Spots.Any(spot => !ValidSpot(spot))
            && value.Spots.Select(spot => spot.SpotId).Distinct().Count() == value.Spots.Length
            && !value.CarTypes.IsDefault
            && !value.CarTypes.Any(type => !Label(type, 128))
            && value.CarTypes.Distinct(System.StringComparer.Ordinal).Count() == value.CarTypes.Length
            && (!value.EditingAvailable || value.EditingReason is null);
        // A non-editable catalog is kept only for one of two known reasons. Any other reason, or
        // null, rejects it.
        bool suspendedAuthority = !value.EditingAvailable &&
            (value.EditingReason is "organization_session_active" or "package_layout_read_only");
        if (!shapes || (!value.EditingAvailable && !suspendedAuthority)) return false;
        // Equal counts, unique ids on both sides and a SameSpot match for each flat spot mean both
        // lists hold the same spots, in any order.
        var nested = value.Sites.SelectMany(site => site.Spots).ToArray();
        return nested.Length == value.Spots.Length && value.Spots.All(spot =>
            nested.Any(row => SameSpot(row, spot)));
    }
    public static bool Matches(
        RenvaTor.Runtime.Contracts.IndustrySpotsResult result,
        RenvaTor.Runtime.Contracts.ReadIndustrySpotsRequest request,
        RenvaTor.Runtime.Contracts.SaveIndustrySpotRequest? save = null)
    {
        if (!ValidSnapshot(result) || result.Catalog is not { } value ||
            value.MountId != request.MountId || value.LayoutId != request.LayoutId) return false;
        // A plain read needs exactly the expected revisions.
        bool same = value.CatalogRevision == request.ExpectedCatalogRevision &&
            value.DefinitionRevision == request.ExpectedDefinitionRevision;
        if (save is null) return same;
        // A save may return unchanged revisions or both advanced by exactly one: expecting 4 and 9
        // accepts 4/9 or 5/10 but not 5/9. A MaxValue expectation is refused before one is added.
        if (!same && (request.ExpectedCatalogRevision == long.MaxValue ||
                request.ExpectedDefinitionRevision == long.MaxValue ||
                value.CatalogRevision != request.ExpectedCatalogRevision + 1 ||
                value.DefinitionRevision != request.ExpectedDefinitionRevision + 1)) return false;
        // A removal is confirmed when no returned spot keeps the removed id. An upsert is
        // confirmed when some returned spot equals the saved one under SameSpot.
        return save.Spot is null
            ? value.Spots.All(row => !save.RemoveSpotId.HasValue ||
                row.SpotId != save.RemoveSpotId.Value)
            : value.Spots.Any(row => SameSpot(save.Spot, row));
    }
}
