using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One operator's grant that lets one hosted cab client throw a fixed set of hand-lever points. It
/// is captured under the runtime source's tenure and lives in the client's panel-grant slot; it
/// admits a write only while it is the slot's current grant, the slot is open and not suspended,
/// the source tenure still holds and the point is one it names. Retiring it closes further writes
/// and returns a drain of those still running.
/// </summary>
internal sealed class HostedTurnoutGrant
{
    private readonly object gate = new();
    private readonly HardwareWriteLifetime writes = new();
    private bool retired;

    internal HostedTurnoutGrant(
        Guid actor,
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        RuntimeSourceAdmission admission,
        IEnumerable<TurnoutIdentity> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var allowed = points.ToImmutableHashSet();
        if (actor == Guid.Empty || source is null || client is null || admission is null ||
            client.SourceIdentity != source.Identity || allowed.IsEmpty ||
            allowed.Any(point => !point.IsValid))
        {
            throw new InvalidDataException("hosted_turnout_grant_invalid");
        }
        Identity = Guid.NewGuid();
        ActorId = actor;
        Source = source;
        Client = client;
        Admission = admission;
        AllowedPoints = allowed;
    }

    internal Guid Identity { get; }
    internal Guid ActorId { get; }
    internal HostedCabSourceHandle Source { get; }
    internal HostedCabClientHandle Client { get; }
    internal RuntimeSourceAdmission Admission { get; }
    internal ImmutableHashSet<TurnoutIdentity> AllowedPoints { get; }

    internal bool Retired { get { lock (gate) return retired; } }

    /// <summary>
    /// Admits one direct turnout write under this grant, or returns null when the grant is retired
    /// or no longer current in its slot, the source tenure has ended, or the point is not granted.
    /// </summary>
    internal HardwareWriteUse? TryEnter(NativeDirectTurnoutAdmission direct)
    {
        ArgumentNullException.ThrowIfNull(direct);
        if (!AllowedPoints.Contains(direct.Point) || !Admission.Proof.IsValid ||
            !Client.PanelGrants.Admits(this))
        {
            return null;
        }
        lock (gate)
        {
            return retired ? null : writes.TryEnter();
        }
    }

    /// <summary>Closes the grant to new writes; the drain covers the writes already admitted.</summary>
    internal HardwareWriteDrain Retire()
    {
        lock (gate)
        {
            retired = true;
            return writes.Capture();
        }
    }
}
