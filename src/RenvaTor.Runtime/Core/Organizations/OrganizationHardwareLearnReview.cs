/*
 * Rebuilds the review fields of every candidate in a stored hardware-learn session and then
 * recounts them per kind. Enrich sends each candidate through Project, which picks a path from the
 * candidate's state and kind: accepted candidates with an entity id get a bound target, other
 * non-pending ones are emptied, and pending ones go through kind and address checks before
 * reaching LayoutObject or Locomotive. Every path starts from Clear or sets the four review fields
 * explicitly, so stale suggestions never carry over. Nothing is shared between calls; results
 * depend only on the arguments.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A layout object a candidate can be matched to. LayoutObject compares Kind and CanonicalAddress,
/// Placed feeds the bound target's placed flag, and Label is one step in the label fallback chain.
/// </summary>
internal sealed record OrganizationHardwareLearnTarget(
    HardwareLearnCandidateKind Kind,
    Guid TargetId,
    string Label,
    string CanonicalAddress,
    bool Placed)
{
    internal int ProtocolAddress
    {
        get;
        init;
    }

    internal string ProtocolId
    {
        get;
        init;
    } = "";

    internal Guid ConnectionId
    {
        get;
        init;
    }

    internal string ConnectionName
    {
        get;
        init;
    } = "";
}

internal static class OrganizationHardwareLearnReview
{
    internal static HardwareLearnStoreSession Enrich(
        HardwareLearnStoreSession session,
        ImmutableArray<HardwareLearnRosterItem> roster,
        ImmutableArray<OrganizationHardwareLearnTarget> layoutTargets,
        ImmutableArray<HardwareLearnMaterialization> materializations)
    {
        // Default ImmutableArrays are swapped for empty ones because enumerating a default
        // ImmutableArray throws, and every later step enumerates these inputs.
        var targets = layoutTargets.IsDefault ? [] : layoutTargets;
        var rows = roster.IsDefault ? [] : roster;
        var learned = materializations.IsDefault ? [] : materializations;
        // A lookup tolerates several targets sharing one id, and indexing it with an absent id
        // yields an empty sequence rather than throwing.
        var byTarget = targets.ToLookup(row => row.TargetId);
        var candidates = (session.Candidates.IsDefault ? [] : session.Candidates)
            .Select(candidate => Project(candidate, rows, targets, byTarget, learned))
            .ToImmutableArray();
        // Counts is computed from the projected candidates, so it reflects the new open questions
        // and bindings, not the stored ones.
        return session with
        {
            Candidates = candidates,
            ReviewCounts = Counts(candidates)
        };
    }

    private static HardwareLearnStoreCandidate Project(
        HardwareLearnStoreCandidate candidate,
        ImmutableArray<HardwareLearnRosterItem> roster,
        ImmutableArray<OrganizationHardwareLearnTarget> targets,
        ILookup<Guid, OrganizationHardwareLearnTarget> byTarget,
        ImmutableArray<HardwareLearnMaterialization> learned)
    {
        if (candidate.State == "Accepted" &&
            candidate.AcceptedAsEntityId is { } bound)
        {
            // Prefers the materialization recorded for this exact candidate and falls back to any
            // materialization of the bound entity.
            var materialization =
                learned.FirstOrDefault(row => row.LearnedFromCandidateId == candidate.CandidateId) ??
                learned.FirstOrDefault(row => row.TargetEntityId == bound);
            // && binds tighter than ||, so the target is placed when the kind parses as Locomotive
            // or when any layout target with the bound id is marked placed. Locomotives therefore
            // never depend on the layout.
            var placed = HardwareLearnAddress.TryParseKind(
                             candidate.Kind,
                             out var boundKind) &&
                         boundKind == HardwareLearnCandidateKind.Locomotive ||
                         byTarget[bound].Any(row => row.Placed);
            // Clear is not used here because it would null Bound, which this path sets.
            return candidate with
            {
                Suggested = null,
                Alternatives = [],
                OpenQuestion = null,
                Bound = new HardwareLearnBoundTarget(
                    bound,
                    Label(
                        candidate,
                        materialization,
                        byTarget[bound].FirstOrDefault(),
                        roster,
                        bound),
                    placed)
            };
        }

        // Non-pending states other than bound acceptances lose every review field, Bound included.
        if (candidate.State != "Pending")
            return Clear(candidate);
        if (!HardwareLearnAddress.TryParseKind(candidate.Kind, out var kind))
            return Clear(candidate) with { OpenQuestion = "learn_question_kind_unsupported" };
        // Turnouts and signals continue only when they sit on a reserved LocoNet output, so they
        // never reach LayoutObject. For such a candidate an empty canonical address yields
        // address_unresolved first, otherwise the reserved-for-interrogation question.
        var reservedOutput = IsReservedAccessoryOutput(candidate, kind);
        if ((kind == HardwareLearnCandidateKind.Turnout ||
             kind == HardwareLearnCandidateKind.Signal) && !reservedOutput)
            return Clear(candidate) with { OpenQuestion = "learn_question_kind_unsupported" };
        var canonical = candidate.CanonicalAddress;
        if (string.IsNullOrEmpty(canonical))
            return Clear(candidate) with { OpenQuestion = "learn_question_address_unresolved" };
        if (reservedOutput)
            return Clear(candidate) with
            {
                OpenQuestion = "learn_question_turnout_address_reserved_for_interrogation"
            };
        if (kind != HardwareLearnCandidateKind.Locomotive)
            return LayoutObject(candidate, kind, canonical, targets);
        return Locomotive(candidate, roster, learned);
    }

    internal static bool IsReservedAccessoryOutput(
        HardwareLearnStoreCandidate candidate,
        HardwareLearnCandidateKind kind)
    {
        return (kind == HardwareLearnCandidateKind.Turnout ||
                kind == HardwareLearnCandidateKind.Signal) &&
               IsReservedInterrogateAddress(candidate);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, separators or surrounding whitespace,
    /// hence the Trim. " 12 " parses as 12, while "-3" or "1,000" fail and the address counts as
    /// not reserved.
    /// </summary>
    internal static bool IsReservedInterrogateAddress(HardwareLearnStoreCandidate candidate)
    {
        return LocoNetReservedTurnoutAddresses.IsLocoNetBus(candidate.ProtocolId) &&
               int.TryParse(
                   candidate.ProtocolAddress.Trim(),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var address) &&
               LocoNetReservedTurnoutAddresses.IsReserved(address);
    }

    private static HardwareLearnStoreCandidate LayoutObject(
        HardwareLearnStoreCandidate candidate,
        HardwareLearnCandidateKind kind,
        string canonical,
        ImmutableArray<OrganizationHardwareLearnTarget> targets)
    {
        // Kind and canonical address must match exactly (ordinal). Sorting by label,
        // case-insensitively, then by id gives alternatives a stable order.
        var matches = targets
            .Where(row => row.Kind == kind && string.Equals(
                row.CanonicalAddress,
                canonical,
                StringComparison.Ordinal))
            .OrderBy(row => row.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.TargetId)
            .ToImmutableArray();
        if (matches.Length == 1)
            return Clear(candidate) with
            {
                Suggested = new HardwareLearnSuggestedTarget(
                    matches[0].TargetId,
                    matches[0].Label,
                    matches[0].CanonicalAddress,
                    "learn_match_address")
            };
        // Zero matches give an empty alternatives list with the no-match question. Several give
        // every match as an alternative with no suggestion.
        return Clear(candidate) with
        {
            Alternatives = matches.Select(row => new HardwareLearnTargetOption(
                row.TargetId,
                row.Label,
                row.CanonicalAddress)).ToImmutableArray(),
            OpenQuestion = matches.IsEmpty
                ? "learn_question_no_layout_match"
                : "learn_question_several_layout_matches"
        };
    }

    private static HardwareLearnStoreCandidate Locomotive(
        HardwareLearnStoreCandidate candidate,
        ImmutableArray<HardwareLearnRosterItem> roster,
        ImmutableArray<HardwareLearnMaterialization> learned)
    {
        // An empty roster is reported before the address is parsed, so an unparsable address on an
        // empty roster still reads as roster_unavailable.
        if (roster.IsEmpty)
            return Clear(candidate) with { OpenQuestion = "learn_question_roster_unavailable" };
        if (!int.TryParse(
                candidate.ProtocolAddress.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var address))
            return Clear(candidate) with { OpenQuestion = "learn_question_address_unresolved" };
        // Roster rows are matched on the parsed DCC address alone and ordered by road name, road
        // number, then id.
        var matches = roster.Where(row => row.DccAddress == address)
            .OrderBy(row => row.RoadName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.RoadNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Id)
            .ToImmutableArray();
        if (matches.IsEmpty)
            return Clear(candidate) with { OpenQuestion = "learn_question_no_roster_match" };
        if (matches.Length == 1)
            return Clear(candidate) with
            {
                Suggested = new HardwareLearnSuggestedTarget(
                    matches[0].Id,
                    RosterLabel(matches[0]),
                    candidate.CanonicalAddress ?? "",
                    "learn_match_address")
            };
        // Several rows share the address, so slot history breaks the tie: the first locomotive
        // materialization on the same connection that targets one of the matches. For example,
        // address 3 matches rows A and B; if a materialization on this connection targets B, B is
        // suggested with learn_match_slot_history, A becomes an alternative, and no question is
        // raised.
        var onSlot = learned.FirstOrDefault(row =>
            row.Kind == HardwareLearnCandidateKind.Locomotive &&
            row.ConnectionId == candidate.ConnectionId &&
            matches.Any(match => match.Id == row.TargetEntityId));
        if (onSlot is not null)
        {
            var chosen = matches.Single(match => match.Id == onSlot.TargetEntityId);
            return Clear(candidate) with
            {
                Suggested = new HardwareLearnSuggestedTarget(
                    chosen.Id,
                    RosterLabel(chosen),
                    candidate.CanonicalAddress ?? "",
                    "learn_match_slot_history"),
                Alternatives = ImmutableCollectionsMarshal.AsImmutableArray(
                    matches.Where(match => match.Id != chosen.Id).Select(match =>
                    new HardwareLearnTargetOption(
                        match.Id,
                        RosterLabel(match),
                        candidate.CanonicalAddress ?? "")).ToArray())
            };
        }
        // Without slot history every match is offered and the reviewer must choose.
        return Clear(candidate) with
        {
            Alternatives = ImmutableCollectionsMarshal.AsImmutableArray(
                matches.Select(match => new HardwareLearnTargetOption(
                match.Id,
                RosterLabel(match),
                candidate.CanonicalAddress ?? "")).ToArray()),
            OpenQuestion = "learn_question_several_roster_matches"
        };
    }

    /// <summary>
    /// Groups candidates by kind string, lists known kinds in KindOrder order and any others after
    /// them by ordinal name. Each entry holds the total, the pending candidates still carrying a
    /// question, and the bound ones.
    /// </summary>
    private static ImmutableArray<HardwareLearnKindCount> Counts(
        ImmutableArray<HardwareLearnStoreCandidate> candidates)
    {
        return ImmutableCollectionsMarshal.AsImmutableArray(
            candidates.GroupBy(row => row.Kind, StringComparer.Ordinal)
            .OrderBy(group => KindOrder(group.Key))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new HardwareLearnKindCount(
                group.Key,
                group.Count(),
                group.Count(row => row.State == "Pending" &&
                                   row.OpenQuestion is not null),
                group.Count(row => row.Bound is not null)))
            .ToArray());
    }

    /// <summary>
    /// Resets all four review fields and keeps everything else on the candidate.
    /// </summary>
    private static HardwareLearnStoreCandidate Clear(HardwareLearnStoreCandidate candidate) =>
        candidate with
        {
            Suggested = null,
            Alternatives = [],
            OpenQuestion = null,
            Bound = null
        };

    /// <summary>
    /// Joins road name and number and appends the name unless the road text already contains it,
    /// ignoring case. "UP", "844", "Big Boy" gives "UP 844 · Big Boy"; a name of "up 844" gives
    /// just "UP 844"; an empty road gives the name alone.
    /// </summary>
    private static string RosterLabel(HardwareLearnRosterItem row)
    {
        var road = $"{row.RoadName} {row.RoadNumber}".Trim();
        return road.Length == 0
            ? row.Name
            : road.Length > 0 && row.Name.Length > 0 &&
              !road.Contains(row.Name, StringComparison.OrdinalIgnoreCase)
                ? $"{road} · {row.Name}"
                : road;
    }

    /// <summary>
    /// Fallback chain for a bound label: the candidate's own display label, then the
    /// materialization's, then the first layout target's, then the roster row with the bound id,
    /// else an empty string.
    /// </summary>
    private static string Label(
        HardwareLearnStoreCandidate candidate,
        HardwareLearnMaterialization? materialization,
        OrganizationHardwareLearnTarget? target,
        ImmutableArray<HardwareLearnRosterItem> roster,
        Guid bound)
    {
        if (!string.IsNullOrEmpty(candidate.DisplayLabel))
            return candidate.DisplayLabel;
        if (!string.IsNullOrEmpty(materialization?.DisplayLabel))
            return materialization.DisplayLabel;
        if (!string.IsNullOrEmpty(target?.Label))
            return target.Label;
        var rosterRow = roster.FirstOrDefault(item => item.Id == bound);
        return rosterRow is null ? "" : RosterLabel(rosterRow);
    }

    /// <summary>
    /// Fixed display order for known kinds; unknown kinds share the last slot and are then sorted
    /// by name in Counts.
    /// </summary>
    private static int KindOrder(string kind) => kind switch
    {
        "Locomotive" => 0,
        "Sensor" => 1,
        "Turnout" => 2,
        "Signal" => 3,
        _ => 4
    };
}
