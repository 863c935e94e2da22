/*
 * Keeps a lock-guarded projection of engine state, built from full snapshots and incremental event
 * batches, and turns it into an immutable EngineStateView on each read. Snapshot and event folds
 * update per-facet fields under one lock and bump a fold version whenever something actually
 * changes. Reads mark the view live, stale or unavailable by comparing the last contact time
 * against a freshness bound. Each public mutator has an internal WithoutNotification twin that
 * returns the pending Changed notification, so a caller can finish its own work before invoking it
 * outside the lock. If the briefcase history would exceed its capacity, the cache refuses events
 * until a snapshot carrying briefcase state arrives.
 */
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Immutable result of a read. Views the cache builds fill facets only when Availability is
/// PhysicalLive; unavailable views carry just the reason and, when known, the timestamps and epoch.
/// </summary>
public sealed record EngineStateView
{
    /// <summary>
    /// Default age beyond which the last contact counts as stale; the cache constructor can replace
    /// it.
    /// </summary>
    public static readonly TimeSpan FreshnessBound = TimeSpan.FromSeconds(40);
    public const string NeverObservedReason = "engine_state_never_observed";
    public const string StaleReason = "engine_state_stale";
    public const string HistoryCapacityReason = "engine_state_history_capacity";

    /// <summary>
    /// Shared instance returned by every read before the first applied fold, and again after Reset.
    /// </summary>
    public static readonly EngineStateView NeverObserved = new()
    {
        Availability = CtcLiveStateKind.PhysicalUnavailable,
        UnavailableReason = NeverObservedReason,
    };

    public CtcLiveStateKind Availability { get; init; } = CtcLiveStateKind.PhysicalUnavailable;
    public bool IsUnavailable => Availability == CtcLiveStateKind.PhysicalUnavailable;
    public string? UnavailableReason { get; init; }

    public EngineScopeFacet? EngineScope { get; init; }
    public CloudReachabilityFacet? CloudReachability { get; init; }
    public CloudUplinkFacet? CloudUplink { get; init; }
    public MountedPackageFacet? MountedPackage { get; init; }
    public BriefcaseSyncFacet? BriefcaseSync { get; init; }

    public PackageStageFacet? PackageStage { get; init; }
    /// <summary>
    /// Becomes true once any non-null package stage has been folded and stays true until Reset.
    /// </summary>
    public bool PackageStageObserved { get; init; }

    public DateTimeOffset? EngineObservedAtUtc { get; init; }
    public DateTimeOffset? LastContactUtc { get; init; }
    public string? EmitterEpoch { get; init; }

    /// <summary>
    /// True only when a mount facet exists, reports Mounted, and its Role matches "connected_cache"
    /// exactly, with case-sensitive comparison.
    /// </summary>
    public bool HasMountedConnectedCache =>
        MountedPackage is not null &&
        MountedPackage.Mounted &&
        string.Equals(MountedPackage.Role, "connected_cache", StringComparison.Ordinal);
}

public sealed class EngineStateProjectionCache : IEngineStateProjection
{
    /// <summary>
    /// Upper bound on distinct request ids the event fold keeps. A delta for a new id at this count
    /// stops event folding until a snapshot arrives.
    /// </summary>
    public const int MaximumBriefcaseRequests = 1024;

    /// <summary>
    /// Guards all mutable state below. Monitor is re-entrant, so PrepareChanged can take it again
    /// while a fold already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly TimeSpan _freshnessBound;

