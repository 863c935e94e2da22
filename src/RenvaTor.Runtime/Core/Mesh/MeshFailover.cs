namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Self-healing decisions (mesh.md §5; formal/IMPL.md §4.10 P10) — pure algorithm
/// over (flag, detection outcome) → chosen action, no mesh state and no side
/// effects of its own. Core never reads config —
/// the caller passes the configured flag and the configured failover mode
/// string, exactly like <see cref="MeshElection.Prefers"/> takes no platform
/// state of its own.
/// </summary>
/// <remarks>
/// TLA+ counterpart: none — self-healing is an algorithm, not a state machine
/// (formal/IMPL.md §4.10's expected TLA of "(none — algorithm)").
/// </remarks>
internal static class MeshFailover
{
    /// <summary>What this node does when it holds the source tenure and loses
    /// contact with the mesh (formal/IMPL.md §4.10 P10; mesh.md §5): re-home the
    /// source seat onto the newly elected holder when
    /// <see cref="RuntimeInstanceOptions.SequencerRehomeOnPrimaryLoss"/> is on,
    /// else engage a layout-wide hard stop
    /// (<c>source_problem_mesh_primary_lost</c>).</summary>
    internal static MeshFailoverAction OnPrimaryLost(bool sequencerRehomeOnPrimaryLoss)
        => sequencerRehomeOnPrimaryLoss
            ? MeshFailoverAction.RehomeSequencer
            : MeshFailoverAction.EngageHardStop;

    /// <summary>What this node does when it holds the clock master
    /// tenure and loses mesh contact (formal/Mesh.tla
    /// "ClockFailover"; mesh.md §5): the configured
    /// <see cref="RuntimeInstanceOptions.ClockFailoverMode"/> string, mapped to a
    /// deterministic, testable action. <c>auto_elect</c> elects a new clock master;
    /// anything else stops the clock.</summary>
    internal static MeshFailoverAction OnClockMasterLost(string clockFailoverMode)
        => clockFailoverMode switch
        {
            "auto_elect" => MeshFailoverAction.ElectClockMaster,
            "hard_stop" => MeshFailoverAction.StopClock,
            _ => MeshFailoverAction.StopClock,
        };
}
