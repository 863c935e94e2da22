namespace NorraTia.RenvaTor.Abstractions.Presentation;

/// <summary>
/// One entry of a record's needs-review list: the reason, the field it concerns, the ids it names,
/// and whether it blocks operation until reviewed.
/// </summary>
public sealed record PresentationReviewEntry(string Reason, string Field, IReadOnlyList<Guid> Ids, bool BlocksOperation)
{
    /// <summary>The empty list, for a record nothing flags.</summary>
    public static IReadOnlyList<PresentationReviewEntry> None { get; } = Array.Empty<PresentationReviewEntry>();
}
