/*
 * Two sealed records carry evidence of a native signal calculation: policy and source identities,
 * optional selected ids, and ordered lists of expression outcomes, where each outcome holds its
 * own ordered list of reads. Both replace record equality because ImmutableArray's own equality
 * compares the underlying array reference; here arrays are compared element by element, in order,
 * and a default array counts as equal to an empty one. GetHashCode mirrors Equals in both records.
 * Strings are hashed ordinally, matching ==, and an empty or default array adds a single 0, so
 * records that compare equal also hash alike.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalCalculationEvidence(
    string SourceKind,
    string PolicyId,
    int PolicyVersion,
    string PolicySha256,
    string SourceSha256,
    string? SelectedCheckId,
    string? SelectedProgressionIdentity,
    string? SelectedSpeedClassId,
    ImmutableArray<NativeSignalExpressionOutcome> Outcomes,
    int OutcomeCount,
    bool OutcomesTruncated,
    ImmutableArray<NativeSignalExpressionOutcome> DecisiveOutcomes)
{
    /// <summary>
    /// This replaces the synthesized equality, so ==, != and Equals(object) all route here.
    /// </summary>
    public bool Equals(NativeSignalCalculationEvidence? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // OutcomeCount and OutcomesTruncated are compared as stored. Nothing here checks them
        // against Outcomes.Length.
        return SourceKind == other.SourceKind
            && PolicyId == other.PolicyId
            && PolicyVersion == other.PolicyVersion
            && PolicySha256 == other.PolicySha256
            && SourceSha256 == other.SourceSha256
            && SelectedCheckId == other.SelectedCheckId
            && SelectedProgressionIdentity == other.SelectedProgressionIdentity
            && SelectedSpeedClassId == other.SelectedSpeedClassId
            && OutcomeCount == other.OutcomeCount
            && OutcomesTruncated == other.OutcomesTruncated
            && SameOutcomes(Outcomes, other.Outcomes)
            && SameOutcomes(DecisiveOutcomes, other.DecisiveOutcomes);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SourceKind, StringComparer.Ordinal);
        hash.Add(PolicyId, StringComparer.Ordinal);
        hash.Add(PolicyVersion);
        hash.Add(PolicySha256, StringComparer.Ordinal);
        hash.Add(SourceSha256, StringComparer.Ordinal);
        hash.Add(SelectedCheckId, StringComparer.Ordinal);
        hash.Add(SelectedProgressionIdentity, StringComparer.Ordinal);
        hash.Add(SelectedSpeedClassId, StringComparer.Ordinal);
        hash.Add(OutcomeCount);
        hash.Add(OutcomesTruncated);
        // Each list is prefixed with its length and hashed in order, Outcomes before
        // DecisiveOutcomes, so moving an outcome from one list to the other normally changes the
        // hash.
        AddOutcomes(ref hash, Outcomes);
        AddOutcomes(ref hash, DecisiveOutcomes);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The comparison is order-sensitive, so [a, b] against [b, a] is false. IsDefault is checked
    /// before Length because Length throws on a default array. Default matches default or empty, so
    /// ImmutableArray.Empty and default(ImmutableArray) give equal records.
    /// </summary>
    private static bool SameOutcomes(
        ImmutableArray<NativeSignalExpressionOutcome> left,
        ImmutableArray<NativeSignalExpressionOutcome> right)
    {
        if (left.IsDefault)
        {
            return right.IsDefaultOrEmpty;
        }

        if (right.IsDefault)
        {
            return left.IsDefaultOrEmpty;
        }

        if (left.Length != right.Length)
        {
            return false;
        }

        for (var index = 0; index < left.Length; index++)
        {
            // != on the outcome record calls NativeSignalExpressionOutcome.Equals, so the
            // comparison nests into each outcome's reads.
            if (left[index] != right[index])
            {
                return false;
            }
        }

        return true;
    }

    private static void AddOutcomes(
        ref HashCode hash,
        ImmutableArray<NativeSignalExpressionOutcome> outcomes)
    {
        // Default and empty both add 0, matching SameOutcomes. A non-empty list adds its length,
        // which is at least 1, and then each element's hash.
        if (outcomes.IsDefaultOrEmpty)
        {
            hash.Add(0);
            return;
        }

        hash.Add(outcomes.Length);
        foreach (var outcome in outcomes)
        {
            hash.Add(outcome);
        }
    }
}

internal sealed record NativeSignalExpressionOutcome(
    string Identity,
    string Role,
    NativeRuleExpressionStatus Status,
    bool? BooleanValue,
    decimal? NumberValue,
    string? Reason,
    ImmutableArray<NativeRuleExpressionRead> Reads,
    int Work)
{
    public bool Equals(NativeSignalExpressionOutcome? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // NumberValue uses decimal equality, so 1.0m equals 1.00m. A null BooleanValue differs
        // from false.
        return Identity == other.Identity
            && Role == other.Role
            && Status == other.Status
            && BooleanValue == other.BooleanValue
            && NumberValue == other.NumberValue
            && Reason == other.Reason
            && Work == other.Work
            && SameReads(Reads, other.Reads);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Identity, StringComparer.Ordinal);
        hash.Add(Role, StringComparer.Ordinal);
        hash.Add(Status);
        hash.Add(BooleanValue);
        hash.Add(NumberValue);
        hash.Add(Reason, StringComparer.Ordinal);
        hash.Add(Work);
        // This uses the same rule as AddOutcomes, written inline for Reads, so it stays consistent
        // with SameReads.
        if (Reads.IsDefaultOrEmpty)
        {
            hash.Add(0);
        }
        else
        {
            hash.Add(Reads.Length);
            foreach (var read in Reads)
            {
                hash.Add(read);
            }
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// This mirrors SameOutcomes: default and empty count as equal, then the lengths must match and
    /// the elements must be pairwise equal in order.
    /// </summary>
    private static bool SameReads(
        ImmutableArray<NativeRuleExpressionRead> left,
        ImmutableArray<NativeRuleExpressionRead> right)
    {
        if (left.IsDefault)
        {
            return right.IsDefaultOrEmpty;
        }

        if (right.IsDefault)
        {
            return left.IsDefaultOrEmpty;
        }

        if (left.Length != right.Length)
        {
            return false;
        }

        for (var index = 0; index < left.Length; index++)
        {
            if (left[index] != right[index])
            {
                return false;
            }
        }

        return true;
    }
}
