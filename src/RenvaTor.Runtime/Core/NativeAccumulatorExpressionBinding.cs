using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Current-state-only lookup result. The retained source identity is unconditional because an
/// actual miss or contradiction still belongs to the source that produced it. A found contribution
/// is meaningful only with matching native owner, epoch, revision, digest, and reset generation.
/// </summary>
internal readonly partial struct NativeAccumulatorExpressionLookup
{
    /// <summary>The exhaustive three-way close.</summary>
    internal NativeAccumulatorExpressionLookupKind Kind { get; }

    /// <summary>The exact active row; always null for Missing and Ambiguous.</summary>
    internal NativeAccumulatorRow? Row { get; }

    /// <summary>Native scalar contribution for a current value.</summary>
    internal decimal? Value { get; }

    /// <summary>The current/lower durable seed root, including absent-source.</summary>
    internal string? SourceSha256 { get; }

    /// <summary>Ephemeral owner named by, or guarding, a current value.</summary>
    internal Guid? OwnerEpoch { get; }

    /// <summary>CAS revision named by, or guarding, a current value.</summary>
    internal long? Revision { get; }

    /// <summary>
    /// Missing and Ambiguous never carry a row; Found rejects a null row, keeping Row null exactly
    /// when Kind is not Found.
    /// </summary>
    internal static NativeAccumulatorExpressionLookup Missing(
        string? digest,
        NativeAccumulatorSnapshot? current = null) =>
        new(NativeAccumulatorExpressionLookupKind.Missing, null, digest, current);

    internal static NativeAccumulatorExpressionLookup Found(
        NativeAccumulatorRow row,
        string? digest,
        NativeAccumulatorSnapshot? current = null) =>
        new(
            NativeAccumulatorExpressionLookupKind.Found,
            row ?? throw new ArgumentNullException(nameof(row)),
            digest,
            current);

    internal static NativeAccumulatorExpressionLookup Ambiguous(
        string? digest,
        NativeAccumulatorSnapshot? current = null) =>
        new(NativeAccumulatorExpressionLookupKind.Ambiguous, null, digest, current);
}

/// <summary>
/// Immutable, source-root-retaining O(1) lookup by complete native coordinate. Target equality is
/// the compiled fixed-address token's ordinal address/type/unit/decimal semantics; loader aliases
/// are omitted and exact duplicate coordinates form a distinct Ambiguous answer.
/// </summary>
internal sealed class NativeAccumulatorExpressionSource
{
    private readonly FrozenDictionary<string, NativeAccumulatorRow> byAddress;
    private readonly FrozenSet<string> ambiguous;

    internal bool SourcePresent { get; }

    internal string SourceSha256 { get; }

    /// <summary>
    /// The absent source has an empty digest and no rows, so every lookup against it is Missing
    /// with a null digest.
    /// </summary>
    internal static NativeAccumulatorExpressionSource Absent { get; } =
        new(false, "", FrozenDictionary<string, NativeAccumulatorRow>.Empty, FrozenSet<string>.Empty);

    private NativeAccumulatorExpressionSource(
        bool present,
        string digest,
        FrozenDictionary<string, NativeAccumulatorRow> byAddress,
        FrozenSet<string> ambiguous)
    {
        SourcePresent = present;
        SourceSha256 = digest;
        this.byAddress = byAddress;
        this.ambiguous = ambiguous;
    }

    internal static NativeAccumulatorExpressionSource From(NativeAccumulatorCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (!catalog.SourcePresent)
        {
            return Absent;
        }

        // A present source with no rows still keeps its digest, so misses stay attributable to
        // that source.
        if (catalog.Rows.IsDefaultOrEmpty)
        {
            return new(true, catalog.SourceSha256, FrozenDictionary<string, NativeAccumulatorRow>.Empty, FrozenSet<string>.Empty);
        }

        var byAddress = new Dictionary<string, NativeAccumulatorRow>(catalog.Rows.Length, StringComparer.Ordinal);
        HashSet<string>? ambiguous = null;
        foreach (var row in catalog.Rows)
        {
            var address = AddressOf(row.Address);
            // Once an address is ambiguous, a third or later duplicate is skipped so it cannot be
            // re-added as a unique row.
            if (ambiguous?.Contains(address) == true)
            {
                continue;
            }

            // On the second occurrence the first row is removed, so an address ends up either in
            // byAddress or in ambiguous, never both. Example: rows A, A, B give byAddress {B} and
            // ambiguous {A}.
            if (!byAddress.TryAdd(address, row))
            {
                // No longer row order. The fixed-width token admits exactly one answer; duplicate
                // semantic targets are poison, not a tie to resolve by an authored ordering rule.
                byAddress.Remove(address);
                ambiguous ??= new(StringComparer.Ordinal);
                ambiguous.Add(address);
            }
        }

        return new(
            true,
            catalog.SourceSha256,
            byAddress.ToFrozenDictionary(StringComparer.Ordinal),
            ambiguous is null ? FrozenSet<string>.Empty : ambiguous.ToFrozenSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Resolve a compiled/wire coordinate token. Current state is a deliberately post-coordinate
    /// byproduct: its token never substitutes for address/unit/decimal target semantics.
    /// </summary>
    internal NativeAccumulatorExpressionLookup Lookup(string address, NativeAccumulatorSnapshot? current = null)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The digest is null for an absent source, whatever SourceSha256 holds.
        var digest = SourcePresent ? SourceSha256 : null;
        if (ambiguous.Contains(address))
        {
            return NativeAccumulatorExpressionLookup.Ambiguous(digest, current);
        }

        if (!byAddress.TryGetValue(address, out var row))
        {
            return NativeAccumulatorExpressionLookup.Missing(digest, current);
        }

        // Without a snapshot the catalog row is returned; with one, the current row for the same
        // key replaces it.
        if (current is null)
        {
            return NativeAccumulatorExpressionLookup.Found(row, digest);
        }

        // A catalog seed may lag or lead the current owner. A seed hit with no current row is not
        // evidence that zero rows were recorded; missing current state fails to Missing, never 0.
        return current.TryGet(row.Address, out NativeAccumulatorRow currentRow)
            ? NativeAccumulatorExpressionLookup.Found(currentRow, digest, current)
            : NativeAccumulatorExpressionLookup.Missing(digest, current);
    }

    internal static string AddressOf(NativeAccumulatorKey key) => NativeAccumulatorAddress.AddressOf(key);
}
