/*
 * Reads each catalog layout into its runtime definition, groups every layout's locomotives by id,
 * and tries to capture a speed binding for each occurrence. Each group becomes one source, ordered
 * by name with ordinal comparison and then by id. The inventory carries the catalog's revision,
 * and a default libraries array becomes empty.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Builds the speed profile inventory from the layouts of one design catalog revision.
/// </summary>
internal static class OrganizationLocomotiveSpeedInventoryReader
{
    internal const string AmbiguousSource = "native_speed_profile_source_ambiguous";

    /// <summary>
    /// Every locomotive of every layout's roster becomes one source. A locomotive whose binding
    /// cannot be captured keeps the capture's refusal as its unavailable reason; one that several
    /// layouts bind differently has no binding and is reported ambiguous.
    /// </summary>
    internal static OrganizationLocomotiveSpeedInventory Build(
        Guid mountId,
        Guid organizationId,
        OrganizationDesignCatalog catalog,
        ImmutableArray<NativeLocomotiveSpeedLibrary> libraries)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (mountId == Guid.Empty || organizationId == Guid.Empty || catalog.OrganizationId != organizationId)
            throw new InvalidDataException("organization_scope_mismatch");
        // Keyed by locomotive id. Each list holds one row per occurrence, in catalog layout order,
        // with either a binding or a refusal message.
        var found = new Dictionary<Guid, List<(RuntimeRollingStock Stock, NativeLocomotiveSpeedBinding? Binding, string? Reason)>>();
        foreach (OrganizationLayoutDesign layout in catalog.Layouts.IsDefault ? [] : catalog.Layouts)
        {
            // A failure here is not caught, so it aborts the whole build. Only refusals from
            // Capture are turned into reasons.
            LayoutRuntimeDefinition definition = OrganizationRuntimeDefinitionReader.Read(layout, organizationId, layout.LayoutId);
            RuntimeRosterDefinition roster = definition.Roster;
            foreach (RuntimeRollingStock stock in roster.Inventory.IsDefault ? [] : roster.Inventory)
            {
                // Null entries, non-locomotives and empty ids are skipped, so they never become
                // sources.
                if (stock is null || !stock.IsLocomotive || stock.Id == Guid.Empty) continue;
                NativeLocomotiveSpeedBinding? binding = null;
                string? reason = null;
                try
                {
                    binding = NativeLocomotiveSpeedBinding.Capture(stock, roster.DecoderCatalog);
                }
                catch (InvalidDataException refused)
                {
                    // Only InvalidDataException counts as a refusal. Any other exception
                    // propagates.
                    reason = refused.Message;
                }
                // A list is created together with its first row, so every list read below has at
                // least one element.
                if (!found.TryGetValue(stock.Id, out var rows)) found[stock.Id] = rows = [];
                rows.Add((stock, binding, reason));
            }
        }
        var sources = found.Select(entry =>
        {
            // Name and scale come from the first occurrence. Scale is kept only if finite and
            // positive: 87 stays, while 0 or NaN becomes null.
            var first = entry.Value[0];
            double? scale = double.IsFinite(first.Stock.ScaleRatio) && first.Stock.ScaleRatio > 0 ? first.Stock.ScaleRatio : null;
            // Stock is never null in a stored row, so this pattern only tests whether some
            // occurrence lacks a binding. That row's message is used, or the generic unavailable
            // reason if it has none.
            if (entry.Value.FirstOrDefault(row => row.Binding is null || row.Reason is not null) is { Stock: not null } refused)
                return new OrganizationLocomotiveSpeedSource(entry.Key, first.Stock.Name, scale, null, refused.Reason ?? "native_speed_profile_source_unavailable");
            // This is reached only when every row has a binding, so the forced dereferences hold.
            // One differing occurrence makes the locomotive ambiguous and leaves it without a
            // binding.
            if (entry.Value.Any(row => !row.Binding!.Matches(first.Binding!)))
                return new OrganizationLocomotiveSpeedSource(entry.Key, first.Stock.Name, scale, null, AmbiguousSource);
            return new OrganizationLocomotiveSpeedSource(entry.Key, first.Stock.Name, scale, first.Binding, null);
        })
            .OrderBy(row => row.Name, StringComparer.Ordinal)
            .ThenBy(row => row.LocomotiveId)
            .ToImmutableArray();
        return new OrganizationLocomotiveSpeedInventory(
            mountId, organizationId, catalog.Revision, sources,
            libraries.IsDefault ? ImmutableArray<NativeLocomotiveSpeedLibrary>.Empty : libraries);
    }
}
