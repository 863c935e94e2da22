/*
 * Apply turns one host effect request into accumulator mutations and commits them against a single
 * owner, returning "refused" with a reason code at the first failed check. The constructor
 * requires catalog, owner capture and expression index to agree on source presence and digest,
 * then pins the owner's epoch, organization, layout and seed digest. Each Apply re-captures the
 * owner and compares it with that pin. It then checks the request's observation fields, resolves
 * operands through the index, prepares the batch, confirms the preparation rests on the captured
 * revision and epoch, and consults authorize and preflight before Commit.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Binds one host-issued automation effect request across the selected catalog, current owner,
/// current observation, and future-key authorization. All same-request basis checks are exhausted
/// before the host may spend its one use; a failed owner compare consumes nothing.
/// </summary>
internal sealed class NativeAccumulatorEffectBinding
{
    internal const string CatalogIdentityReason = "accumulator_catalog_identity_mismatch";
    internal const string TargetUnknownReason = "automation_effect_target_unknown";
    internal const string TargetAmbiguousReason = "automation_effect_target_ambiguous";
    internal const string AuthorizationRefusedReason = "automation_effect_authorization_refused";
    internal const string ObservationMismatchReason = "automation_effect_observation_mismatch";
    internal const string ObservationStaleReason = "automation_effect_observation_stale";
    internal const string DerivedWithoutObservationReason = "automation_effect_derived_without_observation";
    internal const string PredecessorMismatchReason = "automation_effect_predecessor_mismatch";
    internal const string StaleReason = "accumulator_stale";
    internal const string ForeignOwnerReason = "accumulator_foreign_owner";
    internal const string ConsumedReason = "accumulator_consumed";
    internal const string RetiredReason = "accumulator_owner_retired";
    internal const string InvalidReason = "automation_tree_effect_invalid";
    /// <summary>
    /// Upper bound on operands per request; a default, empty or 257-operand array is refused with
    /// InvalidReason before the owner is even captured.
    /// </summary>
    private const int MaximumBatchOperands = 256;

    private readonly NativeAccumulatorCatalog catalog;
    private readonly NativeAccumulatorState owner;
    private readonly NativeAccumulatorExpressionSource index;
    private readonly Func<NativeAccumulatorEffectAuthorization, bool> authorize;
    /// <summary>
    /// Identity pinned from the construction-time capture; MatchesCapture compares each later
    /// capture against these four values, so Apply refuses once the owner's epoch, organization,
    /// layout or seed digest differs.
    /// </summary>
    private readonly Guid ownerEpoch;
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    private readonly string seedSourceSha256;

    internal NativeAccumulatorEffectBinding(
        NativeAccumulatorCatalog catalog,
        NativeAccumulatorState owner,
        NativeAccumulatorExpressionSource index,
        Func<NativeAccumulatorEffectAuthorization, bool> authorize)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(authorize);

        // One capture feeds both the consistency check and the pinned fields, so the pinned values
        // come from the same snapshot that was checked.
        var capture = owner.Capture();
        // Presence flags must be equal and digests equal ordinally, e.g. a present catalog paired
        // with the Absent index (SourcePresent false) throws with CatalogIdentityReason.
        if (catalog.SourcePresent != capture.SourcePresent ||
            index.SourcePresent != catalog.SourcePresent ||
            !string.Equals(capture.SeedSourceSha256, catalog.SourceSha256, StringComparison.Ordinal) ||
            !string.Equals(index.SourceSha256, catalog.SourceSha256, StringComparison.Ordinal))
        {
            throw Invalid(CatalogIdentityReason);
        }

        this.catalog = catalog;
        this.owner = owner;
        this.index = index;
        this.authorize = authorize;
        ownerEpoch = capture.OwnerEpoch;
        organizationId = capture.OrganizationId;
        layoutId = capture.LayoutId;
        // After the check above this equals the capture's SeedSourceSha256 as well as the index
        // digest.
        seedSourceSha256 = catalog.SourceSha256;
    }

    internal NativeAutomationRuleActionOutcome Apply(NativeAutomationEffectRequest request) =>
        Apply(request, null, null);

    internal NativeAutomationRuleActionOutcome Apply(
        NativeAutomationEffectRequest request,
        Func<NativeAccumulatorSnapshot, NativeAccumulatorSnapshot, string?>? preflight,
        Action<NativeAccumulatorSnapshot, NativeAccumulatorSnapshot>? onCommitted)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Operands.IsDefaultOrEmpty || request.Operands.Length > MaximumBatchOperands)
        {
            return new("refused", InvalidReason);
        }

        // A fresh capture per request is the basis every later check compares against, including
        // the preparation's predecessor revision and epoch.
        var capture = owner.Capture();
        if (!MatchesCapture(capture))
        {
            return new("refused", CatalogIdentityReason);
        }

        // Observation rules run before any target is resolved, so a request whose read basis is
        // off never reaches the index or Prepare.
        var observationRefusal = ObservationRefusal(request, capture);
        if (observationRefusal is not null)
        {
            return new("refused", observationRefusal);
        }

        NativeAccumulatorMutation[] mutations;
        // Resolve reports bad operands by throwing InvalidDataException whose message is the
        // reason code; it becomes the refusal reason here.
        try
        {
            mutations = Resolve(request.Operands);
        }
        catch (InvalidDataException exception)
        {
            return new("refused", exception.Message);
        }

        NativeAccumulatorPreparedMutation prepared;
        try
        {
            // Prepare's InvalidDataException message is passed through unchanged as the refusal
            // reason.
            prepared = owner.Prepare(mutations, request.SimulatedUtc);
        }
        catch (InvalidDataException exception)
        {
            return new("refused", exception.Message);
        }

        // Basis identity is checked in the preparation snapshot itself: catalog bytes and org/layout
        // cannot certify numeric sufficiency, so they must never select over a mismatch or stale row.
        if (prepared.PredecessorRevision != capture.Revision ||
            prepared.OwnerEpoch != capture.OwnerEpoch)
        {
            return new("refused", PredecessorMismatchReason);
        }

        // For read-derived requests the observed revision is compared with the revision the
        // preparation was actually built on, not only with the capture.
        if (request.DerivedFromAccumulatorRead &&
            request.ObservedRevision != prepared.PredecessorRevision)
        {
            return new("refused", ObservationStaleReason);
        }

        // authorize sees catalog, owner, capture, prepared batch and request; returning false
        // refuses before Commit is called.
        if (!authorize(new(catalog, owner, capture, prepared, request)))
        {
            return new("refused", AuthorizationRefusedReason);
        }

        if (preflight is not null)
        {
            // preflight gets the captured snapshot and the proposed next snapshot; null or empty
            // means proceed, any other string is the refusal reason.
            var reason = preflight(capture, prepared.Next);
            if (!string.IsNullOrEmpty(reason))
            {
                return new("refused", reason);
            }
        }

        var commit = owner.Commit(prepared);
        if (commit.Status == NativeAccumulatorCommitStatus.Committed && commit.Snapshot is not null)
        {
            // The underlying owner already committed. An auxiliary persistence, notification, or
            // retained-basis failure must not turn a successful native spend into a false rejection.
            try
            {
                // Only these two exception types are swallowed; any other thrown by onCommitted
                // propagates out of Apply even though Commit already succeeded.
                onCommitted?.Invoke(capture, commit.Snapshot);
            }
            catch (InvalidOperationException)
            {
            }
            catch (InvalidDataException)
            {
            }

            return new("committed", null);
        }

        // Statuses not listed, and Committed with a null snapshot, fall to the default arm and
        // refuse with InvalidReason.
        return commit.Status switch
        {
            NativeAccumulatorCommitStatus.Stale => new("refused", StaleReason),
            NativeAccumulatorCommitStatus.ForeignOwner => new("refused", ForeignOwnerReason),
            NativeAccumulatorCommitStatus.Consumed => new("refused", ConsumedReason),
            NativeAccumulatorCommitStatus.Retired => new("refused", RetiredReason),
            _ => new("refused", InvalidReason),
        };
    }

    private NativeAccumulatorMutation[] Resolve(ImmutableArray<NativeAutomationEffectOperand> operands)
    {
        // One mutation per operand, in operand order; the first bad operand throws and aborts the
        // whole batch, so no partial array is returned.
        var mutations = new NativeAccumulatorMutation[operands.Length];
        for (var i = 0; i < operands.Length; i++)
        {
            var operand = operands[i] ?? throw Invalid(InvalidReason);
            if (string.IsNullOrEmpty(operand.Target))
            {
                throw Invalid(TargetUnknownReason);
            }

            // Looked up without a current snapshot, so a Found result carries the catalog seed row
            // and only its Address becomes the mutation key.
            var lookup = index.Lookup(operand.Target);
            if (lookup.Kind == NativeAccumulatorExpressionLookupKind.Ambiguous)
            {
                throw Invalid(TargetAmbiguousReason);
            }

            // Missing, or Found without a row, both refuse as an unknown target.
            if (lookup.Kind != NativeAccumulatorExpressionLookupKind.Found || lookup.Row is null)
            {
                throw Invalid(TargetUnknownReason);
            }

            var key = lookup.Row.Address;
            // Operation names match case-sensitively, so "set" throws InvalidReason; Reset ignores
            // operand.Operand.
            mutations[i] = operand.Operation switch
            {
                "Set" => NativeAccumulatorMutation.Set(key, operand.Operand),
                "Add" => NativeAccumulatorMutation.Add(key, operand.Operand),
                "Subtract" => NativeAccumulatorMutation.Subtract(key, operand.Operand),
                "Reset" => NativeAccumulatorMutation.Reset(key),
                _ => throw Invalid(InvalidReason),
            };
        }

        return mutations;
    }

    /// <summary>
    /// Without a read, all three observed fields must be null (ObservedRevision 5 alone gives a
    /// mismatch); with a read, all three are required and must match.
    /// </summary>
    private string? ObservationRefusal(NativeAutomationEffectRequest request, NativeAccumulatorSnapshot current)
    {
        if (!request.DerivedFromAccumulatorRead)
        {
            return request.ObservedOwner is null && request.ObservedEpoch is null && request.ObservedRevision is null
                ? null
                : ObservationMismatchReason;
        }

        if (request.ObservedOwner is null || request.ObservedEpoch is null || request.ObservedRevision is null)
        {
            return DerivedWithoutObservationReason;
        }

        // Reference equality, so a different owner instance with identical data is a mismatch; the
        // epoch must match both the current capture and the pinned epoch.
        if (!ReferenceEquals(owner, request.ObservedOwner) ||
            request.ObservedEpoch != current.OwnerEpoch ||
            request.ObservedEpoch != ownerEpoch)
        {
            return ObservationMismatchReason;
        }

        // Equal epoch but another revision, e.g. observed 4 while current is 5, is reported as
        // stale rather than a mismatch.
        return request.ObservedRevision == current.Revision ? null : ObservationStaleReason;
    }

    /// <summary>
    /// Organization and layout are checked here only; ObservationRefusal compares epoch and
    /// revision, not these.
    /// </summary>
    private bool MatchesCapture(NativeAccumulatorSnapshot capture) =>
        capture.OwnerEpoch == ownerEpoch &&
        capture.OrganizationId == organizationId &&
        capture.LayoutId == layoutId &&
        string.Equals(capture.SeedSourceSha256, seedSourceSha256, StringComparison.Ordinal);

    /// <summary>
    /// The reason code becomes the exception Message, which Apply's catch blocks return as the
    /// refusal reason.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
}
