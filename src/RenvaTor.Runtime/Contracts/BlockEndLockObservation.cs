namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One end of one block held still, as the simulation reports it and as the
/// editor stores it.
///
/// <para><see cref="BlockName"/> is carried so a maintained panel elsewhere on
/// the layout can say which block holds a train before any block panel is
/// drawn there. <see cref="Dormant"/> means the host has no track loaded right
/// now and the record is being presented verbatim; the editor must not
/// overwrite it from that, and must say the session needs starting for the
/// lock to mean anything.</para>
/// </summary>
public sealed record BlockEndLockObservation(
    Guid BlockId,
    string End,
    string Kind,
    string Source,
    Guid? WhoId,
    string? WhoName,
    string? Reason,
    DateTimeOffset LockedAtUtc)
{
    /// <summary>
    /// Optional and outside the positional constructor, so a row without it still validates; a name
    /// longer than the shared limit fails ValidRow.
    /// </summary>
    public string? BlockName { get; init; }

    /// <summary>
    /// Defaults to false, so a record reads as live unless the host marks it otherwise.
    /// </summary>
    public bool Dormant { get; init; }

    /// <summary>
    /// False only for <c>{"available":true}</c>, which an older simulation
    /// writes and which means the host is alive but cannot name rows. It must
    /// not read as a confirmed empty list: the editor keeps its own record and
    /// says the host publishes nothing yet.
    /// </summary>
    public bool Saved { get; init; } = true;
}
