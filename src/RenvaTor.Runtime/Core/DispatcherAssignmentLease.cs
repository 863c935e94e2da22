namespace RenvaTor.Runtime.Core;

/// <summary>
/// One dispatcher assignment: the persona that holds it, its id and generation, the era it is
/// worked in and the actor that speaks for it. It stays current until its issuer withdraws it or
/// retires; work published through it runs only while it is current.
/// </summary>
internal sealed class DispatcherAssignmentLease(
    DispatcherAssignmentIssuer issuer,
    Guid assignmentId,
    Guid personaId,
    long generation,
    string era,
    ManualSwitchActor actor)
{
    internal const string ChangedReason = "dispatcher_assignment_changed";

    internal DispatcherAssignmentIssuer Issuer { get; } = issuer;
    internal Guid AssignmentId { get; } = assignmentId;
    internal Guid PersonaId { get; } = personaId;
    internal long Generation { get; } = generation;
    internal string Era { get; } = era;
    internal ManualSwitchActor Actor { get; } = actor;

    /// <summary>The identity, territory, sources and permissions the assignment was issued with.</summary>
    internal DispatcherAssignmentBinding Binding { get; init; } = null!;

    internal bool IsCurrent => Issuer.IsCurrent(this);

    /// <summary>
    /// Why this assignment may not act on <paramref name="target"/> in the given runtime and layout,
    /// or null.
    /// </summary>
    internal string? Refusal(Guid runtimeEpoch, Guid layoutId, string action, string target)
    {
        if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(target))
            return "dispatcher_assignment_target_invalid";
        if (runtimeEpoch != Issuer.RuntimeEpoch || layoutId != Issuer.LayoutId)
            return "dispatcher_assignment_scope_changed";
        return IsCurrent ? null : ChangedReason;
    }

    /// <summary>Whether this assignment, while current, may act on <paramref name="target"/>.</summary>
    internal bool Permits(string action, string target) =>
        !string.IsNullOrWhiteSpace(action) && !string.IsNullOrWhiteSpace(target) && IsCurrent;

    /// <summary>Why <paramref name="actor"/> may not act under this assignment, or null.</summary>
    internal string? ActorReason(ManualSwitchActor? actor) =>
        actor is not null && ReferenceEquals(actor.Dispatcher, this) ? null : "dispatcher_actor_mismatch";

    /// <summary>Runs <paramref name="work"/> while this assignment is current, else <paramref name="changed"/>.</summary>
    internal T Publish<T>(Func<T> work, Func<T> changed)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(changed);
        return Issuer.Publish(this, work, changed);
    }

    public override string ToString() => $"DispatcherAssignmentLease {{ AssignmentId = {AssignmentId:D} }}";
}
