namespace RenvaTor.Runtime.Core;

/// <summary>
/// Crew evidence for NPC crew work in one operating session: the mounted crew evidence, the local
/// session it is read for, and when it was observed. The session must belong to the evidence's layout.
/// </summary>
internal sealed record NpcCrewEvidence(MountedCrewEvidence Crew, LocalPackageSession Session, DateTimeOffset ObservedAtUtc)
{
    internal static NpcCrewEvidence Read(MountedCrewEvidence crew, LocalPackageSession session, DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(crew);
        ArgumentNullException.ThrowIfNull(session);
        if (session.LayoutId != crew.LayoutId) throw new InvalidDataException("npc_crew_session_layout_mismatch");
        return new NpcCrewEvidence(crew, session, observedAtUtc);
    }
}
