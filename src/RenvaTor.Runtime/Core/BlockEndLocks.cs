/*
 * Identifies a lockable block end by block id, end and kind, and records who locked it, why, and
 * when.
 */
namespace RenvaTor.Runtime.Core;

readonly record struct BlockEndSlot(Guid BlockId, string End, string Kind)
{
	internal bool IsValid => BlockId != Guid.Empty &&
		Contracts.BlockEndLockProtocol.ValidEnd(End) &&
		Contracts.BlockEndLockProtocol.ValidKind(Kind);
	internal bool IsEntry => Kind == "Entry";
	public override string ToString() => BlockId.ToString("D") + ":" + End + ":" + Kind;
}

sealed record BlockEndLock(
	BlockEndSlot Slot, string Source, Guid? WhoId, string? WhoName,
	string Reason, DateTimeOffset LockedAtUtc);
