/*
 * Runs hardware-learn sessions for one organization layout as a chain of operations, each working
 * only on a context snapshot and a request. The context carries the stored session for the request
 * (Exact), any session that is already running, the configured connections, the roster, the layout
 * targets, the materialization ledger and the current time. Begin opens an Active session.
 * Observations then add Pending candidates, and decisions accept, reject or create them, writing
 * ledger rows. Unbind puts an accepted candidate back to Pending, and Complete ends the session.
 * Each call copies and edits lists and returns an outcome: a refusal code, Unchanged for a
 * harmless replay, or a new session plus the full ledger and a ledger-changed flag.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;
using System.Globalization;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

/// <summary>
/// Holds no state of its own, so whatever a method decides exists only in the outcome it returns.
/// </summary>
internal static class OrganizationHardwareLearn
{
    /// <summary>
    /// Checks and normalizes a start request; a repeat of an identical request returns the stored
    /// session unchanged.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome Begin(
        OrganizationHardwareLearnContext context,
        HardwareLearnBeginRequest request)
    {
        // Drops empty GUIDs and duplicates, then sorts by the hyphen-free string form so stored
        // connection order is deterministic and can be compared item by item in SameBeginRequest;
        // a default array counts as empty.
        var connections = (request.ConnectionIds.IsDefault
            ? ImmutableArray<Guid>.Empty
            : request.ConnectionIds)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .OrderBy(id => id.ToString("N"), StringComparer.Ordinal)
            .ToImmutableArray();
        // Kinds are filtered by the protocol, deduplicated, then sorted Sensor, Turnout,
        // Locomotive, Signal, then everything else, matching the order Begin stores.
        var kinds = (request.KindFilters.IsDefault
                ? ImmutableArray<string>.Empty
                : request.KindFilters)
            .Where(HardwareLearnProtocol.IsKind)
            .Distinct()
            .OrderBy(KindOrder)
            .ToImmutableArray();
        // Comparing normalized lengths with raw lengths refuses the whole request when anything
        // was dropped, e.g. connections [A, A] normalize to one entry against a raw length of 2.
        // Expiry must be exactly start plus duration, so 60 seconds from 10:00:00 requires
        // 10:01:00.
        if (connections.IsEmpty
            || connections.Length != (request.ConnectionIds.IsDefault ? 0 : request.ConnectionIds.Length)
            || kinds.IsEmpty
            || kinds.Length != (request.KindFilters.IsDefault ? 0 : request.KindFilters.Length)
            || !HardwareLearnProtocol.IsMode(request.Mode)
            || request.ConfidenceThreshold is < 0m or > 1m
            || request.DurationSeconds is < 1 or > 600
            || request.StartedAtUtc.Offset != TimeSpan.Zero
            || request.ExpiresAtUtc.Offset != TimeSpan.Zero
            || request.ExpiresAtUtc - request.StartedAtUtc != TimeSpan.FromSeconds(request.DurationSeconds))
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_begin_invalid");
        // Every requested connection must be enabled, belong to this layout and have a driver
        // type.
        foreach (var connectionId in connections)
        {
            if (!IsConfiguredConnection(context, connectionId))
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_connection_not_found");
        }
        // Checked before the Active test, so replaying the start of the session that is currently
        // running returns Unchanged instead of already_active; changed parameters give a conflict.
        if (context.Exact is not null)
        {
            if (!SameBeginRequest(context.Exact, request, connections, kinds))
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_session_conflict");
            return OrganizationHardwareLearnOutcome.Unchanged(context.Exact);
        }
        // Only one Active session may exist per context at a time.
        if (context.Active is not null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_already_active");
        // A new session starts Active with no end time, zero counts, no candidates and UpdatedAt
        // set to the context clock.
        var session = new HardwareLearnStoreSession(
            request.LearnSessionId,
            context.OrganizationId,
            context.LayoutId,
            request.Mode,
            kinds,
            request.ConfidenceThreshold,
            request.DurationSeconds,
            connections,
            "Active",
            request.StartedAtUtc,
            request.ExpiresAtUtc,
            null,
            0,
            0,
            ImmutableArray<HardwareLearnStoreCandidate>.Empty,
            context.NowUtc);
        // Starting a session never touches the ledger, so the materialization list is empty and
        // the flag is false.
        return new OrganizationHardwareLearnOutcome(
            new HardwareLearnStoreResult(true, true, session),
            session,
            ImmutableArray<HardwareLearnMaterialization>.Empty,
            false);
    }

    /// <summary>
    /// Merges a batch of observations into the candidate list, all or nothing: the first bad
    /// observation refuses the whole batch, and no partial merge is returned.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome RecordObservations(
        OrganizationHardwareLearnContext context,
        HardwareLearnObservationsRequest request)
    {
        if (context.Exact is null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_not_found");
        var observations = request.Observations.IsDefault
            ? ImmutableArray<HardwareLearnObservationInput>.Empty
            : request.Observations;
        // An empty batch is allowed; it can still change the session's confidence threshold.
        if (context.Exact.State != "Active"
            || request.ConfidenceThreshold is < 0m or > 1m
            || observations.Length > 4096)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_observations_refused");
        // The request threshold replaces the stored one before the loop, so new candidates in this
        // batch are filtered against it.
        var session = context.Exact with { ConfidenceThreshold = request.ConfidenceThreshold };
        var candidates = session.Candidates.ToList();
        var seenObservations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var observation in observations)
        {
            var protocol = (observation.ProtocolId ?? "").Trim();
            var address = (observation.ProtocolAddress ?? "").Trim();
            // The key trims and upper-cases the protocol, so "dcc" and " DCC" count as the same
            // candidate within a batch and are refused as duplicates.
            var key = CandidateKey(observation.ConnectionId, protocol, observation.Kind, address);
            if (!ValidObservation(observation, session, protocol, address))
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_observation_invalid");
            if (!seenObservations.Add(key))
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_observation_duplicate");
            if (!IsConfiguredConnection(context, observation.ConnectionId))
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_connection_not_found");
            // Protocols are stored upper-cased, which is what the FindIndex lookup below compares
            // against.
            var upper = protocol.ToUpperInvariant();
            // Truncates to six decimals toward zero, e.g. 0.7499999 becomes 0.749999.
            // ValidObservation has already ensured the double is finite and in [0, 1].
            var confidence = decimal.Round(
                (decimal)observation.Confidence,
                6,
                MidpointRounding.ToZero);
            var index = candidates.FindIndex(row =>
                row.ConnectionId == observation.ConnectionId
                && row.ProtocolId == upper
                && row.Kind == observation.Kind
                && row.ProtocolAddress == address);
            // Evidence is trimmed, deduplicated and sorted ordinally, so the same set sent in any
            // order compares equal in SameCandidate.
            var evidence = NormalizeEvidence(observation.EvidenceSources);
            if (evidence.IsEmpty)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_evidence_invalid");
            var canonical = (observation.CanonicalAddress ?? "").Trim();
            // A new key below the threshold is skipped silently rather than refused; with a
            // threshold of 0.8, confidence 0.75 adds nothing. The threshold is not checked again
            // for candidates that already exist.
            if (index < 0)
            {
                if (confidence < session.ConfidenceThreshold)
                    continue;
                // New candidates get a fresh id, start Pending and store a blank canonical address
                // as null.
                candidates.Add(new HardwareLearnStoreCandidate(
                    Guid.NewGuid(),
                    observation.ConnectionId,
                    observation.Kind,
                    upper,
                    address,
                    canonical.Length == 0 ? null : canonical,
                    null,
                    confidence,
                    "Pending",
                    observation.FirstObservedAtUtc,
                    observation.LastObservedAtUtc,
                    observation.ObservationCount,
                    evidence,
                    null));
                continue;
            }
            var previous = candidates[index];
            // Counts and last-seen times are cumulative and may not go backwards, e.g. a stored
            // count of 5 followed by 3 is a conflict. Decided candidates no longer take
            // observations, and a canonical address cannot change once set.
            if (previous.State != "Pending"
                || observation.ObservationCount < previous.ObservationCount
                || observation.LastObservedAtUtc < previous.LastObservedAtUtc
                || previous.CanonicalAddress is { Length: > 0 }
                && canonical.Length > 0
                && previous.CanonicalAddress != canonical)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_observation_conflict");
            // Keeps the highest confidence and the first non-empty canonical address, replaces
            // count and last-seen time, and replaces evidence with the latest set rather than
            // merging it. FirstObservedAt keeps its earlier value.
            candidates[index] = previous with
            {
                Confidence = Math.Max(previous.Confidence, confidence),
                CanonicalAddress = previous.CanonicalAddress is { Length: > 0 }
                    ? previous.CanonicalAddress
                    : (canonical.Length == 0 ? null : canonical),
                LastObservedAtUtc = observation.LastObservedAtUtc,
                ObservationCount = observation.ObservationCount,
                EvidenceSources = evidence
            };
        }
        // RefreshCounts re-sorts the candidates. Same ignores UpdatedAt, so a replayed batch that
        // changes nothing returns the stored session without a new timestamp.
        session = RefreshCounts(session, candidates);
        return Same(context.Exact, session)
            ? OrganizationHardwareLearnOutcome.Unchanged(context.Exact)
            : new OrganizationHardwareLearnOutcome(
                new HardwareLearnStoreResult(true, true, session with { UpdatedAtUtc = context.NowUtc }),
                session with { UpdatedAtUtc = context.NowUtc },
                ImmutableArray<HardwareLearnMaterialization>.Empty,
                false);
    }

    /// <summary>
    /// Applies accept, create and reject decisions to candidates, all or nothing. Each accept or
    /// create upserts one ledger row, keyed by organization, layout, connection, kind, protocol and
    /// protocol address.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome ApplyDecisions(
        OrganizationHardwareLearnContext context,
        HardwareLearnDecisionsRequest request)
    {
        if (context.Exact is null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_not_found");
        var decisions = request.Decisions.IsDefault
            ? ImmutableArray<HardwareLearnDecisionInput>.Empty
            : request.Decisions;
        // Unlike observations, an empty decision list is refused.
        if (context.Exact.State != "Active"
            || decisions.IsEmpty
            || decisions.Length > 4096)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_decisions_refused");
        var session = context.Exact;
        var candidates = session.Candidates.ToList();
        // The whole ledger for the context is copied, including rows from other sessions, and is
        // returned in full at the end.
        var materializations = context.Materializations.IsDefault
            ? new List<HardwareLearnMaterialization>()
            : context.Materializations.ToList();
        var seenDecisions = new HashSet<Guid>();
        var sessionChanged = false;
        var ledgerChanged = false;
        foreach (var decision in decisions)
        {
            // For Create the trimmed create name becomes the label; for the other decisions it is
            // DisplayLabel. Both are limited to 255 characters.
            var requestedName = (decision.CreateName ?? "").Trim();
            var labelInput = decision.Decision == "Create"
                ? requestedName
                : decision.DisplayLabel ?? "";
            var resolvedLabel = labelInput.Trim();
            // Rules: each candidate may appear once; a create name only goes with Create; a target
            // may be null but never Guid.Empty; Rejected must carry no target. The final && binds
            // tighter than the ||.
            if (decision.CandidateId == Guid.Empty
                || !seenDecisions.Add(decision.CandidateId)
                || decision.Decision is not ("Accepted" or "Rejected" or "Create")
                || resolvedLabel.Length > 255
                || (decision.DisplayLabel ?? "").Trim().Length > 255
                || (decision.Decision != "Create"
                    && requestedName.Length > 0)
                || decision.TargetEntityId == Guid.Empty
                || decision.Decision == "Rejected"
                && decision.TargetEntityId is not null)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_decision_invalid");
            var index = candidates.FindIndex(row => row.CandidateId == decision.CandidateId);
            if (index < 0)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_candidate_not_found");
            var candidate = candidates[index];
            // A decided candidate accepts only a matching replay: the same state, the same label
            // (a stored null counts as empty) and either no target or the same target. Any other
            // decision is a conflict.
            if (candidate.State != "Pending")
            {
                var sameAccepted = candidate.State == "Accepted"
                    && decision.Decision is "Accepted" or "Create"
                    && (candidate.DisplayLabel ?? "") == resolvedLabel
                    && (decision.TargetEntityId is null
                        || candidate.AcceptedAsEntityId == decision.TargetEntityId);
                var sameRejected = candidate.State == "Rejected"
                    && decision.Decision == "Rejected";
                if (!sameAccepted && !sameRejected)
                    return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_decision_conflict");
                continue;
            }
            // Rejection only marks the candidate and writes no ledger row.
            if (decision.Decision == "Rejected")
            {
                candidates[index] = candidate with { State = "Rejected" };
                sessionChanged = true;
                continue;
            }
            // Create is limited to Sensor and Turnout and must name a new entity, so it cannot
            // also carry a target.
            if (decision.Decision == "Create")
            {
                if (candidate.Kind is not ("Sensor" or "Turnout"))
                    return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_create_kind_unsupported");
                if (requestedName.Length == 0 || decision.TargetEntityId is not null)
                    return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_create_name_required");
            }
            // The reserved-output check runs only when the kind string parses.
            if (HardwareLearnAddress.TryParseKind(candidate.Kind, out var candidateKind)
                && OrganizationHardwareLearnReview.IsReservedAccessoryOutput(candidate, candidateKind))
                return OrganizationHardwareLearnOutcome.Refuse(
                    "turnout_address_reserved_for_interrogation");
            // Signal and Accessory candidates are refused here, so they are never materialized.
            if (candidate.Kind == "Signal")
                return OrganizationHardwareLearnOutcome.Refuse(
                    "local_hardware_learn_signal_evidence_unsupported");
            if (candidate.Kind == "Accessory")
                return OrganizationHardwareLearnOutcome.Refuse(
                    "local_hardware_learn_accessory_materialization_unsupported");
            // A canonical address exists only if an observation was persistable and carried one.
            var canonical = candidate.CanonicalAddress;
            if (canonical is not { Length: > 0 })
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_canonical_address_required");
            var kind = ParseKind(candidate.Kind);
            // Create is refused when the layout already has a target of the same kind at the same
            // canonical address, compared ordinally.
            if (decision.Decision == "Create"
                && context.LayoutTargets.IsDefaultOrEmpty is false
                && context.LayoutTargets.Any(row => row.Kind == kind
                                                    && string.Equals(
                                                        row.CanonicalAddress,
                                                        canonical,
                                                        StringComparison.Ordinal)))
                return OrganizationHardwareLearnOutcome.Refuse(
                    "local_hardware_learn_create_address_taken");
            // Looks up a ledger row for the same hardware identity, whichever candidate or session
            // wrote it.
            var materializationIndex = materializations.FindIndex(row =>
                row.OrganizationId == context.OrganizationId
                && row.LayoutId == context.LayoutId
                && row.ConnectionId == candidate.ConnectionId
                && row.Kind == kind
                && row.ProtocolId == candidate.ProtocolId
                && row.ProtocolAddress == candidate.ProtocolAddress);
            var existing = materializationIndex < 0 ? null : materializations[materializationIndex];
            // An existing row fixes both the bound entity and the canonical address, so a request
            // cannot rebind it silently.
            if (existing is not null && decision.TargetEntityId is { } requestedTarget
                && existing.TargetEntityId != requestedTarget)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_target_conflict");
            if (existing is not null && existing.CanonicalAddress != canonical)
                return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_address_conflict");
            // An existing row's target wins, then the requested target, then a new id. A Create
            // against an existing row therefore reuses that row's entity.
            var target = existing?.TargetEntityId
                         ?? decision.TargetEntityId
                         ?? Guid.NewGuid();
            int? locomotiveDccAddress = null;
            int? locomotiveTransponderAddress = null;
            var releaseTransponding = "";
            // Locomotives must bind to an existing roster entry. Throttle or function evidence
            // identifies a DCC address, and transponder evidence identifies a transponder address;
            // both are read from the protocol address.
            if (kind == HardwareLearnCandidateKind.Locomotive)
            {
                if (decision.TargetEntityId is not { } locomotiveTarget)
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_locomotive_target_required");
                var roster = context.Roster.IsDefault
                    ? null
                    : context.Roster.FirstOrDefault(row => row.Id == locomotiveTarget);
                if (roster is null)
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_rolling_stock_not_found");
                var hasThrottle = HasEvidencePrefix(
                    candidate.EvidenceSources,
                    "throttle_state:") || HasEvidencePrefix(
                    candidate.EvidenceSources,
                    "function_state:");
                var hasTransponder = HasEvidencePrefix(
                    candidate.EvidenceSources,
                    "transponder:");
                if (!TryParseIdentityAddress(candidate.ProtocolAddress, out var evidenceAddress))
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_vehicle_address_invalid");
                if (!hasThrottle && !hasTransponder)
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_vehicle_evidence_invalid");
                // A roster DCC address of zero or less counts as unknown.
                int? currentDcc = roster.DccAddress > 0
                    ? roster.DccAddress
                    : null;
                int? currentTransponder = null;
                // Combines the roster DCC address with ledger rows for the same locomotive. With
                // roster DCC 3, a row with 3 is fine but a row with 4 is ambiguous. Transponder
                // starts unknown, so the first row only seeds it.
                foreach (var materialized in materializations.Where(row =>
                             row.OrganizationId == context.OrganizationId
                             && row.LayoutId == context.LayoutId
                             && row.Kind == HardwareLearnCandidateKind.Locomotive
                             && row.TargetEntityId == locomotiveTarget))
                {
                    if (materialized.DccAddress is { } materializedDcc
                        && currentDcc is { } existingDcc && existingDcc != materializedDcc)
                        return OrganizationHardwareLearnOutcome.Refuse(
                            "local_hardware_learn_locomotive_identity_ambiguous");
                    if (materialized.DccAddress is { } acceptedDcc)
                        currentDcc = acceptedDcc;
                    if (materialized.TransponderAddress is { } materializedTransponder
                        && currentTransponder is { } existingTransponder
                        && existingTransponder != materializedTransponder)
                        return OrganizationHardwareLearnOutcome.Refuse(
                            "local_hardware_learn_locomotive_identity_ambiguous");
                    if (materialized.TransponderAddress is { } acceptedTransponder)
                        currentTransponder = acceptedTransponder;
                }
                // The evidence address must match the known identity; "0003" parses to 3, so it
                // matches DCC 3.
                if (hasThrottle && currentDcc is { } acceptedDccAddress
                    && acceptedDccAddress != evidenceAddress)
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_locomotive_dcc_conflict");
                if (hasTransponder && currentTransponder is { } acceptedTranspondingLocomotiveAddress
                    && acceptedTranspondingLocomotiveAddress != evidenceAddress)
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_locomotive_transponder_conflict");
                // LOCONET is tested first, so a protocol containing both LOCONET and RAILCOM
                // resolves to Transponding.
                if (hasTransponder && !TryResolveDetectionSystem(
                        candidate.ProtocolId,
                        out releaseTransponding))
                    return OrganizationHardwareLearnOutcome.Refuse(
                        "local_hardware_learn_transponder_protocol_unsupported");
                // Only identities backed by evidence are recorded; other kinds leave both
                // addresses null and the detection system empty.
                locomotiveDccAddress = hasThrottle ? evidenceAddress : null;
                locomotiveTransponderAddress = hasTransponder ? evidenceAddress : null;
            }
            // Reuses the existing row id when there is one, and records this session and candidate
            // as the row's source.
            var materialization = new HardwareLearnMaterialization(
                existing?.MaterializationId ?? Guid.NewGuid(),
                context.OrganizationId,
                context.LayoutId,
                candidate.ConnectionId,
                kind,
                candidate.ProtocolId,
                candidate.ProtocolAddress,
                canonical,
                target,
                resolvedLabel,
                locomotiveDccAddress,
                locomotiveTransponderAddress,
                releaseTransponding,
                session.LearnSessionId,
                candidate.CandidateId,
                context.NowUtc);
            // Upsert: an existing row is replaced in place, which also moves its
            // LearnedFromCandidateId to this candidate.
            if (materializationIndex < 0)
                materializations.Add(materialization);
            else
                materializations[materializationIndex] = materialization;
            ledgerChanged = true;
            // A blank label is stored as null, which the replay check above treats as empty.
            candidates[index] = candidate with
            {
                State = "Accepted",
                DisplayLabel = resolvedLabel.Length == 0 ? null : resolvedLabel,
                AcceptedAsEntityId = target
            };
            sessionChanged = true;
        }
        // The counts are always refreshed, but the stored session is returned unchanged when no
        // decision altered anything.
        session = RefreshCounts(session, candidates);
        if (sessionChanged)
            session = session with { UpdatedAtUtc = context.NowUtc };
        else if (!ledgerChanged)
            return OrganizationHardwareLearnOutcome.Unchanged(context.Exact);
        // Sorting by id string makes the returned ledger order deterministic.
        return new OrganizationHardwareLearnOutcome(
            new HardwareLearnStoreResult(true, true, session),
            session,
            materializations
                .OrderBy(row => row.MaterializationId.ToString("N"), StringComparer.Ordinal)
                .ToArray()
                .ToImmutableArray(),
            ledgerChanged);
    }

    /// <summary>
    /// Puts an accepted candidate back to Pending and removes the ledger rows it produced; rejected
    /// or pending candidates are refused.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome Unbind(
        OrganizationHardwareLearnContext context,
        HardwareLearnUnbindRequest request)
    {
        if (context.Exact is null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_not_found");
        if (context.Exact.State != "Active")
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_unbind_refused");
        var candidates = context.Exact.Candidates.ToList();
        var index = candidates.FindIndex(row => row.CandidateId == request.CandidateId);
        if (request.CandidateId == Guid.Empty || index < 0)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_candidate_not_found");
        var candidate = candidates[index];
        if (candidate.State is not ("Accepted")
            || candidate.AcceptedAsEntityId is null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_unbind_not_bound");
        var materializations = context.Materializations.IsDefault
            ? new List<HardwareLearnMaterialization>()
            : context.Materializations.ToList();
        // Removes rows by source candidate, not by hardware identity. A row later overwritten by
        // another candidate's upsert now points to that candidate, so it stays.
        var changed = materializations.RemoveAll(row =>
            row.OrganizationId == context.OrganizationId
            && row.LayoutId == context.LayoutId
            && row.LearnedFromCandidateId == candidate.CandidateId) > 0;
        candidates[index] = candidate with
        {
            State = "Pending",
            DisplayLabel = null,
            AcceptedAsEntityId = null
        };
        // The session always gets a new timestamp, even when no ledger row was removed; the
        // returned flag reports only ledger removal.
        var session = RefreshCounts(context.Exact, candidates) with { UpdatedAtUtc = context.NowUtc };
        return new OrganizationHardwareLearnOutcome(
            new HardwareLearnStoreResult(true, true, session),
            session,
            materializations
                .OrderBy(row => row.MaterializationId.ToString("N"), StringComparer.Ordinal)
                .ToArray()
                .ToImmutableArray(),
            changed);
    }

    /// <summary>
    /// Ends an Active session as Completed or Aborted; repeating the same end is a replay, and any
    /// other request on an ended session is a conflict.
    /// </summary>
    internal static OrganizationHardwareLearnOutcome Complete(
        OrganizationHardwareLearnContext context,
        HardwareLearnCompleteRequest request)
    {
        if (context.Exact is null)
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_not_found");
        if (context.Exact.State != "Active")
        {
            // For example, a Completed session with an abort request gives completion_conflict.
            var terminal = request.Aborted ? "Aborted" : "Completed";
            return context.Exact.State == terminal
                ? OrganizationHardwareLearnOutcome.Unchanged(context.Exact)
                : OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_completion_conflict");
        }
        var candidates = context.Exact.Candidates.ToList();
        if (request.Aborted)
        {
            // Aborting turns the remaining Pending candidates into Stale ones and leaves decided
            // candidates as they are.
            for (var index = 0; index < candidates.Count; index++)
            {
                if (candidates[index].State == "Pending")
                    candidates[index] = candidates[index] with { State = "Stale" };
            }
        }
        else if (candidates.Any(row => row.State == "Pending"))
        {
            // Normal completion needs every candidate decided first.
            return OrganizationHardwareLearnOutcome.Refuse("local_hardware_learn_pending_candidates");
        }
        var session = RefreshCounts(context.Exact, candidates) with
        {
            State = request.Aborted ? "Aborted" : "Completed",
            EndedAtUtc = context.NowUtc,
            UpdatedAtUtc = context.NowUtc
        };
        // Completion leaves ledger rows alone and returns no materializations.
        return new OrganizationHardwareLearnOutcome(
            new HardwareLearnStoreResult(true, true, session),
            session,
            ImmutableArray<HardwareLearnMaterialization>.Empty,
            false);
    }

    /// <summary>
    /// Checks one observation against fixed bounds and against the session's connections, kinds and
    /// time window.
    /// </summary>
    private static bool ValidObservation(
        HardwareLearnObservationInput observation,
        HardwareLearnStoreSession session,
        string protocol,
        string address)
    {
        var evidence = observation.EvidenceSources.IsDefault
            ? ImmutableArray<string>.Empty
            : observation.EvidenceSources;
        var canonical = (observation.CanonicalAddress ?? "").Trim();
        // The window is widened by five seconds on each side: with a start of 10:00:00, a first
        // observation at 09:59:56 passes and one at 09:59:54 fails.
        var sessionGrace = TimeSpan.FromSeconds(5);
        // Persistable must be true exactly when a canonical address is given.
        return observation.ConnectionId != Guid.Empty
            && HardwareLearnProtocol.IsKind(observation.Kind)
            && protocol.Length is > 0 and <= 50
            && address.Length is > 0 and <= 255
            && double.IsFinite(observation.Confidence)
            && observation.Confidence is >= 0 and <= 1
            && observation.ObservationCount >= 1
            && observation.FirstObservedAtUtc <= observation.LastObservedAtUtc
            && observation.FirstObservedAtUtc >= session.StartedAtUtc - sessionGrace
            && observation.LastObservedAtUtc <= session.ExpiresAtUtc + sessionGrace
            && session.ConnectionIds.Contains(observation.ConnectionId)
            && session.KindFilters.Contains(observation.Kind, StringComparer.Ordinal)
            && evidence.Length is > 0 and <= 128
            && evidence.All(value => !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 200)
            && canonical.Length <= 255
            && observation.Persistable == (canonical.Length > 0);
    }

    /// <summary>
    /// Connection and layout ids are stored as strings and parsed; an id that does not parse never
    /// matches, and a default list matches nothing.
    /// </summary>
    private static bool IsConfiguredConnection(
        OrganizationHardwareLearnContext context,
        Guid connectionId) => !context.Connections.IsDefault
        && context.Connections.Any(row =>
            Guid.TryParse(row.ConnectionId, out var id) && id == connectionId
            && Guid.TryParse(row.LayoutId, out var layoutId)
            && layoutId == context.LayoutId && row.IsEnabled
            && !string.IsNullOrWhiteSpace(row.DriverType));

    /// <summary>
    /// Compares against the normalized arrays, which matches how Begin stored the original session.
    /// </summary>
    private static bool SameBeginRequest(
        HardwareLearnStoreSession existing,
        HardwareLearnBeginRequest request,
        ImmutableArray<Guid> connections,
        ImmutableArray<string> kinds) => existing.LearnSessionId == request.LearnSessionId
        && existing.Mode == request.Mode
        && existing.ConnectionIds.SequenceEqual(connections)
        && existing.KindFilters.SequenceEqual(kinds, StringComparer.Ordinal)
        && existing.ConfidenceThreshold == request.ConfidenceThreshold
        && existing.DurationSeconds == request.DurationSeconds
        && existing.StartedAtUtc == request.StartedAtUtc
        && existing.ExpiresAtUtc == request.ExpiresAtUtc;

    /// <summary>
    /// Sorts candidates by CandidateKey so stored order does not depend on arrival order. Rejected
    /// and Stale candidates still count as observed.
    /// </summary>
    private static HardwareLearnStoreSession RefreshCounts(
        HardwareLearnStoreSession session,
        IEnumerable<HardwareLearnStoreCandidate> rows)
    {
        var candidates = rows.OrderBy(row => CandidateKey(
            row.ConnectionId,
            row.ProtocolId,
            row.Kind,
            row.ProtocolAddress), StringComparer.Ordinal).ToImmutableArray();
        return session with
        {
            Candidates = candidates,
            CandidatesObserved = candidates.Length,
            CandidatesAccepted = candidates.Count(row => row.State == "Accepted")
        };
    }

    /// <summary>
    /// Leaves out UpdatedAtUtc and the fields observations cannot change, so timestamps alone never
    /// count as a change.
    /// </summary>
    private static bool Same(
        HardwareLearnStoreSession left,
        HardwareLearnStoreSession right) => left.ConfidenceThreshold == right.ConfidenceThreshold
        && left.State == right.State && left.EndedAtUtc == right.EndedAtUtc
        && left.CandidatesObserved == right.CandidatesObserved
        && left.CandidatesAccepted == right.CandidatesAccepted
        && left.Candidates.SequenceEqual(right.Candidates, EqualityComparer<HardwareLearnStoreCandidate>.Create(SameCandidate));

    /// <summary>
    /// Record equality on an ImmutableArray compares array references, so evidence is blanked for
    /// the record comparison and compared by content separately, with a default array treated as
    /// empty. Two nulls are equal.
    /// </summary>
    private static bool SameCandidate(HardwareLearnStoreCandidate? left, HardwareLearnStoreCandidate? right) =>
        left is not null && right is not null
        && Equals(left with { EvidenceSources = default }, right with { EvidenceSources = default })
        && (left.EvidenceSources.IsDefault ? ImmutableArray<string>.Empty : left.EvidenceSources)
            .SequenceEqual(right.EvidenceSources.IsDefault ? ImmutableArray<string>.Empty : right.EvidenceSources, StringComparer.Ordinal)
        || left is null && right is null;

    /// <summary>
    /// Null entries become empty and are dropped along with entries over 200 characters; the rest
    /// are trimmed, deduplicated and sorted ordinally.
    /// </summary>
    private static ImmutableArray<string> NormalizeEvidence(ImmutableArray<string> values) => (values.IsDefault
            ? ImmutableArray<string>.Empty
            : values)
        .Select(value => value?.Trim() ?? "")
        .Where(value => value.Length is > 0 and <= 200)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(value => value, StringComparer.Ordinal)
        .ToArray()
        .ToImmutableArray();

    /// <summary>
    /// Case-insensitive, so "Throttle_State:" also counts as throttle evidence.
    /// </summary>
    private static bool HasEvidencePrefix(ImmutableArray<string> evidence, string prefix) =>
        !evidence.IsDefault && evidence.Any(value => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Digits only after trimming, within 1 to 9999: " 42 " parses, while "+42", "4.2", "0" and
    /// "10000" fail.
    /// </summary>
    private static bool TryParseIdentityAddress(string text, out int address) =>
        int.TryParse(
            text.Trim(),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out address)
        && address is >= 1
            and <= 9999;

    private static bool TryResolveDetectionSystem(string protocolId, out string detectionSystem)
    {
        if (protocolId.Contains("LOCONET", StringComparison.OrdinalIgnoreCase))
        {
            detectionSystem = "Transponding";
            return true;
        }
        if (protocolId.Contains("RAILCOM", StringComparison.OrdinalIgnoreCase)
            || protocolId.Contains("BIDIB", StringComparison.OrdinalIgnoreCase))
        {
            detectionSystem = "RailCom";
            return true;
        }
        detectionSystem = "";
        return false;
    }

    /// <summary>
    /// Any string not listed maps to Sensor.
    /// </summary>
    private static HardwareLearnCandidateKind ParseKind(string kind) => kind switch
    {
        "Turnout" => HardwareLearnCandidateKind.Turnout,
        "Locomotive" => HardwareLearnCandidateKind.Locomotive,
        "Signal" => HardwareLearnCandidateKind.Signal,
        "Accessory" => HardwareLearnCandidateKind.Accessory,
        _ => HardwareLearnCandidateKind.Sensor
    };

    /// <summary>
    /// Accessory and unknown kinds all rank 4 and keep their input order.
    /// </summary>
    private static int KindOrder(string kind) => kind switch
    {
        "Sensor" => 0,
        "Turnout" => 1,
        "Locomotive" => 2,
        "Signal" => 3,
        _ => 4
    };

    /// <summary>
    /// The GUID uses the hyphenated form, and the protocol is trimmed and upper-cased while kind is
    /// kept as given; e.g. connection c, " dcc", "Sensor", " 12 " gives "c|DCC|Sensor|12".
    /// </summary>
    private static string CandidateKey(
        Guid connectionId,
        string protocolId,
        string kind,
        string protocolAddress) =>
        $"{connectionId:D}|{protocolId.Trim().ToUpperInvariant()}|{kind}|{protocolAddress.Trim()}";
}
