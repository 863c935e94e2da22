using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Failure and refusal results the pieces share, the bounds the transport applies to their
/// replies, and the small helpers of the notification-triage and cleanup paths.
/// </summary>
internal sealed partial class UserAccountClient
{
    // Bounds on the rows one industry or track-work reply may carry.
    internal const int MaxWork = 256;
    internal const int MaxProtections = 64;
    internal const int MaxMovementEvents = 256;

    /// <summary>Milestones the backend could not give: no organization, no rows.</summary>
    internal static InstallMilestonesResult InstallMilestonesUnavailable { get; } =
        MilestonesFailure("install_milestones_unavailable");

    internal static InstallMilestonesResult UnavailableMilestones(string reason) => MilestonesFailure(reason);

    // Test seam: runs after a paperwork export has been cleaned up, before it is published.
    internal Action? PaperworkCleanupSeam { get; set; }

    private static CloudRosterResult RosterFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudCrewCatalogResult CrewFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudCrewEligibilityResult CrewEligibilityFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudCrewWriteResult CrewWriteFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);

    /// <summary>
    /// A local refusal keeps the live account, and the files only while they are the ones of the
    /// named mount.
    /// </summary>
    private SensorCalibrationResult SensorCalibrationRefusal(string reason, Guid? mountId)
    {
        var files = CurrentSpeedProfileFilesLocked();
        return new(false, current.Snapshot, mountId is { } mount && files.MountId == mount
            ? files : OrganizationFilesSnapshot.Empty, null, null, reason);
    }

    private LocomotiveSpeedProfilesResult LocomotiveSpeedProfileRefusal(string reason,
        ReadLocomotiveSpeedProfilesRequest? read)
    {
        var files = CurrentSpeedProfileFilesLocked();
        return new(false, current.Snapshot, read is not null && files.MountId == read.MountId
            ? files : OrganizationFilesSnapshot.Empty, null, reason);
    }

    // The selection a triage was admitted under; compared by value when its answer comes back.
    private static NativeSimulationContext Stable(NativeSimulationContext selection) => selection;

    private Task<RuleNotificationTriageResult> EchoRuleNotificationTriageAsync(Session owner, string path,
        RuleNotificationTriageRequest intent, NativeSimulationContext selection, Guid actor, long operation,
        CancellationToken cancellationToken) =>
        owner.Transport.SendRuleNotificationTriageAsync(path, intent, cancellationToken);

    /// <summary>
    /// Under the gate: a triage answer reaches the caller only while the same session, account,
    /// operation and selection hold, and only when it echoes the request.
    /// </summary>
    private RuleNotificationTriageResult DeliverNotificationTriage(Session owner, string path,
        RuleNotificationTriageRequest intent, Guid actor, long operation, NativeSimulationContext selection,
        RuleNotificationTriageResult result) =>
        AcceptRuleNotificationTriage(owner, intent, actor, operation, selection, result);

    /// <summary>
    /// Under the gate: the observation the session is still waiting on, if its pending work is one;
    /// an admitted request is not an observation and yields null.
    /// </summary>
    private static Task? ObservationInFlightLocked(Session owner) =>
        owner.PendingIsObservation && owner.Pending is { IsCompleted: false } pending ? pending : null;

    /// <summary>Runs the admission again once the observation has settled, whatever its outcome.</summary>
    private static async Task<T> AfterObservationAsync<T>(Task observation, Func<Task<T>> admit,
        CancellationToken cancellationToken)
    {
        try { await observation.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { }
        return await admit().ConfigureAwait(false);
    }

    /// <summary>
    /// Under the gate: the admission of SetHardwareConnectionsAsync, answering a refusal through
    /// <paramref name="early"/> instead of a worker.
    /// </summary>
    private Task<HardwareConnectionsResult>? AdmitHardwareConnectionsLocked(ReadHardwareConnectionsRequest? read,
        SaveHardwareConnectionRequest? save, CancellationToken cancellationToken, out HardwareConnectionsResult? early)
    {
        early = null;
        var owner = session;
        if (owner is null || owner.Closing)
        {
            early = UserAccountHttpTransport.HardwareConnectionsFailure("account_disconnected");
            return null;
        }
        if (read is null || !HardwareConnectionsValidation.ValidRequest(read) ||
            save is not null && !HardwareConnectionsValidation.ValidRequest(save))
        {
            early = HardwareConnectionsRefusal("organization_hardware_connections_request_invalid");
            return null;
        }
        if (owner.Pending is not null)
        {
            early = HardwareConnectionsRefusal("account_busy");
            return null;
        }
        var context = CurrentNativeSelectionLocked();
        if (context is null || context.MountId != read.MountId || context.LayoutId != read.LayoutId ||
            context.DefinitionRevision != read.ExpectedDefinitionRevision ||
            currentFiles.CatalogRevision != read.ExpectedCatalogRevision)
        {
            early = HardwareConnectionsRefusal("organization_layout_selection_changed");
            return null;
        }
        if (save is not null)
        {
            owner.AccountOperation++;
            nativeSelection = null;
        }
        var pending = new FileRequest("/api/v1/organization-files", null, read.MountId, read.LayoutId,
            current.Snapshot, owner.AccountOperation, null, read.ExpectedCatalogRevision, context);
        var completion = new TaskCompletionSource<HardwareConnectionsResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var prior = hardwareConnectionsCatalog;
        var priorCatalog = prior is not null && prior.MountId == read.MountId &&
            prior.LayoutId == read.LayoutId && current.Snapshot.AuthorizedOrganizationId is Guid authorized &&
            prior.OrganizationId == authorized && prior.CatalogRevision == read.ExpectedCatalogRevision &&
            prior.DefinitionRevision == read.ExpectedDefinitionRevision ? prior : null;
        current = current with { IsBusy = true };
        QueueNotificationLocked();
        hardwareConnectionsWorker = owner.Pending = Task.Run(() =>
            RunHardwareConnectionsAsync(owner, pending, read, save, priorCatalog, completion));
        return completion.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A dispatch command names the session, a revision it saw, an action token and the resource
    /// it acts on; a train, when named, is not empty.
    /// </summary>
    private static bool ValidSimulationDispatch(SimulationDispatchCommand command) =>
        command.SessionId != Guid.Empty && command.ExpectedRevision > 0 &&
        UserAccountHttpTransport.IsBoundedReasonToken(command.Action.Replace('-', '_')) &&
        command.ResourceId is { Length: > 0 and <= 256 } && !command.ResourceId.Any(char.IsControl) &&
        command.TrainId != Guid.Empty && command.Position is null or { Length: > 0 and <= 64 };
}
