/*
 * Checks hardware-learn data before it is used: a live learn snapshot with its candidates and
 * activity lines, unplaced objects, and a stored learn session with its candidates and review
 * counts. Each check returns false on the first rule that fails instead of throwing. The container
 * checks run the row checks over every element, so one bad row rejects the whole snapshot or
 * session. HardwareLearnProtocol supplies the allowed mode, kind, state and status tokens.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class HardwareLearnValidation
{
    public static bool ValidLearn(HardwareLearnSessionSnapshot? learn)
    {
        // Default immutable arrays are rejected before they are enumerated. A null LimitReason
        // passes, because the null-conditional gives null, which matches neither bound. Only the
        // last activity line is compared with the counter: lines ending at Sequence 7 with
        // ActivitySequence 5 fail.
        if (learn is null || !HardwareLearnProtocol.IsMode(learn.Mode) || learn.DurationSeconds is < 0 or > 600 ||
            learn.LimitReason?.Length is < 1 or > 64 || learn.ConnectionFilter.IsDefault ||
            learn.KindFilter.IsDefault || learn.SupportedKinds.IsDefault || learn.UnsupportedKinds.IsDefault ||
            !learn.KindFilter.All(HardwareLearnProtocol.IsKind) || learn.Candidates.IsDefault ||
            learn.Candidates.Length > 4096 || !learn.Candidates.All(ValidCandidate) ||
            learn.EventCount < 0 || learn.ActivitySequence < 0 || learn.ElapsedSeconds is < 0 or > 600 ||
            learn.Activity.IsDefault || learn.Activity.Length > 200 || !learn.Activity.All(ValidActivity) ||
            !learn.Activity.IsEmpty && learn.Activity[^1].Sequence > learn.ActivitySequence)
            return false;
        return true;
    }

    /// <summary>
    /// Sequence numbers start at 1, so 0 is rejected, and all three strings must be non-empty.
    /// </summary>
    public static bool ValidActivity(HardwareLearnActivityLine line) =>
        line.Sequence >= 1 && line.ConnectionId != Guid.Empty && line.ProtocolId.Length is > 0 and <= 50 &&
        HardwareLearnProtocol.IsKind(line.Kind) && line.ProtocolAddress.Length is > 0 and <= 255 &&
        line.Evidence.Length is > 0 and <= 200;

    /// <summary>
    /// Persistable must be true exactly when the address status is "resolved". The canonical
    /// address may be empty. Evidence needs 1 to 128 non-blank entries, and equal first and last
    /// observation times pass.
    /// </summary>
    public static bool ValidCandidate(HardwareLearnCandidateSnapshot row) =>
        row.ConnectionId != Guid.Empty && row.ProtocolId.Length is > 0 and <= 50 &&
        HardwareLearnProtocol.IsKind(row.Kind) && row.ProtocolAddress.Length is > 0 and <= 255 &&
        row.CanonicalAddress.Length <= 255 && HardwareLearnProtocol.IsAddressStatus(row.CanonicalAddressStatus) &&
        row.Persistable == (row.CanonicalAddressStatus == "resolved") && double.IsFinite(row.Confidence) &&
        row.Confidence is >= 0 and <= 1 && row.ObservationCount >= 1 &&
        row.LastObservedAt >= row.FirstObservedAt && !row.EvidenceSources.IsDefault && row.EvidenceSources.Length is > 0 and <= 128 &&
        row.EvidenceSources.All(value => !string.IsNullOrWhiteSpace(value) && value.Length <= 200);

    /// <summary>
    /// ProtocolAddress is numeric here and must be positive, while label and connection name may be
    /// empty.
    /// </summary>
    public static bool ValidUnplaced(HardwareLearnUnplacedObject row) =>
        row.TargetId != Guid.Empty && HardwareLearnProtocol.IsKind(row.Kind) && row.ProtocolAddress > 0 &&
        row.ProtocolId.Length is > 0 and <= 50 && row.CanonicalAddress.Length is > 0 and <= 255 &&
        row.Label.Length <= 255 && row.ConnectionName.Length <= 255 && row.Origin.Length is > 0 and <= 64;

    public static bool ValidStore(HardwareLearnStoreSession session)
    {
        // ExpiresAtUtc must be exactly StartedAtUtc plus DurationSeconds: 120 seconds from
        // 10:00:00 must expire at 10:02:00. The chained != requires EndedAtUtc to be set exactly
        // when State is not "Active". The stored counters must equal the counts taken from
        // Candidates, and the review totals must sum to the candidate count unless ReviewCounts is
        // empty.
        if (session.LearnSessionId == Guid.Empty || session.LayoutId == Guid.Empty ||
            !HardwareLearnProtocol.IsMode(session.Mode) || !HardwareLearnProtocol.IsSessionState(session.State) ||
            session.KindFilters.IsDefaultOrEmpty || !session.KindFilters.All(HardwareLearnProtocol.IsKind) ||
            session.ConfidenceThreshold is < 0 or > 1 || session.DurationSeconds is < 1 or > 600 ||
            session.ConnectionIds.IsDefaultOrEmpty || !session.ConnectionIds.All(id => id != Guid.Empty) ||
            session.ExpiresAtUtc - session.StartedAtUtc != TimeSpan.FromSeconds(session.DurationSeconds) ||
            session.State != "Active" != session.EndedAtUtc.HasValue || session.Candidates.IsDefault ||
            session.Candidates.Length > 4096 || session.CandidatesObserved != session.Candidates.Length ||
            session.CandidatesAccepted != session.Candidates.Count(row => row.State == "Accepted") ||
            !session.Candidates.All(ValidStoreCandidate) || session.ReviewCounts.IsDefault ||
            session.ReviewCounts.Length > 8 ||
            session.ReviewCounts.Select(row => row.Kind).Distinct(StringComparer.Ordinal).Count() !=
            session.ReviewCounts.Length ||
            !session.ReviewCounts.All(row => HardwareLearnProtocol.IsKind(row.Kind) && row.Total >= 0 &&
                row.NeedsReview >= 0 && row.Bound >= 0 && row.NeedsReview <= row.Total && row.Bound <= row.Total) ||
            !session.ReviewCounts.IsEmpty && session.ReviewCounts.Sum(row => row.Total) != session.Candidates.Length)
            return false;
        return true;
    }

    public static bool ValidStoreCandidate(HardwareLearnStoreCandidate row)
    {
        // AcceptedAsEntityId is present exactly when State is "Accepted", and when present it
        // cannot be Guid.Empty. A null CanonicalAddress or DisplayLabel is allowed.
        if (row.CandidateId == Guid.Empty || row.ConnectionId == Guid.Empty ||
            !HardwareLearnProtocol.IsKind(row.Kind) ||
            !HardwareLearnProtocol.IsCandidateState(row.State) || row.ProtocolId.Length is < 1 or > 50 ||
            row.ProtocolAddress.Length is < 1 or > 255 ||
            row.CanonicalAddress is not null && row.CanonicalAddress.Length > 255 ||
            row.DisplayLabel is not null && row.DisplayLabel.Length > 255 || row.Confidence is < 0 or > 1 ||
            row.ObservationCount < 1 || row.LastObservedAtUtc < row.FirstObservedAtUtc ||
            row.EvidenceSources.IsDefaultOrEmpty || row.EvidenceSources.Length is < 1 or > 128 ||
            (row.State == "Accepted") != row.AcceptedAsEntityId.HasValue ||
            row.AcceptedAsEntityId == Guid.Empty)
            return false;
        if (row.Suggested is not null && (!ValidOption(row.Suggested.TargetId, row.Suggested.Label,
                row.Suggested.CanonicalAddress) || row.Suggested.MatchReason.Length is < 1 or > 64))
            return false;
        // Alternatives may be empty but not default, and no two may share a TargetId.
        if (row.Alternatives.IsDefault || row.Alternatives.Length > 128 ||
            !row.Alternatives.All(option => ValidOption(option.TargetId, option.Label, option.CanonicalAddress)) ||
            row.Alternatives.Select(option => option.TargetId).Distinct().Count() != row.Alternatives.Length ||
            row.OpenQuestion is not null && row.OpenQuestion.Length is < 1 or > 64)
            return false;
        if (row.Bound is not null && row.Bound.TargetId == Guid.Empty ||
            row.Bound?.Label.Length is > 255)
            return false;
        // A bound target implies the candidate was accepted as that same entity.
        return row.Bound is not null ? row.State == "Accepted" && row.Bound.TargetId == row.AcceptedAsEntityId
            : true;
    }

    /// <summary>
    /// Used for both the suggestion and the alternatives. Empty labels and addresses pass, but the
    /// target id must be set.
    /// </summary>
    private static bool ValidOption(Guid targetId, string label, string canonicalAddress) =>
        targetId != Guid.Empty && label.Length <= 255 && canonicalAddress.Length <= 255;
}