    private EngineScopeFacet? _scope;
    private CloudReachabilityFacet? _reachability;
    private CloudUplinkFacet? _uplink;
    private MountedPackageFacet? _mount;
    private PackageStageFacet? _packageStage;
    private bool _packageStageObserved;
    /// <summary>
    /// Briefcase requests keyed by RequestId, each paired with the sequence at which its current
    /// facet was stored. The event fold swaps in an edited copy, while the snapshot path edits this
    /// map in place.
    /// </summary>
    private Dictionary<string, (BriefcaseSyncFacet Facet, long Sequence)> _briefcase =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Rising counter that stamps briefcase entries; Reset does not clear it, so sequences keep
    /// growing across resets.
    /// </summary>
    private long _observationOrder;
    private DateTimeOffset? _lastContactUtc;
    private DateTimeOffset? _engineObservedAtUtc;
    private string? _emitterEpoch;
    private bool _everObserved;
    /// <summary>
    /// Bumped on every effective state change and compared with _notifiedFoldVersion to decide
    /// whether observers still need to hear about it.
    /// </summary>
    private long _foldVersion;
    /// <summary>
    /// Together with _lastPublishedAvailability, the pair last acknowledged by a notification in
    /// which every observer returned normally.
    /// </summary>
    private long _notifiedFoldVersion;
    private CtcLiveStateKind _lastPublishedAvailability = CtcLiveStateKind.PhysicalUnavailable;
    /// <summary>
    /// Set when the event fold hits briefcase capacity. While it is set, events are refused and
    /// reads report HistoryCapacityReason; only a snapshot with BriefcaseSync clears it.
    /// </summary>
    private bool _requiresSnapshot;

    public EngineStateProjectionCache(TimeProvider? timeProvider = null, TimeSpan? freshnessBound = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _freshnessBound = freshnessBound ?? EngineStateView.FreshnessBound;
    }

    public event EventHandler? Changed;

    public bool RequiresSnapshot { get { lock (_gate) { return _requiresSnapshot; } } }

    public EngineStateView Current
    {
        get { lock (_gate) { return BuildLocked(); } }
    }

    public void ApplySnapshot(EngineStateSnapshot snapshot, DateTimeOffset contactAt)
    {
        ApplySnapshotWithoutNotification(snapshot, contactAt).Notification?.Invoke();
    }

    /// <summary>
    /// Folds a full snapshot and returns the pending notification instead of raising it. Null
    /// facets in the snapshot keep their current values, while EmitterEpoch and ObservedAt are
    /// overwritten even when null. Contact is noted only when the snapshot is applied.
    /// </summary>
    internal FoldResult ApplySnapshotWithoutNotification(
        EngineStateSnapshot snapshot,
        DateTimeOffset contactAt)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            // During overflow recovery, only a snapshot that carries briefcase state can rebuild
            // the history. Any other snapshot is refused without touching the contact time, so the
            // view can still go stale.
            if (_requiresSnapshot && snapshot.BriefcaseSync is null)
            {
                return new FoldResult(false, PrepareChanged());
            }

