/*
 * Keeps the current set of block-end locks as immutable snapshots. Readers take a snapshot without
 * locking, and writers replace it under one gate. Each change to the set increments Revision.
 * AcknowledgeSaved and SaveFailedNow record how far storage has caught up, and Saved reports this.
 * Restore replaces the whole set and marks it as saved.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

sealed record BlockEndLockSnapshot(
	long Revision,
	ImmutableDictionary<BlockEndSlot, BlockEndLock> Locks, long SavedRevision, bool SaveFailed)
{
	internal static readonly BlockEndLockSnapshot Empty = new(0, ImmutableDictionary<BlockEndSlot, BlockEndLock>.Empty, 0, false);
	internal bool IsEmpty => Locks.IsEmpty;
	/// <summary>
	/// True only when the acknowledged revision has reached Revision and no failure is pending; for
	/// example, Revision 5 with SavedRevision 4 gives false.
	/// </summary>
	internal bool Saved => SavedRevision >= Revision && !SaveFailed;
	internal bool IsLocked(Guid block, string end, string kind)
	=> !Locks.IsEmpty && Locks.ContainsKey(new(block, end, kind));
	internal bool IsLocked(BlockEndSlot slot) => !Locks.IsEmpty && Locks.ContainsKey(slot);
	internal IEnumerable<BlockEndLock> Ordered
	=> Locks.Values.OrderBy(row => row.Slot.BlockId).ThenBy(row => row.Slot.End, StringComparer.Ordinal)
		.ThenBy(row => row.Slot.Kind, StringComparer.Ordinal);
}

sealed class BlockEndLockRegistry
{
	readonly object gate = new();
	BlockEndLockSnapshot snapshot = BlockEndLockSnapshot.Empty;

	internal BlockEndLockSnapshot Snapshot() => Volatile.Read(in snapshot);

	internal void Restore(IEnumerable<BlockEndLock> saved)
	{
		ArgumentNullException.ThrowIfNull(saved);
		lock (gate)
		{
			var builder = ImmutableDictionary.CreateBuilder<BlockEndSlot, BlockEndLock>();
			foreach (var row in saved)
			{
				// Rows with an invalid slot or source are skipped without error. A later row for
				// the same slot overwrites an earlier one, and rows beyond 4096 are ignored, the
				// same cap Lock applies.
				if (row.Slot.IsValid &&
					Contracts.BlockEndLockProtocol.ValidSource(row.Source) &&
					builder.Count < 4096)
					builder[row.Slot] = row;
			}
			// The new revision is used for both Revision and SavedRevision, so the restored set
			// counts as already saved.
			var revision = snapshot.Revision + 1;
			Volatile.Write(ref snapshot, new(
				revision, builder.ToImmutable(), revision, false));
		}
	}

	internal string? Lock(BlockEndLock value, out bool changed)
	{
		ArgumentNullException.ThrowIfNull(value);
		changed = false;
		if (!value.Slot.IsValid) return "block_end_lock_slot_invalid";
		if (!Contracts.BlockEndLockProtocol.ValidReason(value.Reason))
			return "block_end_lock_reason_invalid";
		// Truncates the timestamp to whole milliseconds and gives it a zero offset.
		value = value with
		{
			LockedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(
				value.LockedAtUtc.ToUnixTimeMilliseconds())
		};
		lock (gate)
		{
			var current = snapshot;
			// A lock that matches the existing one in every field except the timestamp changes
			// nothing, so Revision stays put and changed stays false.
			if (current.Locks.TryGetValue(value.Slot, out var existing) && Same(existing, value)) return null;
			// The cap applies only to new slots; replacing an existing slot is allowed even at
			// 4096.
			if (existing is null && current.Locks.Count >= 4096)
				return "block_end_lock_capacity";
			Volatile.Write(ref snapshot, current with
			{
				Revision = current.Revision + 1,
				Locks = current.Locks.SetItem(value.Slot, value)
			});
			changed = true;
			return null;
		}
	}

	internal bool Unlock(BlockEndSlot slot)
	{
		lock (gate)
		{
			var current = snapshot;
			if (!current.Locks.ContainsKey(slot)) return false;
			Volatile.Write(ref snapshot, current with
			{
				Revision = current.Revision + 1,
				Locks = current.Locks.Remove(slot)
			});
			return true;
		}
	}

	internal void AcknowledgeSaved(long revision)
	{
		lock (gate)
		{
			var current = snapshot;
			// An older acknowledgement is ignored so that SavedRevision never moves backward.
			if (revision < current.SavedRevision) return;
			// The failure flag clears only once the acknowledged revision reaches the current one;
			// after a failure at Revision 7, acknowledging 6 leaves it set.
			Volatile.Write(ref snapshot, current with
			{
				SavedRevision = revision,
				SaveFailed = current.SaveFailed && revision < current.Revision
			});
		}
	}

	internal void SaveFailedNow()
	{
		lock (gate)
		{
			var current = snapshot;
			// Skips the snapshot swap when everything is already saved or the failure is already
			// recorded.
			if (current.SavedRevision >= current.Revision || current.SaveFailed) return;
			Volatile.Write(ref snapshot, current with { SaveFailed = true });
		}
	}

	static bool Same(BlockEndLock left, BlockEndLock right)
	=> left.Slot == right.Slot && left.Source == right.Source &&
		left.WhoId == right.WhoId &&
		string.Equals(left.WhoName, right.WhoName, StringComparison.Ordinal) &&
		string.Equals(left.Reason, right.Reason, StringComparison.Ordinal);
}
