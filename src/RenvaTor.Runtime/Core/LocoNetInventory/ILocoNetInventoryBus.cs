namespace RenvaTor.Runtime.Core.LocoNetInventory;

/// <summary>
/// Everything inventory's LocoNet work needs from the wire beyond bytes: the inbound listen is
/// <see cref="LocoNetCommandStation"/>'s own single reader (inventory borrows it rather than opening a
/// second reader), and every step a "global" exchange takes unwound before <see cref="InterrogateAsync"/>
/// returns - on success, not-present, cancellation, AND fault - so the ordinary dispatch
/// path is connected the instant inventory returns (reasons: CONFIG-HARDWITNESS-CHAT-02,
/// "hardware-only station invisible via every normal membership query").
/// </summary>
internal interface ILocoNetInventoryBus
{
    /// <summary>
    /// Drops any stale inbound bytes before an exchange, so a leftover frame is never read as the
    /// reply to a new query.
    /// </summary>
    void Flush();

    /// <summary>LocoNet 1.1 <c>OPC_PEER_XFER</c> SV-mode-exit write (SLOT 0, FUNC <c>0x04</c> - Uhlenbrock's own documented path out of
    /// RUN/SLOT mode); false on cancel or transport loss. Reasons: CONFIG-HARDWITNESS-LN-POWER-MODE.</summary>
    Task<bool> SetModeAsync(CancellationToken cancellation);

    /// <summary>
    /// LocoNet 1.1 <c>0x0C 7-byte NULL MOVE</c> standing READ PAGE-1 SV ("LocoNetSV1.1.pdf" table on
    /// the SV1 read flow): the command station reports a non-running one via SUMMARY's DEC_MOD field (intro clause 5).
    /// Deadline-armed over the least-busy loco candidate (intro
    /// clause 4). [SV1Read] Reasons: CONFIG-HARDWITNESS-LN-CI-SUCCESS.
    /// </summary>
    Task<bool> ReadSlotAsync(byte[] query, CancellationToken cancellation);

    /// <summary>
    /// Unwinds one read-table attempt whose timer has not expired yet (load-request retry, or a read-table entry that served its purpose), so an entry
    /// nothing will ever resolve never keeps answering a LATER query's distinct reply bytes (reasons:
    /// CONFIG-HARDWITNESS-LN-STALE-SV, intro clause 11).
    /// </summary>
    void EndSlotRead(byte[] query);

    /// <summary>
    /// Stand-off write whose own half-second deadline expired unanswered: a class-3 NEGATIVE ACKNOWLEDGE
    /// pending ON LINE <c>OPC_LONG_ACK</c> claims the read for its own keepalive diagnosis (intro
    /// clauses 7/11, reasons: CONFIG-HARDWITNESS-LN-DECLARED, -LN-NACK-SETTLE).
    /// </summary>
    Task<bool> AskAsync(byte[] query, CancellationToken cancellation);

    /// <summary>
    /// Slot reads and asks are well-behaved (not serialized against each other): inventory serializes
    /// its ENTIRE duration against every OTHER LocoNet waiter itself rather than excluding these
    /// per-call (reasons: CONFIG-HARDWITNESS-LN-SV1/-LN-BUGUARD - a non-reentrant wait on the writer's
    /// own lock would fault this very sequence), then <paramref name="listen"/> (the injected
    /// inventory-window drain - one single-reader will, per <see cref="ILocoNetInventoryBus.ReadAsync"/>) runs INSIDE that
    /// whole-duration lock before any probe byte goes out so the window can be drained mid-sequence without taking a second
    /// reader or a nested lock (reasons: CONFIG-HARDWITNESS-LN-RETXON, intro clause 16). Ordinary dispatch traffic FROM THE
    /// DECLARED ADDRESS stays exempt mid-sequence (a foreign master's own CS status broadcast IS the sequence's own answer,
    /// reasons: CONFIG-HARDWITNESS-LN0305-MID-SEQ-EXEMPT) and flows to the claimed reply captor as retransmission traffic.
    /// </summary>
    Task<bool> InterrogateAsync(Func<TimeSpan, Task> listen, CancellationToken cancellation);

    /// <summary>
    /// The same single reader that the command station uses; inventory borrows it and never opens a
    /// second reader of its own.
    /// </summary>
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellation);
}
