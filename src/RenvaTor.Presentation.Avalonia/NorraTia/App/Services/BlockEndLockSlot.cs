using System;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// One measured reservation against one end of one block, named the way a
/// person reads it: <em>which</em> reservation of the block, and at which
/// end.
///
/// <para>One block end can carry several locks at once, so each slot names
/// the block it stands against as well as the end.</para>
/// </summary>
public sealed record BlockEndLockSlot(
    Guid BlockId,
    string End,
    string Kind,
    string BlockLabel,
    string EndWords)
{
    /// <summary>
    /// The lock's position, as the block-end lock protocol names it for this
    /// end and kind.
    /// </summary>
    public string Position => BlockEndLockProtocol.Position(End, Kind);

    /// <summary>
    /// The kind of the reservation in plain words: <c>entry</c> for an entry
    /// lock, <c>exit</c> for any other.
    /// </summary>
    public string KindWord => Kind == "Entry"
        ? "entry"
        : "exit";

    /// <summary>
    /// One slot as the tip and the screen reader say it, without the block:
    /// <c>entry at the West end</c>, <c>exit at the West end</c>.
    /// </summary>
    public string SlotWords => $"{KindWord} at the {EndWords} end";
}
