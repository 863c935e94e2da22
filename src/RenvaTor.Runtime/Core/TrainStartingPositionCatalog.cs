using System.Linq;

namespace RenvaTor.Runtime.Core;

// ========================================================================
// The starting-position catalog: the decoded position rows plus the skipped
// list and the present flag.
// ========================================================================

internal sealed record TrainStartingPositionCatalog(
    System.Collections.Immutable.ImmutableArray<TrainStartingPosition> Rows,
    System.Collections.Immutable.ImmutableArray<string> Skipped,
    bool Present
)
{
    /// <summary>
    /// No rows and nothing skipped — the default until the catalog is loaded.
    /// </summary>
    internal static TrainStartingPositionCatalog Absent { get; } =
        new(System.Collections.Immutable.ImmutableArray<TrainStartingPosition>.Empty,
            System.Collections.Immutable.ImmutableArray<string>.Empty,
            false);

    /// <summary>
    /// The import provenance: the newest row (max ImportedAt, then the
    /// ordinal-smallest SourceFileName among ties) gives the file name and
    /// import time. An empty catalog carries no provenance.
    /// </summary>
    internal (string FileName, System.DateTimeOffset? At) Import =>
        !Rows.IsDefaultOrEmpty
            ? Rows.OrderByDescending(row => row.ImportedAt)
                  .ThenBy(row => row.SourceFileName, System.StringComparer.Ordinal)
                  .Select(row => (row.SourceFileName, (System.DateTimeOffset?)row.ImportedAt))
                  .First()
            : (null, null);
}
