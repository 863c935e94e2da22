/*
 * Admits hardware detection, LocoNet inventory, layout feedback and hardware learn calls for the
 * connected account, and formats one-line diagnostic traces of their results. Each admission
 * checks the shared session under the gate lock, then starts a thread-pool worker that runs the
 * transport call under a deadline and maps failures to reason codes. The worker cancels and
 * disposes the deadline, checks the session again, and completes a TaskCompletionSource. The
 * caller waits on that task through WaitAsync(cancellationToken), so cancelling ends only the
 * caller's wait and the worker still finishes. Layout feedback also takes the session's single
 * Pending slot and publishes IsBusy, and detection reads do neither.
 */
using System.Diagnostics;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Presentation.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient,
  INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient,
  INativeUserPreferencesClient, INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, IUserAccountClient,
  ISimulationSessionClient,
  ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient,
  INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient, IHardwareLayoutFeedbackClient,
  IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
  IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient,
  IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient,
  IPhysicalInspectionClient, IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient,
  ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient, ICrewPaperworkClient,
  ILocomotiveSpeedProfilesClient,
  ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient,
  INativeDispatchPlaneClient,
  IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient,
  IRuleNotificationClient
{
  private Task<LocoNetInventoryResult> AdmitConnectionInventory(
    HardwareRuntimeRequest request,
    bool start,
    CancellationToken cancellationToken)
  {
    // The start flag picks the path used for validation: true checks against the inventory
    // endpoint and false against its status endpoint. The transport call gets the flag itself.
    string path = start
      ? "/api/v1/organization-files/hardware-runtime/loconet-inventory"
      : "/api/v1/organization-files/hardware-runtime/loconet-inventory/status";
    // A null or invalid request gets an already completed failure before any session check or
    // network call.
    if (request is null || !HardwareRuntimeValidation.ValidRequest(request, path))
      return Task.FromResult(UserAccountHttpTransport.LocoNetInventoryFailure(
        "hardware_runtime_request_invalid"));
    // The failure factory is passed in so the generic admission can build a LocoNetInventoryResult
    // for every refusal and error.
    return AdmitDetectionRead(
        (transport, token) => transport.SendConnectionInventoryAsync(
          request,
          start,
          token),
        UserAccountHttpTransport.LocoNetInventoryFailure,
        cancellationToken);
  }

  private Task<LocoNetInventoryResult> AdmitLocoNetInventory(
    string port,
    bool start,
    CancellationToken cancellationToken)
  {
    // The port is checked before the session is looked at, so a bad port is reported as an invalid
    // request even when disconnected.
    if (!LocoNetInventoryValidation.ValidPort(port))
      return Task.FromResult(UserAccountHttpTransport.LocoNetInventoryFailure(
        "hardware_detection_request_invalid"));
    return AdmitDetectionRead(
        (transport, token) => transport.SendLocoNetInventoryAsync(
          port,
          start,
          token),
        UserAccountHttpTransport.LocoNetInventoryFailure,
        cancellationToken);
  }

  // The optional system value goes unchanged to the transport and may stay null.
  private Task<HardwareDetectionResult> AdmitHardwareDetection(
    string path,
    CancellationToken cancellationToken,
    string system = null)
  {
    return AdmitDetectionRead(
        (transport, token) => transport.SendHardwareDetectionAsync(
          path,
          token,
          system),
        UserAccountHttpTransport.HardwareDetectionFailure,
        cancellationToken);
  }

  // Shared admission for the three detection reads, generic over the result type. Refusals come
  // back as completed tasks built by failure, so callers always get a result object instead of an
  // exception, except on cancellation.
  private Task<T> AdmitDetectionRead<T>(
    Func<UserAccountHttpTransport, CancellationToken, Task<T>> send,
    Func<string, T> failure,
    CancellationToken cancellationToken)
  {
    // A token that is already cancelled throws here, before any state is read. The caller gets
    // OperationCanceledException rather than a failure result.
    cancellationToken.ThrowIfCancellationRequested();
    // Safe observation before admission: only a live session with a locally
    // operating role may invoke detection commands. Do not publish busy.
    verifyConnection?.Invoke();
    Session owner;
    TaskCompletionSource<T> completion;
    lock (gate) {
      // The session captured here is the owner the worker keeps. After cleanup it is compared by
      // reference, so a reconnect in the meantime is detected.
      owner = session;
      if (owner is null || owner.Closing)
        return Task.FromResult(failure("account_disconnected"));
      // The role is read from the current snapshot under the same lock as the session. Both checks
      // therefore see one consistent state.
      if (!UserAccountOperating.OperatesLocally(current.Snapshot))
        return Task.FromResult(failure("auth_required"));
      // Continuations run asynchronously, so the caller's code never resumes inline on the worker
      // thread that sets the result.
      completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
      /* Bounded and not in Session.Pending. The immutable owner closes both
      transport clocks. */
      hardwareDetectionWorker = Task.Run(
        () => RunDetectionReadAsync(owner, send, failure, completion));
      // The timeout caller abandons its own wait; the immutable owner remains.
      return completion.Task.WaitAsync(cancellationToken);
    }
  }

  // Runs one detection read and always completes the caller's task exactly once, at the end.
  // Failure codes are chosen in a fixed order. A stopped session gives account_disconnected, even
  // when the exception was a cancellation. Otherwise a timeout or cancellation gives
  // account_outcome_uncertain, and anything else gives hardware_detector_unavailable.
  private async Task RunDetectionReadAsync<T>(
    Session owner,
    Func<UserAccountHttpTransport, CancellationToken, Task<T>> send,
    Func<string, T> failure,
    TaskCompletionSource<T> completion)
  {
    Task<T> request = null;
    OwnedWorkspaceCancellation deadline = new(
      owner.Stop.Token, timeout);
    T result;
    try {
      // Wrapping send in Task.Run turns an exception thrown synchronously by send into a faulted
      // task, which the catch below handles.
      request = Task.Run(() => send(owner.Transport, deadline.Token));
      // WaitAsync bounds only this wait by timeout and Stop. The request may still be running
      // afterwards, which is why it is awaited again below.
      result = await request.WaitAsync(timeout, owner.Stop.Token)
        .ConfigureAwait(false);
    } catch (Exception exception) {
      result = failure(
        owner.Stop.Token.IsCancellationRequested ?
          "account_disconnected" :
          exception is TimeoutException or OperationCanceledException ?
          "account_outcome_uncertain" :
          "hardware_detector_unavailable");
    }
    // Stays true only if both the deadline's cancellation and its disposal finish without
    // throwing.
    bool clean = true;
    // Cancellation of the deadline is requested before the leftover request is awaited. The send
    // received deadline.Token.
    Task cancellation = deadline.RequestAsync();
    if (request is not null) {
      try {
        // The request is awaited to its end on every path. Its exception is ignored because the
        // result was already fixed above.
        await request.ConfigureAwait(false);
      } catch {
        /* The observer already terminated. */
      } }
    try {
      await cancellation.ConfigureAwait(false);
    } catch {
      clean = false;
    }
    try {
      await deadline.DisposeAsync().ConfigureAwait(false);
    } catch {
      clean = false;
    }
    // Checked after cleanup, so an outcome reached while the session changed is replaced. Example:
    // the send succeeds, then the user disconnects during cleanup, and the caller gets
    // account_disconnected.
    verifyConnection?.Invoke();
    lock (gate) {
      if (!ReferenceEquals(session, owner) || owner.Closing) {
        result = failure("account_disconnected");
      } else if (!clean) {
        result = failure("account_cleanup_failed");
      }
    }
    // Set outside the lock. TrySetResult still records the result when the caller has already
    // stopped waiting.
    completion.TrySetResult(result);
  }

  // The request may be null, and every field goes through Id, Revision or Flag, which print "-"
  // for missing values. Revisions are printed as expected->returned, for example "catalog 4->5".
  private static void TraceHardwareConnections(
    string path,
    ReadHardwareConnectionsRequest read,
    HardwareConnectionsResult result)
  {
    RuntimeDiagnostics.Trace(
      $"hardware-connections {path} {Outcome(result.Success, result.ErrorMessage)} "
      + $"mount {Id(read?.MountId)} layout {Id(read?.LayoutId)} "
      + $"catalog {Revision(read?.ExpectedCatalogRevision)}"
      + $"->{Revision(result.Catalog?.CatalogRevision)} "
      + $"definition {Revision(read?.ExpectedDefinitionRevision)}"
      + $"->{Revision(result.Catalog?.DefinitionRevision)} "
      + $"connections {result.Catalog?.Connections.Length.ToString() ?? "-"}");
  }

  private static void TraceHardwareRuntime(
    string path,
    HardwareRuntimeRequest request,
    HardwareRuntimeResult result)
  {
    RuntimeDiagnostics.Trace(HardwareRuntimeLine(path, request, result));
  }

  // Kept separate so TraceHardwareRuntime and TraceHardwareObservation produce identical text for
  // the same data.
  private static string HardwareRuntimeLine(
    string path,
    HardwareRuntimeRequest request,
    HardwareRuntimeResult result)
  {
    return $"hardware-runtime {path} {Outcome(result.Success, result.ErrorMessage)} "
      + $"connection {Id(request?.ConnectionId)} "
      + $"runtime {Id(result.Runtime?.RuntimeId)} "
      + $"owns {Flag(result.Runtime?.OwnsConnections)} "
      + $"held {Flag(result.Runtime?.OutputHeld)} "
      + $"phases {Phases(result.Runtime?.Connections)}";
  }

  // Suppresses repeats. When consecutive observations give the same line, only the first is
  // traced. The last line is compared and stored under gate because it is shared, and the trace is
  // written after the lock is released.
  private void TraceHardwareObservation(
    string path,
    HardwareRuntimeRequest request,
    HardwareRuntimeResult result)
  {
    string line = HardwareRuntimeLine(path, request, result);
    lock (gate) {
      if (string.Equals(line, lastObservationLine, StringComparison.Ordinal))
        return;
      lastObservationLine = line;
    }
    RuntimeDiagnostics.Trace(line);
  }

  private static void TraceHardwareLearn(
    string path,
    HardwareLearnResult result)
  {
    RuntimeDiagnostics.Trace(
      $"hardware-learn {path} {LearnOutcome(result.Success, result.ErrorMessage)} "
      + $"accepted {Flag(result.Accepted)} "
      + $"session {Id(result.Learn?.LearnSessionId)} "
      + $"active {Flag(result.Learn?.Active)} "
      + $"mode {result.Learn?.Mode ?? "-"} "
      + $"connections {Count(result.Learn?.ConnectionFilter)} "
      + $"candidates {Count(result.Learn?.Candidates)}");
  }

  private static void TraceHardwareLearnStore(
    string path,
    HardwareLearnStoreResult result)
  {
    RuntimeDiagnostics.Trace(
      $"hardware-learn {path} {LearnOutcome(result.Success, result.ErrorMessage)} "
      + $"found {Flag(result.Found)} "
      + $"session {Id(result.Session?.LearnSessionId)} "
      + $"layout {Id(result.Session?.LayoutId)} "
      + $"state {result.Session?.State ?? "-"} "
      + $"connections {Count(result.Session?.ConnectionIds)} "
      + $"candidates {Count(result.Session?.Candidates)}");
  }

  private static void TraceHardwareLearnRoster(
    string path,
    HardwareLearnRosterResult result)
  {
    RuntimeDiagnostics.Trace(
      $"hardware-learn {path} {LearnOutcome(result.Success, result.ErrorMessage)} "
      + $"rows {Count(result.Roster)}");
  }

  private static void TraceHardwareLearnUnplaced(
    string path,
    HardwareLearnUnplacedResult result)
  {
    RuntimeDiagnostics.Trace(
      $"hardware-learn {path} {LearnOutcome(result.Success, result.ErrorMessage)} "
      + $"objects {Count(result.Objects)}");
  }

  // Unlike Outcome, a success may carry a reason. For example, success with "x" gives "ok x", and
  // a refusal with null gives "refused -".
  private static string LearnOutcome(bool success, string reason)
  {
    return success
      ? reason is null ? "ok" : "ok " + reason
      : "refused " + (reason ?? "-");
  }

  // A null or default (uninitialized) array prints "-" instead of throwing on Length. An empty
  // array prints "0".
  private static string Count<T>(ImmutableArray<T>? values)
  {
    return values is { IsDefault: false } ? values.Value.Length.ToString() : "-";
  }

  // Overload for non-nullable arrays. A default array prints "-" and an empty one prints "0".
  private static string Count<T>(ImmutableArray<T> values)
  {
    return values.IsDefault ? "-" : values.Length.ToString();
  }

  private static void TracePhysicalStartup(
    string path,
    PhysicalStartupRequest request,
    PhysicalStartupResult result)
  {
    // Movement has three states: held, released when the startup says it is not held, and "-" when
    // there is no startup.
    RuntimeDiagnostics.Trace(
      $"physical-startup {path} {Outcome(result.Success, result.ErrorMessage)} runtime {Id(request?.ExpectedRuntimeId)} session {Id(result.Startup?.SessionId)} phase {result.Startup?.Phase ?? "-"} owns {Flag(result.Startup?.OwnsRuntime)} movement {(result.Startup is { MovementHeld: true } ? "held" : result.Startup is null ? "-" : "released")} reason {result.Startup?.Reason ?? "-"}");
  }

  private static void TracePhysicalControl(
    string path,
    PhysicalControlRequest request,
    PhysicalControlResult result)
  {
    // The hold reason is preferred over the general reason when both are present.
    RuntimeDiagnostics.Trace(
      $"physical-control {path} {Outcome(result.Success, result.ErrorMessage)} runtime {Id(request?.Startup?.ExpectedRuntimeId)} session {Id(result.Control?.SessionId)} train {Id(request?.TrainId)} active {Flag(result.Control?.Active)} held {Flag(result.Control?.OutputHeld)} reason {result.Control?.HoldReason ?? result.Control?.Reason ?? "-"}");
  }

  // Null prints "-", and default or empty prints "none". Rows past MaximumTracedConnections are
  // summarized. With a cap of 3 and 5 connections, three rows are followed by "; +2 more".
  private static string Phases(
    ImmutableArray<HardwareRuntimeConnection>? connections)
  {
    if (connections is not { } values) return "-";
    if (values.IsDefaultOrEmpty) return "none";
    // Each row is Name=Phase, with "/Reason" appended only when a reason exists.
    IEnumerable<string> rows = values.Take(MaximumTracedConnections)
      .Select(row => Name(row.DisplayName) + "=" + row.Phase
        + (row.Reason is null ? "" : "/" + row.Reason));
    return string.Join("; ", rows)
      + (values.Length > MaximumTracedConnections
        ? $"; +{values.Length - MaximumTracedConnections} more"
        : "");
  }

  private static void TraceAccountArea(
    string area,
    string path,
    bool success,
    string reason)
  {
    RuntimeDiagnostics.Trace($"{area} {path} {Outcome(success, reason)}");
  }

  private static string Outcome(bool success, string reason)
  {
    return success ? "ok" : "refused " + (reason ?? "-");
  }

  private static string Id(Guid? value)
  {
    // Both null and Guid.Empty print "-".
    return value is { } id && id != Guid.Empty ? id.ToString("D") : "-";
  }

  private static string Revision(long? value)
  {
    return value is { } revision ? revision.ToString() : "-";
  }

  private static string Flag(bool? value)
  {
    return value is { } flag ? flag ? "yes" : "no" : "-";
  }

  // Sanitizes a display name for the Phases rows. Line endings, ';' and '=' become spaces so the
  // name cannot break the row separators. The result is trimmed and cut to
  // MaximumTracedNameCharacters. Example: "Yard\nBus=1" becomes "Yard Bus 1".
  private static string Name(string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return "-";
    string name = value.ReplaceLineEndings(" ")
      .Replace(';', ' ')
      .Replace('=', ' ')
      .Trim();
    if (name.Length == 0) return "-";
    return name.Length <= MaximumTracedNameCharacters
      ? name
      : name.Substring(0, MaximumTracedNameCharacters);
  }

  public Task DrainHardwareLayoutFeedbackAsync()
  {
    // Returns the most recent layout feedback worker, read under the lock, so callers can await
    // its cleanup.
    lock (gate) {
      return hardwareLayoutFeedbackWorker;
    }
  }

  // Unlike detection reads, admission requires the session's Pending slot to be free. It also
  // requires the request to match the runtime this session observed as owning connections. The
  // organization is captured now so the returned feedback can be checked against it later.
  public Task<HardwareLayoutFeedbackResult> ReadHardwareLayoutFeedbackAsync(
    ReadHardwareLayoutFeedbackRequest request,
    CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();
    verifyConnection?.Invoke();
    Session owner;
    Guid organizationId;
    TaskCompletionSource<HardwareLayoutFeedbackResult> completion;
    lock (gate) {
      owner = session;
      if (owner is null || owner.Closing)
        return Task.FromResult(HardwareLayoutFeedbackFailure("account_disconnected"));
      if (!HardwareLayoutFeedbackValidation.ValidRequest(request))
        return Task.FromResult(
          HardwareLayoutFeedbackFailure("hardware_layout_feedback_request_invalid"));
      if (owner.Pending is not null)
        return Task.FromResult(HardwareLayoutFeedbackFailure("account_busy"));
      // Checked before busy is published, so a stale request changes no visible state.
      if (!HasHardwareLayoutFeedbackOwnerLocked(owner, request))
        return Task.FromResult(HardwareLayoutFeedbackFailure("hardware_runtime_changed"));
      organizationId = hardwareRuntimeObserved.OrganizationId;
      completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
      // Busy is published and notification queued before the worker starts. Pending and the drain
      // field both hold the worker until it clears Pending.
      current = current with { IsBusy = true };
      QueueNotificationLocked();
      hardwareLayoutFeedbackWorker = owner.Pending = Task.Run(
        () => RunHardwareLayoutFeedbackAsync(owner, request, organizationId, completion));
      return completion.Task.WaitAsync(cancellationToken);
    }
  }

  // On failure the caller is answered at once while busy stays published until cleanup ends. On
  // success the answer waits until after cleanup, so a cleanup failure can still replace it.
  private async Task RunHardwareLayoutFeedbackAsync(
    Session owner,
    ReadHardwareLayoutFeedbackRequest intent,
    Guid organizationId,
    TaskCompletionSource<HardwareLayoutFeedbackResult> completion)
  {
    Task<HardwareLayoutFeedbackResult> request = null;
    OwnedWorkspaceCancellation deadline = new(
      owner.Stop.Token, timeout);
    bool early = false;
    HardwareLayoutFeedbackResult result;
    try {
      // Wrapped in Task.Run so a synchronous throw from the transport is caught as a faulted task.
      request = Task.Run(
        () => owner.Transport.ReadHardwareLayoutFeedbackAsync(intent, deadline.Token));
      result = await request.WaitAsync(timeout, owner.Stop.Token)
        .ConfigureAwait(false);
    } catch (Exception exception) {
      result = HardwareLayoutFeedbackFailure(
        owner.Stop.Token.IsCancellationRequested ?
          "account_disconnected" :
          exception is TimeoutException or OperationCanceledException ?
          "account_outcome_uncertain" :
          "hardware_layout_feedback_unavailable");
      // Runs before taking the lock, matching the order used after cleanup.
      verifyConnection?.Invoke();
      lock (gate) {
        // Answer the caller now; busy stays published until cleanup ends.
        completion.TrySetResult(PublishHardwareLayoutFeedbackLocked(
          owner, intent, organizationId, result, true));
        early = true;
      }
    }
    bool clean = true;
    Task cancellation = deadline.RequestAsync();
    if (request is not null) {
      try {
        await request.ConfigureAwait(false);
      } catch {
        /* The observer already terminated. */
      } }
    try {
      await cancellation.ConfigureAwait(false);
    } catch {
      clean = false;
    }
    try {
      await deadline.DisposeAsync().ConfigureAwait(false);
    } catch {
      clean = false;
    }
    verifyConnection?.Invoke();
    lock (gate) {
      // Cleared on both paths, so the next call for this session can be admitted.
      owner.Pending = null;
      if (!early) {
        // A cleanup failure overrides even a successful read. The result is then published with
        // busy false.
        if (!clean)
          result = HardwareLayoutFeedbackFailure("account_cleanup_failed");
        completion.TrySetResult(PublishHardwareLayoutFeedbackLocked(
          owner, intent, organizationId, result, false));
        return;
      }
      // On the early path busy is cleared only if the same session is still live. A replaced or
      // closing session's state is left alone.
      if (ReferenceEquals(session, owner) && !owner.Closing) {
        current = current with { IsBusy = false };
        QueueNotificationLocked();
      }
    }
  }

  // Checks run in a fixed order, and later failures overwrite earlier ones. A session mismatch
  // returns at once without touching IsBusy. After that, a changed runtime outranks an invalid
  // payload. Busy is set to the given value for every outcome that reaches the end.
  private HardwareLayoutFeedbackResult PublishHardwareLayoutFeedbackLocked(
    Session owner,
    ReadHardwareLayoutFeedbackRequest intent,
    Guid organizationId,
    HardwareLayoutFeedbackResult result,
    bool busy)
  {
    if (!ReferenceEquals(session, owner) || owner.Closing)
      return HardwareLayoutFeedbackFailure("account_disconnected");
    // Null feedback passes the organization check, so only Matches decides it.
    if (!HardwareLayoutFeedbackValidation.Matches(result, intent)
      || result.Feedback is { } feedback && feedback.OrganizationId != organizationId)
      result = HardwareLayoutFeedbackFailure("account_payload_invalid");
    if (!HasHardwareLayoutFeedbackOwnerLocked(owner, intent))
      result = HardwareLayoutFeedbackFailure("hardware_runtime_changed");
    current = current with { IsBusy = busy };
    QueueNotificationLocked();
    return result;
  }

  private bool HasHardwareLayoutFeedbackOwnerLocked(
    Session owner,
    ReadHardwareLayoutFeedbackRequest request)
  {
    // All six conditions must hold: same observing session, connections owned, and matching
    // runtime, mount, layout and both revisions.
    return ReferenceEquals(hardwareRuntimeObservationOwner, owner)
      && hardwareRuntimeObserved is { OwnsConnections: true } observed
      && observed.RuntimeId == request.ExpectedRuntimeId
      && observed.MountId == request.MountId
      && observed.LayoutId == request.LayoutId
      && observed.CatalogRevision == request.ExpectedCatalogRevision
      && observed.DefinitionRevision == request.ExpectedDefinitionRevision;
  }

  internal static HardwareLayoutFeedbackResult HardwareLayoutFeedbackFailure(string reason)
  {
    // The failure carries no feedback payload.
    return new HardwareLayoutFeedbackResult(false, null, reason);
  }

  public Task<HardwareLearnResult> StartHardwareLearnAsync(
    HardwareLearnStartCommand request,
    CancellationToken cancellationToken = default)
  {
    // The path is given both to AdmitLearn and to the transport. The transport call gets
    // CancellationToken.None, and the caller's token goes only to AdmitLearn.
    return AdmitLearn(
      "/api/v1/hardware/learn/start",
      transport => transport.SendHardwareLearnAsync(
        "/api/v1/hardware/learn/start",
        request,
        request.LearnSessionId,
        CancellationToken.None),
      UserAccountHttpTransport.HardwareLearnFailure,
      TraceHardwareLearn,
      cancellationToken);
  }

  public Task<HardwareLearnResult> ObserveHardwareLearnAsync(
    Guid learnSessionId,
    CancellationToken cancellationToken = default)
  {
    // A status read sends no body and names the learn session only by its id.
    return AdmitLearn(
      "/api/v1/hardware/learn/status",
      transport => transport.SendHardwareLearnAsync(
        "/api/v1/hardware/learn/status",
        null,
        learnSessionId,
        CancellationToken.None),
      UserAccountHttpTransport.HardwareLearnFailure,
      TraceHardwareLearn,
      cancellationToken);
  }

  public Task<HardwareLearnResult> StopHardwareLearnAsync(
    Guid learnSessionId,
    CancellationToken cancellationToken = default)
  {
    // Stop sends a session command carrying the same id it passes separately.
    return AdmitLearn(
      "/api/v1/hardware/learn/stop",
      transport => transport.SendHardwareLearnAsync(
        "/api/v1/hardware/learn/stop",
        new HardwareLearnSessionCommand(learnSessionId),
        learnSessionId,
        CancellationToken.None),
      UserAccountHttpTransport.HardwareLearnFailure,
      TraceHardwareLearn,
      cancellationToken);
  }
}
