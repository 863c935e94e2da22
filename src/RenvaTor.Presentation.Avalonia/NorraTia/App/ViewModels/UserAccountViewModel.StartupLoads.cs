/*
 * These methods drive the account view's hardware-runtime and physical-startup panels. Each sends
 * one request through the shared client with the stop token, awaits it, and returns at once if the
 * view is stopping; otherwise it runs ApplyCurrent and checks that the runtime instance captured
 * for the call still matches both the observation and ReadCurrent before writing any reply into
 * view-model fields. LoadHardwareRuntimeAsync stores a runtime snapshot, rebuilds the connection
 * choices and, for non-read actions, starts a background watch that re-reads the runtime once a
 * second. LoadPhysicalStartupAsync gates an action by path, builds the request from the current
 * scope and selections, then applies a per-path set of field updates, messages and failure resets.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using global::RenvaTor.Runtime.Contracts;
using global::RenvaTor.Presentation.Accounts;

namespace NorraTia.App.ViewModels
{
    public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
    {
        /// <summary>
        /// The request is sent before any check runs, so the call reaches the client even if the
        /// reply is later dropped. A reply is applied only when the host passed in still equals
        /// both observation.RuntimeInstanceId and ReadCurrent().RuntimeInstanceId,
        /// HardwareRuntimeValidation.Matches accepts it for this intent and path, and, when an
        /// organization is expected, a returned runtime carries that OrganizationId.
        /// </summary>
        internal async Task LoadHardwareRuntimeAsync(string path, HardwareRuntimeRequest intent, Guid? host, Guid? organization, string layoutName)
        {
            // The explicit cast requires client to implement IHardwareRuntimeClient; if it does
            // not, an InvalidCastException is thrown before any field changes. The settle watch
            // below uses a pattern check instead and skips the attempt.
            var request = ((IHardwareRuntimeClient)client).ObserveHardwareRuntimeAsync(intent, stop.Token);
            var result = await request;
            // If the view began stopping during the await, nothing is written and no NotifyState
            // is raised, so the busy flag and message keep their earlier values.
            if (IsStopping)
            {
                result = new HardwareRuntimeResult(false, null, "account_view_closed");
                return;
            }
            // ApplyCurrent runs before any field is read or written, the same order used after
            // every await in this file.
            ApplyCurrent();
            // Busy is cleared on every completion that is not stopping, whether the reply is then
            // accepted or rejected.
            hardwareRuntimeBusy = false;
            if (request is null || intent is null)
            {
                hardwareRuntimeMessage = HardwareRuntimeReason("account_action_unavailable");
            }
            else if (host != observation.RuntimeInstanceId
                || host != ReadCurrent().RuntimeInstanceId
                || !global::RenvaTor.Presentation.Accounts.HardwareRuntimeValidation.Matches(result, intent, path)
                || result.Runtime is { } returned && organization is { } expected && returned.OrganizationId != expected)
            {
                // Uncertain is set only when the host still equals the observation's runtime
                // instance, that is, when rejection came from ReadCurrent, validation or
                // organization rather than a changed instance. Example: host matches and the
                // runtime returns another OrganizationId, so uncertain becomes true and the
                // message comes from "account_payload_invalid".
                hardwareRuntimeUncertain = host == observation.RuntimeInstanceId;
                result = new HardwareRuntimeResult(false, null, "account_payload_invalid");
                hardwareRuntimeMessage = HardwareRuntimeReason(result.ErrorMessage);
            }
            else
            {
                // A failed reply with no runtime leaves the real state unknown, so it is flagged
                // uncertain; a failure that still carries a runtime, or any success, is treated as
                // known.
                hardwareRuntimeUncertain = !result.Success && result.Runtime is null;
                // Only a success or a reply with a runtime replaces the stored runtime and
                // choices; a failure without a runtime keeps the previous snapshot and choices but
                // still gets a new message below.
                if (result.Runtime is not null || result.Success)
                {
                    // HardwareFeedbackRuntimeChanging is called while hardwareRuntime still holds
                    // the previous value, before the assignment further down.
                    HardwareFeedbackRuntimeChanging(result.Runtime, path);
                    // A different backend runtime owns no physical layout. The physical
                    // rows from the former runtime must not be inherited.
                    if (result.Runtime is not { OwnsConnections: true } nextRuntime
                        || physicalStartup is { } startup && startup.RuntimeId != nextRuntime.RuntimeId)
                    {
                        // Every physical panel is reset together with its host and observed flag.
                        // This happens when the reply has no runtime, when its runtime does not
                        // own connections, or when the stored startup names a different RuntimeId
                        // than the one returned.
                        physicalStartup = null;
                        physicalStartupHost = null;
                        physicalControl = null;
                        physicalControlHost = null;
                        controlObserved = false;
                        physicalDispatch = null;
                        physicalDispatchHost = null;
                        dispatchObserved = false;
                        physicalSchedule = null;
                        physicalScheduleHost = null;
                        physicalScheduleObserved = false;
                        physicalOperations = null;
                        physicalOperationsHost = null;
                        physicalOperationsObserved = false;
                        physicalStartupObserved = false;
                        physicalStartupUncertain = false;
                        physicalStartupMessage = null;
                    }
                    // The host recorded here is the caller's host, already checked above to equal
                    // the current observation.
                    hardwareRuntime = result.Runtime;
                    hardwareRuntimeObserved = true;
                    hardwareRuntimeHostId = host;
                    // The scope keeps the intent but clears ConnectionId and pins
                    // ExpectedRuntimeId to the returned runtime, so requests later built from it
                    // are runtime-wide and carry the id just seen; a null runtime gives a null
                    // expected id.
                    hardwareRuntimeScope = intent with { ConnectionId = null, ExpectedRuntimeId = result.Runtime?.RuntimeId };
                    // When the reply has no runtime, the caller's expected organization is kept
                    // instead.
                    hardwareRuntimeOrganization = result.Runtime?.OrganizationId ?? organization;
                    hardwareRuntimeLayoutName = layoutName ?? "";
                    // The preferred row is the connection named by this intent, falling back to
                    // the one chosen before the call.
                    var selected = intent.ConnectionId ?? hardwareRuntimeChoice?.ConnectionId;
                    HardwareRuntimeChoices = result.Runtime is null
                        ? ImmutableArray<HardwareRuntimeConnectionChoice>.Empty
                        : LabelledRuntimeRows(result.Runtime.Connections);
                    // Choice falls back in order: the preferred id, then the first row whose
                    // transport is not released, then the first row; an empty list gives null.
                    // Example: intent names C2, which is gone, rows are C1 released and C3 live,
                    // so C3 is chosen.
                    hardwareRuntimeChoice = HardwareRuntimeChoices.FirstOrDefault(row => row.ConnectionId == selected)
                        ?? HardwareRuntimeChoices.FirstOrDefault(row => !row.Source.TransportReleased)
                        ?? HardwareRuntimeChoices.FirstOrDefault();
                }
                var stops = result.PowerOnStops;
                // The chain checks in order: a failure with trains not stopped gives the refusal
                // text; any other failure gives the OperatorDetail of the intent's connection or
                // the reason text; a successful read clears the message; connect says open only if
                // that connection's Phase is "Connected"; request-status, track-power-on (prefixed
                // with the sent-stops text) and track-power-off have fixed texts; any other path
                // says "Connection closed." when a connection was targeted and a runtime returned,
                // otherwise that all local connections were released.
                hardwareRuntimeMessage = !result.Success
                    && stops is not null && stops.TrainsNotStopped > 0 ? TrackPowerOnStopsRefusal(stops)
                    : !result.Success ? result.Runtime?.Connections.FirstOrDefault(row => row.ConnectionId == intent.ConnectionId)?.OperatorDetail ?? HardwareRuntimeReason(result.ErrorMessage)
                    : path is "/api/v1/organization-files/hardware-runtime/read" ? null
                    : path is "/api/v1/organization-files/hardware-runtime/connect"
                    ? result.Runtime?.Connections.FirstOrDefault(row => row.ConnectionId == intent.ConnectionId)?.Phase == "Connected"
                    ? "Connection open. Output remains held."
                    : "Connection requested. Refresh status to see progress."
                    : path is "/api/v1/organization-files/hardware-runtime/request-status"
                    ? "Status requested. Reports appear on the connection as they arrive."
                    : path is "/api/v1/organization-files/hardware-runtime/track-power-on"
                    ? TrackPowerOnStopsSent(result.PowerOnStops) + "Track power on requested. Status requested again on this connection."
                    : path is "/api/v1/organization-files/hardware-runtime/track-power-off"
                    ? "Track power off requested."
                    : intent.ConnectionId is not null && result.Runtime is not null ? "Connection closed." : "All local connections released.";
            }
            // NotifyState runs for accepted and rejected replies alike so the cleared busy flag
            // and new message reach the view.
            NotifyState();
            // Every non-read action starts a settle watch, including failed or rejected ones; a
            // plain read never starts polling.
            if (path != "/api/v1/organization-files/hardware-runtime/read" && intent is not null)
                StartHardwareRuntimeSettleWatch(path, intent.ConnectionId);
        }

        /// <summary>
        /// The task is discarded, so exceptions from the watch, including the cancellation
        /// Task.Delay raises when stop.Token is cancelled, are not observed by the caller.
        /// </summary>
        internal void StartHardwareRuntimeSettleWatch(string path, Guid? connectionId) =>
            _ = WatchHardwareRuntimeTransitionSettlementAsync(path, connectionId);

        /// <summary>
        /// Polls the runtime up to ten times, one second apart, re-reading it while the targeted
        /// connection or connections are still open. The watch ends early when the view stops, the
        /// runtime instance changes, the scope is unavailable, or the stored or newly read snapshot
        /// no longer needs watching.
        /// </summary>
        internal async Task WatchHardwareRuntimeTransitionSettlementAsync(string path, Guid? connectionId)
        {
            // The runtime instance is captured once; any later change of instance ends the watch,
            // so one watch never applies reads to another runtime.
            var host = observation.RuntimeInstanceId;
            // With no connection id, watching continues while any connection remains; with one, it
            // continues while that connection exists with TransportReleased false. A null runtime
            // stops both forms, because the null-conditional comparisons yield false. Example:
            // after releasing all connections the list is empty, so the watch ends.
            Func<HardwareRuntimeSnapshot?, bool> keepWatching = runtime
                => connectionId is null
                    ? runtime?.Connections.Length > 0
                    : runtime?.Connections.Any(row => row.ConnectionId == connectionId && row.TransportReleased == false) == true;

            for (var attempt = 0; attempt < 10; attempt++)
            {
                // Task.Delay throws when stop.Token is cancelled, which ends the watch with a
                // cancelled task rather than a normal return.
                await Task.Delay(1000, stop.Token);
                if (IsStopping)
                    return;
                ApplyCurrent();
                // This check reads the stored hardwareRuntime, which other loads may have replaced
                // during the delay.
                if (host != observation.RuntimeInstanceId
                    || !keepWatching(hardwareRuntime))
                    return;
                // While another runtime operation is recorded under gate, this attempt is skipped
                // but still counts toward the ten.
                lock (gate)
                    if (hardwareRuntimeOperation is not null)
                        continue;
                // A client without the runtime interface, or a state where reading is not allowed,
                // also skips the attempt without ending the loop.
                if (client is not IHardwareRuntimeClient runtimeClient || !CanReadHardwareRuntime)
                    continue;
                // Without a request scope there is nothing to read, so the watch ends instead of
                // retrying.
                var intent = HardwareRuntimeRequestScope();
                if (intent is null)
                {
                    return;
                }
                // The action generation is captured before sending; if an action bumps it while
                // the read is in flight, the reply is treated as stale and the loop moves to the
                // next attempt.
                var issuedGeneration = hardwareRuntimeActionGeneration;
                var request = runtimeClient.ObserveHardwareRuntimeAsync(intent, stop.Token);
                await request;
                if (IsStopping)
                    return;
                ApplyCurrent();
                // Both the observation and ReadCurrent must still name the captured instance, as
                // in LoadHardwareRuntimeAsync.
                if (host != observation.RuntimeInstanceId
                    || ReadCurrent().RuntimeInstanceId != host)
                    return;
                if (issuedGeneration != hardwareRuntimeActionGeneration)
                    continue;
                var result = request.Result;
                // Only a successful reply with a snapshot that validates as a read and matches the
                // stored organization (any organization when none is stored) is applied; failed or
                // mismatched replies are ignored and the loop continues.
                if (result.Success
                    && result.Runtime is { } snapshot
                    && global::RenvaTor.Presentation.Accounts.HardwareRuntimeValidation.Matches(result, intent, "/api/v1/organization-files/hardware-runtime/read")
                    && (hardwareRuntimeOrganization is null || snapshot.OrganizationId == hardwareRuntimeOrganization))
                {
                    HardwareFeedbackRuntimeChanging(snapshot, "/api/v1/organization-files/hardware-runtime/read");
                    hardwareRuntime = snapshot;
                    hardwareRuntimeObserved = true;
                    // The scope is rebuilt the same way as in LoadHardwareRuntimeAsync, pinned to
                    // the snapshot's RuntimeId.
                    hardwareRuntimeScope = intent with { ConnectionId = null, ExpectedRuntimeId = snapshot.RuntimeId };
                    hardwareRuntimeOrganization = snapshot.OrganizationId;
                    // Unlike LoadHardwareRuntimeAsync there is no intent connection here, so only
                    // the current choice is preferred.
                    var selected = hardwareRuntimeChoice?.ConnectionId;
                    HardwareRuntimeChoices = LabelledRuntimeRows(snapshot.Connections);
                    hardwareRuntimeChoice = HardwareRuntimeChoices.FirstOrDefault(row => row.ConnectionId == selected)
                        ?? HardwareRuntimeChoices.FirstOrDefault(row => !row.Source.TransportReleased)
                        ?? HardwareRuntimeChoices.FirstOrDefault();
                    // Once the snapshot no longer needs watching, the final state is published and
                    // the watch ends.
                    if (!keepWatching(snapshot))
                    {
                        // Only connect watches rewrite the message: Phase "Connected" or
                        // "Listening" reports the connection open; otherwise OperatorDetail, then
                        // the Reason text, then the existing message is used. With no connection
                        // id the first connection is taken.
                        if (path == "/api/v1/organization-files/hardware-runtime/connect")
                            if (snapshot.Connections.FirstOrDefault(row => !connectionId.HasValue || row.ConnectionId == connectionId) is { } connection)
                                hardwareRuntimeMessage = connection.Phase is "Connected" or "Listening"
                                    ? "Connection open. Output remains held."
                                    : connection.OperatorDetail ?? (connection.Reason is { } reason
                                        ? HardwareRuntimeReason(reason) : hardwareRuntimeMessage);
                        NotifyState();
                        return;
                    }
                    // Still unsettled: the snapshot is published so progress is visible, and
                    // polling goes on.
                    NotifyState();
                    continue;
                }
            }
        }

        /// <summary>
        /// Sends one physical-startup action chosen by path and applies its reply. The intent, host
        /// and organization arguments are replaced inside the method from the current scope and
        /// state before the request is built. diagramPlacement, when given, carries a drag onto the
        /// placement diagram; it is checked against the current diagram scope, trains and blocks
        /// both before sending and after the reply.
        /// </summary>
        internal async Task LoadPhysicalStartupAsync(
            string path,
            PhysicalStartupRequest intent,
            Guid? host,
            Guid? organization,
            (object diagram, Guid trainId, Guid blockId, bool facingForward, Guid facingEdgeId)? diagramPlacement,
            string? clockAction,
            bool powerOffConfirmed)
        {
            if (IsStopping)
                return;
            ApplyCurrent();
            // A placement whose diagram is no longer the current scope, or whose train or block
            // has disappeared, returns without setting busy or sending anything.
            if (diagramPlacement is { } candidate
                && (!Equals(candidate.diagram, TrainPlacementDiagramScope)
                    || !PhysicalTrains.Any(row => row.TrainId == candidate.trainId)
                    || !PhysicalBlocks.Any(row => row.Id == candidate.blockId)))
                return;
            // Each path is gated by its own permission; unknown paths map to false. Clock requires
            // PhysicalClockIntent to produce a command, and place-train uses CanPlacePhysicalTrain
            // for the form but CanChangePhysicalRoster for a diagram placement.
            var allowed = path switch
            {
                "/api/v1/organization-files/physical-startup/clock" => PhysicalClockIntent(clockAction!) is not null,
                "/api/v1/organization-files/physical-startup/refresh-episode" => CanRefreshPhysicalEpisode,
                "/api/v1/organization-files/physical-startup/read" => CanRefreshPhysicalStartup,
                "/api/v1/organization-files/physical-startup/prepare" => CanPreparePhysicalStartup,
                "/api/v1/organization-files/physical-startup/accept-state" => CanAcceptPhysicalStartupState,
                "/api/v1/organization-files/physical-startup/reset-devices" => CanResetPhysicalDevices,
                "/api/v1/organization-files/physical-startup/stop-reset" => CanStopPhysicalDeviceReset,
                "/api/v1/organization-files/physical-startup/release" => CanReleasePhysicalStartup,
                "/api/v1/organization-files/physical-startup/adopt-locomotive" => CanAdoptPhysicalLocomotive,
                "/api/v1/organization-files/physical-startup/place-train" => diagramPlacement is null ? CanPlacePhysicalTrain : CanChangePhysicalRoster,
                _ => false
            };
            // Returning here leaves every field unchanged: the action is not allowed, the client
            // lacks the startup interface, or there is no scope.
            if (!allowed
                || client is not IPhysicalStartupClient factory
                || PhysicalStartupScope() is not { } intentScope)
                return;
            // Prepare starts without an expected session and adds the episode era code and the
            // power-off confirmation; every other path starts from the scope as is.
            intent = path == "/api/v1/organization-files/physical-startup/prepare"
                ? intentScope with
                {
                    ExpectedSessionId = null,
                    EpisodeEraCode = PhysicalEpisodeEra?.Code,
                    TrackPowerOffConfirmed = powerOffConfirmed
                }
                : intentScope;
            if (path == "/api/v1/organization-files/physical-startup/clock")
                intent = intent with { ClockCommand = PhysicalClockIntent(clockAction!) };
            // Adopt and form placement take their values from the current selections; a chosen
            // facing end overrides physicalFacingForward and supplies the edge id.
            if (path == "/api/v1/organization-files/physical-startup/adopt-locomotive")
                intent = intent with
                {
                    RollingStockId = physicalLocomotive.Id,
                    OutputConnectionId = physicalOutput.Id
                };
            else if (path == "/api/v1/organization-files/physical-startup/place-train")
                intent = intent with
                {
                    TrainId = physicalTrain.TrainId,
                    CurrentBlockId = physicalBlock.Id,
                    OccupiedBlockIds = ImmutableArray.Create(physicalBlock.Id),
                    FacingForward = physicalFacingEnd?.FacingTowardBlockEnd ?? physicalFacingForward,
                    FacingEdgeId = physicalFacingEnd?.EdgeId,
                    ForwardCommanded = physicalForwardCommanded
                };
            // Applied after the form values, so a diagram placement overrides them. The train row
            // is looked up with First; its presence was checked at entry with no await since.
            if (diagramPlacement is { } placement)
                intent = intent with
                {
                    TrainId = placement.trainId,
                    CurrentBlockId = placement.blockId,
                    OccupiedBlockIds = ImmutableArray.Create(placement.blockId),
                    FacingForward = placement.facingForward,
                    FacingEdgeId = placement.facingEdgeId,
                    ForwardCommanded = PhysicalTrains.First(row => row.TrainId == placement.trainId).ForwardCommanded
                };
            // Host and organization are captured now, organization taken from the stored startup
            // and else from the hardware runtime, and are what the reply is checked against.
            host = observation.RuntimeInstanceId;
            organization = physicalStartup?.OrganizationId ?? hardwareRuntime?.OrganizationId;
            // The previous startup is kept for the refresh-episode failure path, which uses it to
            // decide uncertainty.
            var previous = physicalStartup;
            // Busy is set and the message cleared, then published before the request so the view
            // shows the pending action.
            physicalStartupBusy = true;
            physicalStartupMessage = null;
            NotifyState();
            // Only read reaches the fallback arm, since the allowed gate rejects every other
            // unlisted path.
            var request = path switch
            {
                "/api/v1/organization-files/physical-startup/clock" => factory.SendPhysicalClockAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/refresh-episode" => factory.RefreshPhysicalEpisodeAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/prepare" => factory.PreparePhysicalStartupAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/accept-state" => factory.AcceptPhysicalStartupStateAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/reset-devices" => factory.ResetPhysicalDevicesAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/stop-reset" => factory.StopPhysicalDeviceResetAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/release" => factory.ReleasePhysicalStartupAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/adopt-locomotive" => factory.AdoptPhysicalLocomotiveAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-startup/place-train" => factory.PlacePhysicalTrainAsync(intent, stop.Token),
                _ => factory.ReadPhysicalStartupAsync(intent, stop.Token)
            };
            var result = await request;
            // Stopping returns without clearing busy or notifying.
            if (IsStopping)
                return;
            ApplyCurrent();
            // If the diagram, train or block changed while the request was running, the reply is
            // dropped and only the busy flag is cleared.
            if (diagramPlacement is { } completed
                && (!Equals(completed.diagram, TrainPlacementDiagramScope)
                    || !PhysicalTrains.Any(row => row.TrainId == completed.trainId)
                    || !PhysicalBlocks.Any(row => row.Id == completed.blockId)))
            {
                physicalStartupBusy = false;
                NotifyState();
                return;
            }
            // A rejected reply only clears busy; the message stays cleared. The organization check
            // applies only when the reply carries a startup, so a null startup passes.
            if (host != observation.RuntimeInstanceId
                || host != ReadCurrent().RuntimeInstanceId
                || !global::RenvaTor.Presentation.Accounts.HardwareRuntimeValidation.Matches(result, intent, path)
                || result.Startup is { } replied && replied.OrganizationId != organization)
            {
                physicalStartupBusy = false;
                NotifyState();
                return;
            }

            // Each case applies its own part of the reply; the message and failure handling after
            // the switch are shared by all paths.
            switch (path)
            {
                case "/api/v1/organization-files/physical-startup/clock":
                {
                    // Clock reports are kept only for trains in PhysicalTrains when a diagram
                    // scope exists, and emptied otherwise. Example: scope set, reports for T1 and
                    // T2, only T1 listed, so only T1 is merged into HomeClockReports and the
                    // revision is bumped.
                    result.ClockReports = ClockReportDiagramScope is null
                        ? []
                        : result.ClockReports.Where(row
                            => PhysicalTrains.Any(train => train.TrainId == row.TrainId)).ToImmutableArray();
                    ClockReportDiagramScope = diagramPlacement?.diagram ?? ClockReportDiagramScope;
                    HomeClockReports = UpsertClockHandoff(HomeClockReports, result.ClockReports);
                    ClockReportRevision++;
                    // A diagram placement publishes the merged reports to PhysicalClockReports,
                    // clears the editor and shows the startup screen; a form action shows the
                    // reports screen.
                    if (diagramPlacement is not null)
                    {
                        PhysicalClockReports = HomeClockReports;
                        physicalEditor = null;
                        physicalStartup = result.Startup;
                        physicalStartupHost = host;
                        physicalStartupObserved = true;
                        physicalStartupUncertain = false;
                        physicalScreen = TrainPlacementStartupScreen;
                    }
                    else
                    {
                        physicalStartup = result.Startup;
                        physicalStartupHost = host;
                        physicalStartupObserved = true;
                        physicalStartupUncertain = false;
                        physicalScreen = TrainPlacementReportsScreen;
                    }
                    break;
                }
                case "/api/v1/organization-files/physical-startup/prepare":
                    // Prepare applies the delivery and resets the edit slots, then jumps to
                    // default so dispatch, schedule, control, inventory and the ready message are
                    // applied too; default calls ApplyDelivery again with the reply's delivery.
                    ApplyDelivery(result);
                    editSlots = ImmutableArray.Create(
                        SpeedSlot(ID2, null, 0, "15000", "Minimum track speed"),
                        SpeedSlot(ID2, null, 1, "0", "Reserved speed"),
                        SpeedSlot(ID2, null, 2, "0", "Reserved speed"),
                        FunctionSlot(ID2, null, 0, -3, "ADD"),
                        FunctionSlot(ID2, null, 1, -3, "ADD"),
                        FunctionSlot(ID2, null, 2, -3, "ADD"),
                        FunctionSlot(ID2, null, 3, -3, "ADD"));
                    goto default;
                case "/api/v1/organization-files/physical-startup/release":
                    // Release drops everything tied to the session: editor, inventory,
                    // identification, delivery, every panel, dispatch engagement mediation, event
                    // authority and clock families and reports.
                    physicalEditor = null;
                    acceptedInventory = default;
                    locomotiveIdentification = null;
                    locomotivePreflight = null;
                    ApplyDelivery(null);
                    physicalControl = null;
                    physicalControlHost = null;
                    controlObserved = false;
                    physicalDispatch = null;
                    physicalDispatchHost = null;
                    dispatchObserved = false;
                    physicalSchedule = null;
                    physicalScheduleHost = null;
                    physicalScheduleObserved = false;
                    physicalOperations = null;
                    physicalOperationsHost = null;
                    physicalOperationsObserved = false;
                    ClearPhysicalDispatchEngagementMediation();
                    EventAuthoritySessionId = null;
                    EventAuthorityGeneration = default;
                    // A custom page size wins; otherwise 5000 or more destinations pick the
                    // complete-schedule default and fewer pick the workspace default. Example:
                    // 4999 destinations give the workspace default.
                    physicalSchedulePageSize = PhysicalSchedulePageSizeCustom
                        ?? (physicalDestinations.Length >= 5000
                            ? RuntimeTimetableAuthority.ScheduleCompletePageDefault
                            : RuntimeTimetableAuthority.ScheduleWorkspacePageDefault);
                    ClockBackendFamilies = ImmutableDictionary<Guid, string>.Empty;
                    HomeClockReports = ImmutableArray<TrainClockReport>.Empty;
                    ClockReportRevision++;
                    break;
                case "/api/v1/organization-files/physical-startup/adopt-locomotive":
                    // A reply without inventory keeps the accepted inventory; the preflight
                    // survives only if the preferred locomotive id equals locomotiveId.
                    acceptedInventory = result.Inventory ?? acceptedInventory;
                    ApplyDelivery(null);
                    locomotiveIdentification = result.LocomotiveIdentification;
                    if (!(result.LocomotiveIdentification?.PreferredLocomotiveCharacterId is Guid preferred
                        && preferred == locomotiveId))
                        locomotivePreflight = null;
                    break;
                case "/api/v1/organization-files/physical-startup/place-train":
                    // Host and observed are set only when the startup's organization equals the
                    // captured one; otherwise the state is marked uncertain. Placement also clears
                    // every panel and the editor, and merges the reply's clock reports without the
                    // train filter used elsewhere.
                    physicalStartup = result.Startup;
                    physicalStartupHost = physicalStartup?.OrganizationId == organization ? host : null;
                    physicalStartupObserved = physicalStartup?.OrganizationId == organization;
                    physicalStartupUncertain = physicalStartup?.OrganizationId != organization;
                    ClockReportDiagramScope = diagramPlacement?.diagram ?? ClockReportDiagramScope;
                    HomeClockReports = UpsertClockHandoff(HomeClockReports, result.ClockReports);
                    ClockReportRevision++;
                    PhysicalClockReports = HomeClockReports;
                    physicalEditor = null;
                    physicalControl = null;
                    physicalControlHost = null;
                    controlObserved = false;
                    physicalDispatch = null;
                    physicalDispatchHost = null;
                    dispatchObserved = false;
                    physicalSchedule = null;
                    physicalScheduleHost = null;
                    physicalScheduleObserved = false;
                    physicalOperations = null;
                    physicalOperationsHost = null;
                    physicalOperationsObserved = false;
                    physicalScreen = TrainPlacementStartupScreen;
                    break;
                case "/api/v1/organization-files/physical-startup/reset-devices":
                    // Reset and stop-reset both take the new startup, clear the editor and
                    // delivery, and carry the reply's actuation uncertainty.
                    physicalEditor = null;
                    physicalStartup = result.Startup;
                    physicalStartupHost = host;
                    physicalStartupObserved = true;
                    physicalStartupUncertain = result.LocomotiveActuationUncertain;
                    ApplyDelivery(null);
                    break;
                case "/api/v1/organization-files/physical-startup/stop-reset":
                    physicalEditor = null;
                    physicalStartup = result.Startup;
                    physicalStartupHost = host;
                    physicalStartupObserved = true;
                    physicalStartupUncertain = result.LocomotiveActuationUncertain;
                    ApplyDelivery(null);
                    break;
                case "/api/v1/organization-files/physical-startup/accept-state":
                {
                    // The editor component comes from the reply, else from the default session's
                    // "device_state_editor" component, where First throws if none exists.
                    // EssTemporaryDocument is dereferenced for its revision, so a null document
                    // throws here.
                    acceptedInventory = result.Inventory;
                    var editorComponent = result.EssDeviceStateEditorComponent
                        ?? LoadEss(DefaultSessionPath)!.Components.First(row => row.Code == "device_state_editor");
                    physicalEditor = new DeviceStateEditorViewModel(
                        editorComponent,
                        result.EssTemporaryDocument!,
                        result.EssTemporaryDocument!.DocumentRevision,
                        SpeedValuePercent.Stop,
                        "Current physically held state",
                        PhysicalSpeedActuationIntent.HoldCurrent,
                        result.Inventory?.Locomotive,
                        result.LocomotiveIdentification,
                        result.EssDiagnosticDevices,
                        result.EssProjectionDestinations);
                    break;
                }
                case "/api/v1/organization-files/physical-startup/refresh-episode":
                    // Refresh-episode filters reports like clock but replaces HomeClockReports
                    // instead of merging, then clears every panel and the editor.
                    result.ClockReports = ClockReportDiagramScope is null
                        ? []
                        : result.ClockReports.Where(row
                            => PhysicalTrains.Any(train => train.TrainId == row.TrainId)).ToImmutableArray();
                    ClockReportDiagramScope = diagramPlacement?.diagram ?? ClockReportDiagramScope;
                    HomeClockReports = result.ClockReports;
                    ClockReportRevision++;
                    if (diagramPlacement is not null)
                        PhysicalClockReports = HomeClockReports;
                    physicalStartup = result.Startup;
                    physicalStartupHost = host;
                    physicalStartupObserved = true;
                    physicalStartupUncertain = false;
                    if (diagramPlacement is null)
                        physicalScreen = TrainPlacementReportsScreen;
                    physicalControl = null;
                    physicalControlHost = null;
                    controlObserved = false;
                    physicalDispatch = null;
                    physicalDispatchHost = null;
                    dispatchObserved = false;
                    physicalSchedule = null;
                    physicalScheduleHost = null;
                    physicalScheduleObserved = false;
                    physicalOperations = null;
                    physicalOperationsHost = null;
                    physicalOperationsObserved = false;
                    physicalEditor = null;
                    break;
                default:
                    // Dispatch, schedule and control are replaced by the reply, with their host
                    // and observed flag set only when present, so a missing section clears its
                    // panel.
                    physicalDispatch = result.Dispatch;
                    physicalDispatchHost = result.Dispatch is null ? null : host;
                    dispatchObserved = result.Dispatch is not null;
                    physicalSchedule = result.Schedule;
                    physicalScheduleHost = result.Schedule is null ? null : host;
                    physicalScheduleObserved = result.Schedule is not null;
                    // Operations are replaced only for the listed paths; on prepare they keep
                    // their earlier value.
                    if (path == "/api/v1/organization-files/journeys/schedule"
                        || path == "/api/v1/organization-files/physical-startup/read")
                    {
                        physicalOperations = result.Operations;
                        physicalOperationsHost = result.Operations is null ? null : host;
                        physicalOperationsObserved = result.Operations is not null;
                    }
                    physicalControl = result.Control;
                    physicalControlHost = result.Control is null ? null : host;
                    controlObserved = result.Control is not null;
                    // Event authority is recomputed from the reply's dispatch and operations,
                    // falling back to the stored operations when the reply omits them.
                    UpdateEventAuthority(result.Dispatch ?? physicalDispatch, result.Operations ?? physicalOperations);
                    if (path == "/api/v1/organization-files/physical-startup/read")
                    {
                        // A read filters and merges clock reports like clock does, and picks the
                        // startup screen for a diagram placement, else the reports screen.
                        result.ClockReports = ClockReportDiagramScope is null
                            ? []
                            : result.ClockReports.Where(row
                                => PhysicalTrains.Any(train => train.TrainId == row.TrainId)).ToImmutableArray();
                        ClockReportDiagramScope = diagramPlacement?.diagram ?? ClockReportDiagramScope;
                        HomeClockReports = UpsertClockHandoff(HomeClockReports, result.ClockReports);
                        ClockReportRevision++;
                        if (diagramPlacement is not null)
                            PhysicalClockReports = HomeClockReports;
                        physicalEditor = null;
                        physicalScreen = diagramPlacement is null
                            ? TrainPlacementReportsScreen
                            : TrainPlacementStartupScreen;
                    }
                    // Inventory rows are sorted by identity ignoring case, then lot number
                    // ordinally, then export index; cars fall back to the id text when IdentityKey
                    // is null. Example: "ab" and "AB" tie, so lot number decides.
                    var fineLocomotiveIdentity = StringComparer.OrdinalIgnoreCase;
                    if (result.Inventory is not null)
                        acceptedInventory = new PhysicalStartupInventory(
                            result.Inventory.Revision,
                            [.. result.Inventory.Locomotives.Values.OrderBy(row => row.Identity, fineLocomotiveIdentity)
                                .ThenBy(row => row.LotNumber, StringComparer.Ordinal)
                                .ThenBy(row => row.ExportIndex)],
                            [.. result.Inventory.Wagons.Values.OrderBy(row => row.Identity, fineLocomotiveIdentity)
                                .ThenBy(row => row.LotNumber, StringComparer.Ordinal)
                                .ThenBy(row => row.ExportIndex)],
                            [.. result.Inventory.Cars.Values.OrderBy(row => row.IdentityKey ?? row.Id.ToString(), fineLocomotiveIdentity)
                                .ThenBy(row => row.LotNumber, StringComparer.Ordinal)
                                .ThenBy(row => row.ExportIndex)],
                            result.Inventory.Owner);
                    if (result.LocomotiveIdentification is not null)
                        locomotiveIdentification = result.LocomotiveIdentification;
                    // Uncertainty is only raised here, never cleared, so an earlier uncertain flag
                    // survives a clean reply.
                    if (result.LocomotiveActuationUncertain)
                        physicalStartupUncertain = true;
                    if (path != "/api/v1/organization-files/physical-startup/stop-reset")
                        ApplyDelivery(result.Delivery);
                    // The ready text is set only after prepare, with the stage Ready and control
                    // Active with adoption not required or confirmed; it becomes the fallback for
                    // the startup message below.
                    if (path == "/api/v1/organization-files/physical-startup/prepare"
                        && physicalStage == PhysicalStage.Ready
                        && physicalControl is
                        {
                            State: "Active",
                            AdoptionDecision: global::RenvaTor.Runtime.Contracts.LocomotiveAdoptionDecision.NotRequired
                                or global::RenvaTor.Runtime.Contracts.LocomotiveAdoptionDecision.Confirmed
                        })
                        message = "Connected and stopped. Startup is ready.";
                    break;
            }
            // Stop-reset and release keep their message as it is after success. Every path clears
            // busy, and every other reply writes its own message.
            var terminalPreservedRows = path is "/api/v1/organization-files/physical-startup/stop-reset"
                or "/api/v1/organization-files/physical-startup/release"
                or "/api/v1/organization-files/physical-startup/adopt-locomotive";
            physicalStartupBusy = false;
            // Failures always write a message. Of the successes, only stop-reset and release skip
            // this block, keeping the message cleared before the request.
            if (!terminalPreservedRows || !result.Success || path == "/api/v1/organization-files/physical-startup/adopt-locomotive")
            {
                // Order matters: any success with no startup except read reports no open layout
                // first, so place-train or adopt with a null startup gets that text. Adopt names
                // the preferred locomotive when the identification has an observation and the id
                // is found in inventory; read clears the message; refresh-episode has its own
                // texts; other successes use the prepare ready text or null. Failures use the
                // reason text.
                physicalStartupMessage = result.Success && result.Startup is null && path != "/api/v1/organization-files/physical-startup/read"
                    ? "The selected terminal exists, but no layout is open there."
                    : result.Success
                        ? path == "/api/v1/organization-files/physical-startup/place-train"
                            ? "Train placement saved for this exact terminal."
                            : path == "/api/v1/organization-files/physical-startup/adopt-locomotive"
                                ? locomotiveIdentification is { Observation.Value: var value, PreferredLocomotiveCharacterId: Guid selected }
                                    && inventory.Locomotives.TryGetValue(selected, out var chosen)
                                    ? $"Select and preflight {chosen.DisplayLabel} before the next Straight command."
                                    : "Physical identities observed. Select one exact locomotive character."
                                : path == "/api/v1/organization-files/physical-startup/read"
                                    ? null
                            : path switch
                            {
                                "/api/v1/organization-files/physical-startup/refresh-episode" => result.Startup is null
                                    ? "No Episode is open in the selected layout."
                                    : "Episode refreshed from the selected layout.",
                                _ => null
                            } ?? message
                        : HardwareRuntimeReason(result.ErrorMessage);
            }
            // Failed replies roll back state that may no longer match the device, per path.
            if (!result.Success)
            {
                switch (path)
                {
                    case "/api/v1/organization-files/physical-startup/clock":
                        // A failed clock command leaves the station clock unconfirmed.
                        stationClockStatus = StationClockStatusUnavailable;
                        stationClockConfirmationBasis = StationClockStatusUnavailable;
                        stationClockConfirmedUtc = null;
                        stationClockConfirmedLocal = StationClockStatusUnavailable;
                        break;
                    case "/api/v1/organization-files/physical-startup/refresh-episode":
                        // Home reports are emptied only when a session directory is set and its
                        // loaded session is not active; otherwise they are kept.
                        HomeClockReports = hostProcess.EssSessionDirectory is { } target
                            && LoadEss(target)?.Session?.Active != true
                            ? ImmutableArray<TrainClockReport>.Empty
                            : HomeClockReports;
                        ClockReportRevision++;
                        if (diagramPlacement is not null)
                            PhysicalClockReports = HomeClockReports;
                        // Panels are cleared when the reply has no startup or control is not
                        // Active. Uncertainty becomes true if the reply carried a startup, else
                        // keeps its prior value only when a startup existed before. Example: no
                        // previous and no returned startup gives false.
                        if (result.Startup is null
                            || physicalControl is not { State: "Active" })
                        {
                            physicalControl = null;
                            physicalControlHost = null;
                            controlObserved = false;
                            physicalDispatch = null;
                            physicalDispatchHost = null;
                            dispatchObserved = false;
                            physicalSchedule = null;
                            physicalScheduleHost = null;
                            physicalScheduleObserved = false;
                            physicalOperations = null;
                            physicalOperationsHost = null;
                            physicalOperationsObserved = false;
                            physicalStartupObserved = false;
                            physicalStartupUncertain = result.Startup is not null
                                || (previous is not null && physicalStartupUncertain);
                        }
                        break;
                    case "/api/v1/organization-files/physical-startup/accept-state":
                    case "/api/v1/organization-files/physical-startup/prepare":
                    case "/api/v1/organization-files/physical-startup/release":
                    case "/api/v1/organization-files/physical-startup/place-train":
                    case "/api/v1/organization-files/physical-startup/reset-devices":
                    case "/api/v1/organization-files/physical-startup/stop-reset":
                        if (path == "/api/v1/organization-files/physical-startup/accept-state")
                            physicalEditor = null;
                        physicalStartupObserved = false;
                        // The startup is no longer treated as observed; uncertainty follows the
                        // reply's authority flags.
                        physicalStartupUncertain = result.AuthorityUnknown || result.AuthoritativeReset;
                        // An authoritative reset invalidates all session state: the reset epoch is
                        // bumped, the station clock and clock reports are emptied, all six
                        // controllers are reset, and every in-flight flag is cleared so new
                        // requests can be issued.
                        if (result.AuthoritativeReset)
                        {
                            physicalEditor = null;
                            resetEpoch++;
                            stationClockStatus = StationClockStatusUnavailable;
                            stationClockConfirmationBasis = StationClockStatusUnavailable;
                            stationClockConfirmedUtc = null;
                            stationClockConfirmedLocal = StationClockStatusUnavailable;
                            ClockReportDiagramScope = null;
                            HomeClockReports = ImmutableArray<TrainClockReport>.Empty;
                            ClockBackendFamilies = ImmutableDictionary<Guid, string>.Empty;
                            ClockReportRevision++;
                            resetController(PhysicalDispatchController);
                            resetController(PhysicalScheduleController);
                            resetController(PhysicalOperationsController);
                            resetController(PhysicalControlController);
                            resetController(PhysicalRosterController);
                            resetController(PhysicalEpisodeController);
                            PhysicalDispatchRequestInFlight = false;
                            PhysicalScheduleRequestInFlight = false;
                            PhysicalOperationsRequestInFlight = false;
                            PhysicalControlRequestInFlight = false;
                            PhysicalRosterRequestInFlight = false;
                            PhysicalEpisodeRefreshRequestInFlight = false;
                            PhysicalEpisodeCompletionPending = false;
                        }
                        break;
                    case "/api/v1/organization-files/physical-startup/adopt-locomotive":
                        // A failed adoption only marks the startup unobserved; inventory and
                        // identification stay.
                        physicalStartupObserved = false;
                        break;
                }
            }
            // Every completed reply, accepted or not, ends with NotifyState.
            NotifyState();
        }
    }
}