            if (snapshot.EngineScope is not null) SetScopeLocked(snapshot.EngineScope);
            if (snapshot.CloudReachability is not null) SetReachabilityLocked(snapshot.CloudReachability);
            if (snapshot.CloudUplink is not null) SetUplinkLocked(snapshot.CloudUplink);
            if (snapshot.MountedPackage is not null) SetMountLocked(snapshot.MountedPackage);
            if (snapshot.PackageStage is not null) SetPackageStageLocked(snapshot.PackageStage);
            if (snapshot.BriefcaseSync is not null) RebaseBriefcaseLocked(snapshot.BriefcaseSync);
            if (_requiresSnapshot)
            {
                _requiresSnapshot = false;
                // Leaving recovery moves the view from the capacity reason back to live or stale,
                // so the version moves even if no facet changed.
                _foldVersion++;
            }
            _emitterEpoch = snapshot.EmitterEpoch;
            _engineObservedAtUtc = snapshot.ObservedAt;
            NoteContactLocked(contactAt);
            return new FoldResult(true, PrepareChanged());
        }
    }

    public void ApplyEvents(IReadOnlyList<EngineStateEvent> events, DateTimeOffset contactAt)
    {
        ApplyEventsWithoutNotification(events, contactAt).Notification?.Invoke();
    }

    /// <summary>
    /// Folds a batch of deltas all-or-nothing: changes build up in locals and a copy of the
    /// briefcase map, and reach the fields only after the whole batch passes. Each delta replaces
    /// its whole facet, with missing flags read as false and a missing generation as 0. Unknown
    /// kinds are ignored.
    /// </summary>
    internal FoldResult ApplyEventsWithoutNotification(
        IReadOnlyList<EngineStateEvent> events,
        DateTimeOffset contactAt)
    {
        ArgumentNullException.ThrowIfNull(events);
        lock (_gate)
        {
            // Deltas cannot rebuild history lost to overflow, so the whole batch is refused and
            // the contact time is left alone.
            if (_requiresSnapshot)
            {
                return new FoldResult(false, PrepareChanged());
            }

            var scope = _scope;
            var reachability = _reachability;
            var uplink = _uplink;
            var mount = _mount;
            var packageStage = _packageStage;
            Dictionary<string, (BriefcaseSyncFacet Facet, long Sequence)>? briefcase = null;
            var briefcaseOrder = _observationOrder;
            var briefcaseChanged = false;
            foreach (var item in events)
            {
                switch (item.Kind)
                {
                    case "engine_scope_delta":
                        scope = new EngineScopeFacet(
                            item.OrganizationId,
                            item.LayoutId,
                            item.Authenticated ?? false,
                            item.DesktopAdmitted ?? false,
                            item.Credential);
                        break;
                    case "cloud_reachability_delta":
                        reachability = new CloudReachabilityFacet(
                            item.Reachable ?? false,
                            item.Reason,
                            item.Measured);
                        break;
                    case "cloud_uplink_delta":
                        uplink = new CloudUplinkFacet(
                            item.OwnerNodeId,
                            item.Generation ?? 0,
                            item.Fenced ?? false,
                            item.IsLocal ?? false,
                            item.CandidacyRefusal,
                            item.WitnessRefusal);
                        break;
                    case "mounted_package_delta":
                        mount = new MountedPackageFacet(
                            item.Role,
                            item.LayoutId,
                            item.Sha256,
                            item.Mounted ?? false,
                            item.PackagePath,
                            null);
                        break;
                    case "package_stage_delta":
                        packageStage = new PackageStageFacet(
                            item.StageToken,
                            item.State,
                            item.Sha256);
                        break;
                    case "briefcase_sync_delta":
                        // Copied on the first briefcase delta so that a batch which overflows
                        // leaves the stored map untouched.
                        briefcase ??= new Dictionary<string, (BriefcaseSyncFacet Facet, long Sequence)>(_briefcase, StringComparer.Ordinal);
                        var briefcaseFacet = new BriefcaseSyncFacet(
                            item.RequestId,
                            item.Operation,
                            item.Stage,
                            item.Terminal ?? false,
                            item.Error,
                            item.StageToken);
                        // A delta with no RequestId clears every tracked request; it counts as a
                        // change only if the map held entries.
                        if (string.IsNullOrEmpty(briefcaseFacet.RequestId))
                        {
                            briefcaseChanged |= briefcase.Count != 0;
                            briefcase.Clear();
                        }
                        else if (!briefcase.TryGetValue(briefcaseFacet.RequestId, out var current)
                                 || current.Facet != briefcaseFacet)
                        {
                            // Reached only for a new id or a changed facet, so an identical repeat
                            // keeps its old sequence. A new id when the map already holds 1024
                            // entries aborts the batch: earlier deltas in it are discarded,
                            // recovery starts, and the version moves so observers learn that the
                            // view became unavailable.
                            if (!briefcase.ContainsKey(briefcaseFacet.RequestId)
                                && briefcase.Count == MaximumBriefcaseRequests)
                            {
                                _requiresSnapshot = true;
                                _foldVersion++;
                                return new FoldResult(false, PrepareChanged());
                            }
                            // Each new or changed entry takes the next sequence, so later deltas
                            // rank above earlier ones in CurrentBriefcaseLocked.
                            briefcase[briefcaseFacet.RequestId] =
                                (briefcaseFacet, ++briefcaseOrder);
                            briefcaseChanged = true;
                        }
                        break;
                }
            }

            // The setters compare by value, so facets that ended the batch equal to the stored
            // ones do not bump the version.
            SetScopeLocked(scope);
            SetReachabilityLocked(reachability);
            SetUplinkLocked(uplink);
            SetMountLocked(mount);
            SetPackageStageLocked(packageStage);
            if (briefcaseChanged)
            {
                // briefcase is non-null here because briefcaseChanged is only set after the copy
                // is made.
                _briefcase = briefcase!;
                _observationOrder = briefcaseOrder;
                _foldVersion++;
            }
            NoteContactLocked(contactAt);
            return new FoldResult(true, PrepareChanged());
        }
    }

    public void NoteContactFailed()
    {
        NoteContactFailedWithoutNotification()?.Invoke();
    }

    /// <summary>
    /// Changes no state. It only rechecks availability, which may have turned stale with elapsed
    /// time, and returns a notification if that change or an unacknowledged version needs
    /// reporting.
    /// </summary>
    internal Action? NoteContactFailedWithoutNotification()
    {
        // Contact facts survive a failed probe; only freshness decides.
        return PrepareChanged();
    }

    public void Reset()
    {
        ResetWithoutNotification()?.Invoke();
    }

    /// <summary>
    /// Returns the cache to its never-observed state. The version always moves, so a notification
    /// is always prepared.
    /// </summary>
    internal Action? ResetWithoutNotification()
    {
        lock (_gate)
        {
            SetScopeLocked(null);
            SetReachabilityLocked(null);
            SetUplinkLocked(null);
            SetMountLocked(null);
            SetPackageStageLocked(null);
            ClearBriefcaseLocked();
            _packageStageObserved = false;
            _lastContactUtc = null;
            _engineObservedAtUtc = null;
            _emitterEpoch = null;
            _everObserved = false;
            _requiresSnapshot = false;
            _foldVersion++;
        }
        return PrepareChanged();
    }

    private void SetScopeLocked(EngineScopeFacet? value)
    {
        if (_scope == value) return;
        _scope = value;
        _foldVersion++;
    }

    private void SetReachabilityLocked(CloudReachabilityFacet? value)
    {
        if (_reachability == value) return;
        _reachability = value;
        _foldVersion++;
    }

    private void SetUplinkLocked(CloudUplinkFacet? value)
    {
        if (_uplink == value) return;
        _uplink = value;
        _foldVersion++;
    }

    private void SetMountLocked(MountedPackageFacet? value)
    {
        if (_mount == value) return;
        _mount = value;
        _foldVersion++;
    }

    /// <summary>
    /// The observed flag is raised before the equality check, so a repeated stage still sets it and
    /// only Reset clears it. Raising the flag alone does not move the version.
    /// </summary>
    private void SetPackageStageLocked(PackageStageFacet? value)
    {
        if (value is not null)
        {
            _packageStageObserved = true;
        }
        if (_packageStage == value) return;
        _packageStage = value;
        _foldVersion++;
    }

    private void ClearBriefcaseLocked()
    {
        if (_briefcase.Count == 0) return;
        _briefcase.Clear();
        _foldVersion++;
    }

    /// <summary>
    /// Makes the snapshot's single briefcase facet the whole history, or clears the history when
    /// RequestId is empty. If the map already holds exactly that one identical entry, nothing
    /// changes and no new sequence is taken.
    /// </summary>
    private void RebaseBriefcaseLocked(BriefcaseSyncFacet facet)
    {
        if (string.IsNullOrEmpty(facet.RequestId))
        {
            ClearBriefcaseLocked();
            return;
        }
        if (_briefcase.Count == 1
            && _briefcase.TryGetValue(facet.RequestId, out var current)
            && current.Facet == facet)
        {
            return;
        }
        _briefcase.Clear();
        _briefcase[facet.RequestId] = (facet, ++_observationOrder);
        _foldVersion++;
    }

    /// <summary>
    /// The contact time comes from the caller rather than from the clock, so freshness is measured
    /// from the moment the caller reports.
    /// </summary>
    private void NoteContactLocked(DateTimeOffset contactAt)
    {
        _lastContactUtc = contactAt;
        _everObserved = true;
    }

    /// <summary>
    /// Decides availability in priority order: overflow recovery, then never observed, then stale,
    /// then live. Only the live view exposes facets. Staleness is strict: with the 40-second
    /// default, contact at t is still live at t+40s and stale at t+41s.
    /// </summary>
    private EngineStateView BuildLocked()
    {
        var now = _time.GetUtcNow();
        if (_requiresSnapshot)
        {
            return new EngineStateView
            {
                Availability = CtcLiveStateKind.PhysicalUnavailable,
                UnavailableReason = EngineStateView.HistoryCapacityReason,
                LastContactUtc = _lastContactUtc,
                EngineObservedAtUtc = _engineObservedAtUtc,
                EmitterEpoch = _emitterEpoch,
            };
        }
        if (!_everObserved || _lastContactUtc is null)
        {
            return EngineStateView.NeverObserved;
        }

        if (now - _lastContactUtc.Value > _freshnessBound)
        {
            return new EngineStateView
            {
                Availability = CtcLiveStateKind.PhysicalUnavailable,
                UnavailableReason = EngineStateView.StaleReason,
                LastContactUtc = _lastContactUtc,
                EngineObservedAtUtc = _engineObservedAtUtc,
                EmitterEpoch = _emitterEpoch,
            };
        }

        return new EngineStateView
        {
            Availability = CtcLiveStateKind.PhysicalLive,
            EngineScope = _scope,
            CloudReachability = _reachability,
            CloudUplink = _uplink,
            MountedPackage = _mount,
            BriefcaseSync = CurrentBriefcaseLocked(),
            PackageStage = _packageStage,
            PackageStageObserved = _packageStageObserved,
            LastContactUtc = _lastContactUtc,
            EngineObservedAtUtc = _engineObservedAtUtc,
            EmitterEpoch = _emitterEpoch,
        };
    }

    /// <summary>
    /// Picks the briefcase entry to show. Non-terminal entries win over terminal ones, and within
    /// each group the highest sequence wins. Example: A seq 1 open, B seq 2 terminal and C seq 3
    /// open gives C; if C were terminal, the result would be A.
    /// </summary>
    private BriefcaseSyncFacet? CurrentBriefcaseLocked()
    {
        if (_briefcase.Count == 0) return null;
        return _briefcase.Values
            .OrderBy(static entry => entry.Facet.Terminal)
            .ThenByDescending(static entry => entry.Sequence)
            .First().Facet;
    }

    /// <summary>
    /// Captures the version and the availability from a fresh build under the lock. Returns null
    /// when both match the last acknowledged pair; otherwise the returned action notifies with
    /// those captured values and is meant to run after the lock is released.
    /// </summary>
    private Action? PrepareChanged()
    {
        long version;
        CtcLiveStateKind availability;
        lock (_gate)
        {
            availability = BuildLocked().Availability;
            version = _foldVersion;
            if (availability == _lastPublishedAvailability && version == _notifiedFoldVersion)
            {
                return null;
            }
        }

        return () => NotifyObservers(version, availability);
    }

    /// <summary>
    /// Latest exception thrown by any observer, read and written through Volatile because
    /// notifications run outside the lock.
    /// </summary>
    private Exception? _lastNotificationFailure;
    public Exception? LastNotificationFailure =>
        Volatile.Read(ref _lastNotificationFailure);

    /// <summary>
    /// Calls each subscriber separately, so a handler that throws does not stop the rest.
    /// </summary>
    private void NotifyObservers(long version, CtcLiveStateKind availability)
    {
        var handler = Changed;
        var observersCompleted = true;
        if (handler is not null)
        {
            foreach (EventHandler observer in handler.GetInvocationList())
            {
                try
                {
                    observer.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    observersCompleted = false;
                    Volatile.Write(ref _lastNotificationFailure, ex);
                }
            }
        }
        if (!observersCompleted)
        {
            // Leave the version unacknowledged so the next change check
            // notifies again.
            return;
        }

        // Acknowledges only if nothing changed since the notification was prepared; otherwise the
        // newer state is left for a later check to report.
        lock (_gate)
        {
            if (_foldVersion == version && BuildLocked().Availability == availability)
            {
                _notifiedFoldVersion = version;
                _lastPublishedAvailability = availability;
            }
        }
    }

    /// <summary>
    /// Applied is false when a fold was refused. Notification is the pending Changed call, or null
    /// when nothing needs reporting.
    /// </summary>
    internal readonly record struct FoldResult(bool Applied, Action? Notification);
}
