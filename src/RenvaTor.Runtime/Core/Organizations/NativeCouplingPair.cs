using System.IO;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

// ============================================================================================
// The in-memory Native composition
// /coupling ledger: one coupling PAIR a Native "couple … and run together" join creates, and one
// composition END of a train it touches (WAYBLOCK_COUPLING_MODEL.md §3.4).
// ============================================================================================

/// <summary>
/// One composition end of an ARMED coupling pair — the END of THIS pair's own packet ("let this train couple ON"), the
/// exact Native shape of the Custom <c>JoinCompositionEnd</c> the couple-mode evaluator
/// (<c>JoinCouplingReservationEvaluator</c>) applies per pair occurrence: an END is a <i>train</i>, never a locomotive
/// (WAYBLOCKS_RENVATOR_INTERLOCKING_ARCHITECTURE.md #7) — the member's <see cref="LocomotiveId"/> and the travel
/// that way (<c>FacingForward</c>: it runs pack-east when the PACK is west, and vice versa — per file/span, never one
/// composition direction; SERVER_SIMULATION_PHASE1_ACC.md §3.3 item 4). Mirrors <c>NativeCompositionEnd</c> (in
/// RenvaTor.Runtime.Server). <para>
/// First CONSUMER: nothing here builds one — the Native <c>ExecuteJoinAsync</c> head still reads its JOIN clause
/// from Custom <c>planned_couple</c> vertices, and its eventual transliteration constructs the ENDS
/// from the couple observation and hands them to the server.
/// </para>
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeCompositionUnit(
    [property: JsonRequired] Guid LocomotiveId,
    [property: JsonRequired] bool FacingForward,
    // ABI 3.6: leading (PACK-side) rolling-stock cars the join's observation declared ATTACHED ahead of the
    // reporting locomotive. A span index past CarsAhead + the locomotive is TAIL rolling stock.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int CarsAhead = 0);

/// <summary>
/// One ARMED coupling PAIR — a Native "couple … and run together" join, live across two tableau moves and applied by the
/// third (the match-semantics exception): "let this train couple ON", consumed
/// once the match-pass reports the SECOND train arrived (<c>PairConclusion.Joined</c>), or lapsed on the SWEEP at
/// <see cref="ArmedUntilUtc"/> (<c>PairConclusion.Lapsed</c>). Mirrors the Custom planned_couple / JoinTransaction
/// lifecycle (WAYBLOCK_COUPLING_MODEL.md §3.3). Server-TRANSIENT: lost on a server restart — the arming's own promise made
/// good (the match-pass re-arms from a fresh force5e); the 2026-11-06 Q-pass audit settled the restart question — durable
/// the moment the pair Applies, and a by-design in-memory ledger until first Apply
/// (SERVER_SIMULATION_PHASE1_ACC.md §3.10 item 7d + the 2026-11-06 wrap note).
/// <para>
/// <paramref name="PrimaryEnd"/> is the END of the packet's PRIMARY train (<c>TO_BE_JOINED_TRAIN_NAME</c> — the one whose
/// block holders survive the Apply, SERVER_SIMULATION_PHASE1_ACC.md §3.3 preflight (h)); <paramref name="SecondaryEnd"/>
/// the train that arrives to couple on — the Custom <c>JoinDirection</c>=<c>pack_west</c> reading when THAT end is the
/// east one (the arr_hdg bearing: WEST), anything else reads <c>pack_east</c> (the logged <c>pack_east</c> fallback;
/// a later change removes <c>JoinDirection</c> altogether). <paramref name="WayBlockIds"/> is the way-block set captured from
/// the observed stock at Arm: the Apply moves exactly these, and a latest-head departure releases exactly this (ACC
/// §3.10 item 7d — a split-off remainder that is the LATEST head cascades its JOIN; an UNreserved stranded member (a
/// reservation that escaped the on-land sweep, the 8th-pass find) falls back to the live footprint at release;
/// SegmentAdvanced is PASSIVE — advance preserves every pair).
/// </para>
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeCouplingPair(
    [property: JsonRequired] Guid PrimaryTrainId,
    [property: JsonRequired] Guid SecondaryTrainId,
    [property: JsonRequired] bool Armed,
    [property: JsonRequired] NativeCompositionEnd PrimaryEnd,
    [property: JsonRequired] NativeCompositionEnd SecondaryEnd,
    [property: JsonRequired] ImmutableArray<Guid> WayBlockIds,
    [property: JsonRequired] ImmutableArray<NativeSharedBlock> Shared,
    [property: JsonRequired] DateTimeOffset? ArmedUntilUtc)
{
    /// <summary>True when <paramref name="trainId"/> is one of the pair's two trains.</summary>
    internal bool Names(Guid trainId) => PrimaryTrainId == trainId || SecondaryTrainId == trainId;

    /// <summary>The OTHER train of the pair — the one a consumed Apply/Join enumerates alongside the applying train
    /// itself. Defensive on an id that names neither train of the pair.</summary>
    internal Guid Other(Guid trainId)
    {
        // An id matches at most one branch only when the two trains differ; if both ids were
        // equal, the primary branch would always win.
        if (trainId == PrimaryTrainId)
        {
            // Maps primary to secondary; the pair is symmetric, so the caller can hold either
            // train's id.
            return SecondaryTrainId;
        }

        if (trainId == SecondaryTrainId)
        {
            return PrimaryTrainId;
        }

        // An id naming neither train throws rather than returning a default Guid, so a caller
        // never enumerates an unrelated or empty train as the partner.
        throw new InvalidDataException("native_composition_pair_invalid");
    }

    /// <summary>The composition end <paramref name="trainId"/> reports on for THIS packet — the head a JOIN OBSERVATION
    /// judges against and the survivor end an Apply lifts (the Custom <c>JoinTransaction.EndFor</c> parity). Defensive on
    /// an id that names neither train of the pair.</summary>
    internal NativeCompositionEnd EndOf(Guid trainId)
    {
        // Same lookup order as Other: the primary is checked first, so a pair naming one train on
        // both sides always reports PrimaryEnd.
        if (trainId == PrimaryTrainId)
        {
            return PrimaryEnd;
        }

        if (trainId == SecondaryTrainId)
        {
            return SecondaryEnd;
        }

        // Throws on a foreign id instead of guessing an end; a wrong end would make a join judge
        // or lift the wrong head.
        throw new InvalidDataException("native_composition_pair_invalid");
    }

    /// <summary>The holder the ledger records for <paramref name="blockId"/> on this pair, or null on a block this pair
    /// does not cover — the observed reality the Apply applies (SERVER_SIMULATION_PHASE1_ACC.md §3.10 item 7d).</summary>
    internal Guid? HolderOf(Guid blockId) => Shared.FirstOrDefault(row => row.BlockId == blockId)?.HolderTrainId;

    // ABI 3.5: each train's joined footprint exactly as the Arm tableau's ABI-3.1 reality rows carried it.
    // Reading surface only (inspect / keys --json): the packet pin keeps every armed train's OWN reality at its arm; Apply
    // and release stay way-block/shared-set based. Empty on a pairing restored WITHOUT bodies, such as a pre-3.5 buffer
    // entry inflated back before the upgrade.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<NativeCouplingBody> Bodies { get; init; } = ImmutableArray<NativeCouplingBody>.Empty;

    /// <summary>The armed train's own joined footprint, or empty when this pairing carries no body for it (a pre-3.5
    /// restore): the runtime's presence sentence then reads the plain live footprint, the pre-3.5 shape.</summary>
    internal ImmutableArray<NativeSimulationTrackSpan> BodyOf(Guid trainId) => Bodies.IsDefault
        ? ImmutableArray<NativeSimulationTrackSpan>.Empty
        : Bodies.FirstOrDefault(row => row.TrainId == trainId)?.Footprint ?? ImmutableArray<NativeSimulationTrackSpan>.Empty;
}

/// <summary>One armed train's joined footprint — the reality its ARRIVING reservation prints and the survival rule reads:
/// OWN bodies are extent-checked against it, an UNREADABLE coincident body lets the arriving request advance (the ABI-3.1
/// contract). Empty on a ledger buffer written before ABI 3.5.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeCouplingBody(
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrackSpan> Footprint);

/// <summary>
/// One shared block of an armed pair: the holder the LEDGER records on it — SERVER_SIMULATION_PHASE1_ACC.md §3.10 item 7d
/// "ownership is per observed reality".
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSharedBlock(
    [property: JsonRequired] Guid BlockId,
    [property: JsonRequired] Guid HolderTrainId);
