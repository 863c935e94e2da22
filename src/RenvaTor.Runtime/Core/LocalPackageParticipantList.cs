namespace RenvaTor.Runtime.Core;

/// <summary>
/// The participants of one local operating session; a reason means the list was refused.
/// </summary>
internal sealed record LocalPackageParticipantList(Guid OpsSessionId, IReadOnlyList<LocalPackageParticipant> Participants, string? Reason)
{
    internal bool Accepted => Reason is null;
}
