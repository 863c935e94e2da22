/*
 * Immutable record for one review finding: its reason, field, affected ids and whether it blocks
 * the operation.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudReviewEntry(string Reason, string Field, System.Collections.Immutable.ImmutableArray<Guid> Ids, bool BlocksOperation)
{
    /// <summary>
    /// The constructor turns a default array into Empty, so reading Length or enumerating does not
    /// throw.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<Guid> Ids { get; init; } = Ids.IsDefault ? System.Collections.Immutable.ImmutableArray<Guid>.Empty : Ids;
}
