namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Reference-operation election (mesh.md §5; formal/IMPL.md §4.7) — pure functions
/// that rank members for the role, settle two peers' competing reports, and pick
/// a clock master under BUS-less operation. No clock of their own.
/// </summary>
/// <remarks>
/// TLA+ counterpart: none yet — checking.md recorded "no
/// formal/ReferenceOperationElection.tla to have a TLC counterpart for the
/// candidate dial-back settlement barrier." The authority-level actions
/// formal/IMPL.md §4.7 gives (assume/fail/return) are now modeled as
/// `NeverExcludeDuringOutage` and `ReturnParksAsvn` in formal/Mesh.tla and
/// checked there.
/// </remarks>
internal static class MeshElection
{
    /// <summary>One member's claim to the role: whether its own source currently
    /// holds tenure, whether it has Bus hardware, and its CPU benchmark score; all
    /// are supplied by the caller (Core holds no platform knowledge).</summary>
    internal readonly record struct Candidate(
        Guid NodeId,
        bool HasSourceTenure,
        bool HasHardwareIo,
        double? CpuScore);

    /// <summary>Strict preference (§4.7): tenure beats no tenure; BUS hardware beats
    /// no-Bus; a higher benchmark beats a lower (no score ranks below any score);
    /// the greater stable identifier breaks the tie.</summary>
    internal static bool Prefers(Candidate candidate, Candidate incumbent)
    {
        if (candidate.HasSourceTenure != incumbent.HasSourceTenure)
        {
            // Tenure outranks everything else; a tenure holder is preferred even when it has no
            // hardware and the lowest score.
            return candidate.HasSourceTenure;
        }

        if (candidate.HasHardwareIo != incumbent.HasHardwareIo)
        {
            // Bus hardware is checked only once tenure is equal, so a hardware-capable node never
            // displaces a tenure holder through Prefers.
            return candidate.HasHardwareIo;
        }

        // A missing score maps to -1 so it ranks below any real score, provided real benchmark
        // scores are never below -1. The comparison then stays a strict order, so Best and Meet
        // agree on the winner.
        var theirs = candidate.CpuScore ?? -1;
        var mine = incumbent.CpuScore ?? -1;
        if (theirs != mine)
        {
            return theirs > mine;
        }

        // Stable identity is the last resort, and only a strict win returns true,
        // so exactly one of the pair ever reads as preferred to the other.
        return string.CompareOrdinal(
            candidate.NodeId.ToString("D"),
            incumbent.NodeId.ToString("D")) > 0;
    }

    /// <summary>Resolution between two reports for the role (§4.7 "Conflict"
    /// clause; mesh.md §5). <c>Conflict</c> is reported for any tenure:tenure
    /// dispute, which belongs in the <c>source_conflict</c> outcome path rather
    /// than any single node's convergence pass. When exactly one side holds
    /// tenure, that side wins; otherwise the later term wins, and at equal terms
    /// <see cref="Prefers"/> decides.</summary>
    internal static MeshMergeOutcome Meet(
        Candidate mine, long myTerm, Candidate theirs, long theirTerm)
    {
        if (mine.HasSourceTenure && theirs.HasSourceTenure)
        {
            // Two tenure holders cannot be settled by term or rank here; the caller routes this
            // case to the conflict outcome path instead.
            return MeshMergeOutcome.Conflict;
        }

        if (mine.HasSourceTenure != theirs.HasSourceTenure)
        {
            // Exactly one side holds tenure: the holder keeps, the other yields.
            // Never Conflict.
            return mine.HasSourceTenure
                ? MeshMergeOutcome.Keep
                : MeshMergeOutcome.Yield;
        }

        // Heard-about-a-newer-handoff-always-wins (§4.7; formal/Mesh.tla
        // `AcceptForward`) — any receipt at a strictly later claim_term than
        // this node's own yields; an earlier one keeps.
        if (myTerm != theirTerm)
        {
            // Term is compared before rank, so a lower-ranked peer at a later term still makes
            // this node yield.
            return myTerm > theirTerm ? MeshMergeOutcome.Keep : MeshMergeOutcome.Yield;
        }

        // At equal terms this node yields only on a strict win by the peer, so two peers comparing
        // each other never both yield.
        return Prefers(theirs, mine) ? MeshMergeOutcome.Yield : MeshMergeOutcome.Keep;
    }

    /// <summary>The best candidate under <see cref="Prefers"/>, or <c>null</c> when
    /// there are none; on an exact tie the earlier candidate stays. No final-leg
    /// exclusion inside — the role's whole point is that one node is <i>allowed</i>
    /// to win again (axiom 18).</summary>
    internal static Candidate? Best(IEnumerable<Candidate> candidates)
    {
        Candidate? best = null;
        foreach (var candidate in candidates)
        {
            // A candidate replaces the current best only on a strict win, so among equals the
            // first one seen is kept. For example, two nodes with identical flags and scores
            // resolve by id, not by order.
            if (best is { } current && !Prefers(candidate, current))
            {
                continue;
            }

            best = candidate;
        }

        return best;
    }

    /// <summary>Clock-master election under BUS-less reference operation (mesh.md §5;
    /// formal/IMPL.md §4.7; P6.10). Every candidate is ranked with its tenure and
    /// hardware flags cleared, so the CPU benchmark decides and the stable node id
    /// breaks the tie. Returns the elected node's id, or <c>null</c> when there are
    /// no candidates. Pure: no mesh state, no <c>now</c> dependency.</summary>
    internal static Guid? BestClockMaster(IEnumerable<Candidate> candidates) =>
        Best(candidates.Select(candidate => candidate with
        {
            HasSourceTenure = false,
            HasHardwareIo = false,
        }))?.NodeId;
}
