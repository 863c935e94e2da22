namespace RenvaTor.Runtime.Core;

/// <summary>
/// One route's claim: its phase, the train that holds it, the one occupied block the train may
/// start from, the tenure that names this claim and, while a release waits, the deferred release.
/// The Idle claim is one shared instance, so a release can be recognised by reference.
/// </summary>
public sealed class RouteClaimState
{
    private static readonly RouteClaimState idle = new(SignalRoutePhase.Idle, "", null, null, null);

    private RouteClaimState(
        SignalRoutePhase phase, string trainId, Guid? allowedOccupiedBlock, Guid? tenureId,
        DeferredRouteRelease? deferredRelease)
    {
        Phase = phase;
        TrainId = trainId;
        AllowedOccupiedBlock = allowedOccupiedBlock;
        TenureId = tenureId;
        DeferredRelease = deferredRelease;
    }

    public SignalRoutePhase Phase { get; }
    public string TrainId { get; }
    public Guid? AllowedOccupiedBlock { get; }
    public Guid? TenureId { get; }
    public DeferredRouteRelease? DeferredRelease { get; }

    /// <summary>The shared unclaimed state.</summary>
    public static RouteClaimState Idle() => idle;

    /// <summary>A claimed route in any phase but the deferred release.</summary>
    public static RouteClaimState Live(
        SignalRoutePhase phase, string trainId, Guid? allowedOccupiedBlock, Guid? tenureId = null)
        => phase == SignalRoutePhase.Idle
            ? idle
            : new(phase, trainId ?? "", allowedOccupiedBlock, tenureId, null);

    /// <summary>A claimed route whose release waits for the schedule's members.</summary>
    public static RouteClaimState Pending(
        string trainId, Guid? allowedOccupiedBlock, Guid? scheduleId, IEnumerable<string> memberIds)
        => new(SignalRoutePhase.ReleasePending, trainId ?? "", allowedOccupiedBlock, null,
            new DeferredRouteRelease(scheduleId, memberIds.ToArray()));

    public RouteClaimState WithTenure(Guid tenureId)
        => Phase == SignalRoutePhase.Idle
            ? idle
            : new(Phase, TrainId, AllowedOccupiedBlock, tenureId, DeferredRelease);

    /// <summary>
    /// Idle holds nothing; every other phase holds a tenure; only ReleasePending holds a
    /// deferred release.
    /// </summary>
    public void CheckInvariant()
    {
        if (Phase == SignalRoutePhase.Idle)
        {
            if (TrainId.Length != 0 || AllowedOccupiedBlock is not null || TenureId is not null
                || DeferredRelease is not null)
                throw new InvalidOperationException("route_claim_idle_not_empty");
            return;
        }
        if (TenureId is not { } tenure || tenure == Guid.Empty)
            throw new InvalidOperationException("route_claim_tenure_missing");
        if ((Phase == SignalRoutePhase.ReleasePending) != (DeferredRelease is not null))
            throw new InvalidOperationException("route_claim_deferred_release_mismatch");
    }
}

/// <summary>A release held back until the schedule's members are released with it.</summary>
public sealed record DeferredRouteRelease(Guid? ScheduleId, IReadOnlyList<string> MemberIds);
