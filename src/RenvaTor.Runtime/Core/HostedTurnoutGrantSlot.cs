namespace RenvaTor.Runtime.Core;

/// <summary>
/// The one hosted turnout grant a hosted cab client may hold. Issuing replaces and retires the
/// previous grant; revoking, closing and replacing each return the drain of writes still running
/// under the grant that was retired. A closed slot never opens again; a suspended one admits no
/// writes until it is resumed.
/// </summary>
internal sealed class HostedTurnoutGrantSlot
{
    private static readonly HardwareWriteDrain NoWrites = new(0, Task.CompletedTask);

    private readonly object gate = new();
    private bool open = true;
    private bool suspended;
    private HostedTurnoutGrant? current;

    internal HostedTurnoutGrantSlotSnapshot Snapshot()
    {
        lock (gate) return new HostedTurnoutGrantSlotSnapshot(open, suspended, current);
    }

    /// <summary>True while the grant is this slot's current one and the slot is open and not suspended.</summary>
    internal bool Admits(HostedTurnoutGrant grant)
    {
        lock (gate) return open && !suspended && ReferenceEquals(current, grant);
    }

    /// <summary>
    /// Refused when the slot is closed or suspended, or the grant is already retired. On success
    /// the drain is that of the grant it replaced, or null when the slot held none.
    /// </summary>
    internal bool TryIssue(HostedTurnoutGrant grant, out HardwareWriteDrain? drain)
    {
        ArgumentNullException.ThrowIfNull(grant);
        drain = null;
        lock (gate)
        {
            if (!open || suspended || grant.Retired) return false;
            var previous = current;
            current = grant;
            drain = previous?.Retire();
            return true;
        }
    }

    /// <summary>
    /// Retires the current grant when it is the one named, or whatever grant is current when none
    /// is named. A grant id that is not current changes nothing.
    /// </summary>
    internal HardwareWriteDrain Revoke(Guid? grantId)
    {
        lock (gate)
        {
            if (current is null || (grantId is { } id && current.Identity != id)) return NoWrites;
            var retiring = current;
            current = null;
            return retiring.Retire();
        }
    }

    internal HardwareWriteDrain Close()
    {
        lock (gate)
        {
            open = false;
            suspended = false;
            var retiring = current;
            current = null;
            return retiring?.Retire() ?? NoWrites;
        }
    }

    internal void Suspend()
    {
        lock (gate)
        {
            if (open) suspended = true;
        }
    }

    internal void Resume()
    {
        lock (gate)
        {
            if (open) suspended = false;
        }
    }
}
