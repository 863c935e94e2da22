using NorraTia.RenvaTor.Abstractions.Presentation;

namespace NorraTia.App.Services;

/// <summary>One inventory row for the read-only roster.
/// <para>NeedsReview is the presentation review that came with the row:
/// null when none was supplied, otherwise the entries as given.</para>
/// </summary>
public sealed record RosterItem(
    Guid? Id,
    string Name,
    string RoadName,
    string RoadNumber,
    int DccAddress,
    string RollingStockType,
    string Scale,
    string DecoderFamily,
    string DecoderModel,
    decimal OdometerMiles,
    bool HasSpeedProfile,
    bool HasPhoto,
    Guid? ActiveConsistId,
    IReadOnlyList<PresentationReviewEntry>? NeedsReview = null)
{
    /// <summary>
    /// True whenever an id is set, whether or not that consist is present or active.
    /// </summary>
    public bool InConsist => ActiveConsistId is not null;

    /// <summary>The presentation review on the line, never null.</summary>
    public IReadOnlyList<PresentationReviewEntry> Review => NeedsReview ?? PresentationReviewEntry.None;

    /// <summary>True when the line carries any presentation review.</summary>
    public bool NeedsAttention => Review.Count > 0;

    /// <summary>True when at least one review entry blocks operation.</summary>
    public bool BlocksOperation => Review.Any(static entry => entry.BlocksOperation);

    /// <summary>A summary of the review entries.</summary>
    public string? ReviewSummary => PresentationReviewCopy.Summarize(NeedsReview);

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed item" : Name;
    /// <summary>
    /// An address of zero or below counts as having no DCC address.
    /// </summary>
    public bool HasDcc => DccAddress > 0;
    /// <summary>
    /// Only the family is checked; a model without a family still reads as no decoder.
    /// </summary>
    public bool HasDecoder => !string.IsNullOrWhiteSpace(DecoderFamily);

    /// <summary>
    /// Both parts blank falls back to DisplayName; a blank number alone gives just the road name,
    /// as in "Santa Fe"; otherwise road and number are joined by a space, as in "Santa Fe 2926".
    /// </summary>
    public string RoadLabel => string.IsNullOrWhiteSpace(RoadName) && string.IsNullOrWhiteSpace(RoadNumber)
        ? DisplayName
        : string.IsNullOrWhiteSpace(RoadNumber) ? RoadName : $"{RoadName} {RoadNumber}";
}

/// <summary>A consist (or a whole lash-up). NeedsReview follows the
/// RosterItem contract.</summary>
public sealed record RosterConsist(
    Guid? Id,
    string Name,
    int? ConsistAddress,
    string ConsistType,
    bool IsActive,
    Guid? LeadLocomotiveId,
    IReadOnlyList<RosterConsistMember> Members,
    IReadOnlyList<PresentationReviewEntry>? NeedsReview = null)
{
    public int MemberCount => Members.Count;

    /// <summary>True when the review reports an unparseable member, so the
    /// member list may be incomplete.</summary>
    public bool MemberCountIsApproximate => Review.Any(static entry =>
        string.Equals(entry.Reason, "local_package_presentation_member_unparseable", StringComparison.Ordinal));

    /// <summary>The count with its proof status: "3 units", or "at least 3
    /// units" when a member could not be read. MemberCount stays the raw
    /// count.</summary>
    public string MemberCountLabel
    {
        get
        {
            // Only exactly one member takes the singular; zero reads "0 units".
            var count = MemberCount == 1 ? "1 unit" : $"{MemberCount} units";
            // With three members and an unparseable-member entry this reads "at least 3 units"; an
            // empty member list still reads "at least 0 units".
            return MemberCountIsApproximate ? $"at least {count}" : count;
        }
    }

    /// <summary>The presentation review on the row, never null.</summary>
    public IReadOnlyList<PresentationReviewEntry> Review => NeedsReview ?? PresentationReviewEntry.None;

    public bool NeedsAttention => Review.Count > 0;
    public bool BlocksOperation => Review.Any(static entry => entry.BlocksOperation);
    /// <summary>
    /// Passes the raw NeedsReview rather than Review, so Summarize receives null when no review was
    /// supplied.
    /// </summary>
    public string? ReviewSummary => PresentationReviewCopy.Summarize(NeedsReview);

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed row" : Name;
}

/// <summary>A cap that actually applied. Carries both the kept and the
/// available counts so the list can say "Showing the first 50 of 512
/// item(s)."</summary>
public sealed record RosterTruncation(int Kept, int Available)
{
    public string Description => $"Showing the first {Kept} of {Available} item(s).";
}
