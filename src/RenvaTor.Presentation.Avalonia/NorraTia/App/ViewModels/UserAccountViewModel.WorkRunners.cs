/*
 * Runs the view model's background account requests, reads a block's ends for train facing, and
 * reports restricted-speed encounters. Each request runner starts its request in one UI-thread
 * post through UiDispatch.PostTracked and awaits it off the UI thread. Cancellation and other
 * exceptions become failure results with fixed codes. The runner then drains the client when it
 * supports draining, applies the outcome and releases the operation on the UI thread, and clears
 * the shared operation field under the gate lock. The block-end read uses a generation number so
 * that only the newest answer is published.
 */
using System;
using System.Threading.Tasks;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, System.IAsyncDisposable
{
    private enum AcquisitionAction { Refresh, Acquire, OpenOrganization }
    private enum SpeedProfileAction { Read, Save, Select }
    private enum SensorCalibrationAction { Begin, Arm, Read, Finish, Cancel, Save }
    private enum FileAction { Refresh, Organization, Layout, Import }
    private enum AccountAction { Login, Restore, SignOut, AcknowledgePriorSession }

    /// <summary>
    /// Runs one physical-mechanic account request. The outcome is applied on the UI
    /// thread, the exclusive operation is cleared only while it still belongs to this
    /// completion, and the completion always receives a result.
    /// </summary>
    private async Task RunPhysicalMechanicAsync(string action, System.Threading.Tasks.TaskCompletionSource<global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult> completion)
    {
        // Stays null when no request could be started; that null picks the unavailable result
        // below and also skips draining.
        System.Threading.Tasks.Task<global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult>? request = null;
        global::RenvaTor.Runtime.Contracts.PhysicalMechanicRequest? intent = null;
        global::RenvaTor.Runtime.Contracts.PhysicalMechanicSnapshot? previous = null;
        Guid? host = null;
        // Any action other than "read" goes to the command endpoint; for example "arm" posts to
        // the command path.
        var path = action == "read"
            ? "/api/v1/organization-files/physical-mechanic/read"
            : "/api/v1/organization-files/physical-mechanic/command";
        global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult result;
        try
        {
            // Begin and request creation share one UI-thread post, so intent, host and previous
            // are all set before the request is awaited here.
            await NorraTia.App.Services.UiDispatch.PostTracked(() =>
            {
                BeginPhysicalMechanic(action, out intent, out host);
                request = BeginPhysicalMechanicRequest(path, intent, out previous);
            }).ConfigureAwait(false);
            if (request is null) result = new global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult(false, null, "account_action_unavailable");
            else result = await request.ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) { result = new global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult(false, null, "account_request_interrupted"); }
        catch (System.Exception) { result = new global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult(false, null, "account_outcome_uncertain"); }
        // Draining runs only when a request was actually started, and a failing drain replaces
        // even a successful result with account_cleanup_failed.
        if (request is not null && client is global::RenvaTor.Presentation.Accounts.IPhysicalMechanicClient drain)
        { try { await drain.DrainPhysicalMechanicAsync().ConfigureAwait(false); } catch (System.Exception) { result = new global::RenvaTor.Runtime.Contracts.PhysicalMechanicResult(false, null, "account_cleanup_failed"); } }
        try
        {
            // Errors while applying are swallowed so that the finally block still clears the
            // operation and completes the caller.
            try { await NorraTia.App.Services.UiDispatch.PostTracked(() => Apply(result, intent, host, previous)).ConfigureAwait(false); }
            catch { }
        }
        finally
        {
            object gate = this.gate;
            // If a newer operation has been stored in the field since this one started, the field
            // is left alone so that newer run is not orphaned.
            lock (gate) { if (ReferenceEquals(physicalMechanicOperation, completion.Task)) physicalMechanicOperation = null; }
            try { await NorraTia.App.Services.UiDispatch.PostTracked(ReleasePhysicalMechanic).ConfigureAwait(false); }
            catch { }
            // TrySetResult does not throw if the completion was already finished, so completing
            // here cannot fault the runner.
            completion.TrySetResult(result);
        }
        // The pending flag is read after the caller has been completed; here it only clears the
        // refreshing indicator on the UI thread.
        if (physicalMechanicRefreshPending)
        {
            try { await NorraTia.App.Services.UiDispatch.PostTracked(() => PhysicalMechanicRefreshing = false).ConfigureAwait(false); }
            catch { }
        }
    }
    /// <summary>
    /// Runs one physical track-work account request. The outcome is applied on the UI
    /// thread, the exclusive operation is cleared only while it still belongs to this
    /// completion, and the completion always receives a result.
    /// </summary>
    private async Task RunPhysicalTrackWorkAsync(string action, System.Threading.Tasks.TaskCompletionSource<global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult> completion)
    {
        string path = action == "read"
            ? "/api/v1/organization-files/physical-track-work/read"
            : "/api/v1/organization-files/physical-track-work/command";
        // Kept separately because ApplyTrackWork needs to know whether the outcome came from a
        // read or a command.
        bool reading = action == "read";
        System.Threading.Tasks.Task<global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult>? request = null;
        Guid? host = null;
        Guid? actor = null;
        Guid? organization = null;
        global::RenvaTor.Runtime.Contracts.UserAccountStatus? initiatedStatus = null;
        global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult result;
        try
        {
            await NorraTia.App.Services.UiDispatch.PostTracked(() =>
            {
                BeginPhysicalTrackWork(action);
                // The captured host, actor, organization and status are passed to ApplyTrackWork,
                // so the outcome is applied with the values taken when the request began.
                request = BeginPhysicalTrackWorkRequest(path, out host, out actor, out organization, out initiatedStatus);
            }).ConfigureAwait(false);
            if (request is null) result = new global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult(false, null, "account_action_unavailable");
            else result = await request.ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) { result = new global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult(false, null, "account_request_interrupted"); }
        catch (System.Exception) { result = new global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult(false, null, "account_outcome_uncertain"); }
        if (request is not null && client is global::RenvaTor.Presentation.Accounts.IPhysicalTrackWorkClient drain)
        { try { await drain.DrainPhysicalTrackWorkAsync().ConfigureAwait(false); } catch (System.Exception) { result = new global::RenvaTor.Runtime.Contracts.PhysicalTrackWorkResult(false, null, "account_cleanup_failed"); } }
        try
        {
            try { await NorraTia.App.Services.UiDispatch.PostTracked(() => ApplyTrackWork(result, reading, host, actor, organization, initiatedStatus)).ConfigureAwait(false); }
            catch { }
        }
        finally
        {
            object gate = this.gate;
            lock (gate) { if (ReferenceEquals(physicalTrackWorkOperation, completion.Task)) physicalTrackWorkOperation = null; }
            try { await NorraTia.App.Services.UiDispatch.PostTracked(ReleasePhysicalTrackWork).ConfigureAwait(false); }
            catch { }
            completion.TrySetResult(result);
        }
        // Unlike the mechanic runner, a pending refresh here starts a new track-work refresh on
        // the UI thread.
        if (physicalTrackWorkRefreshPending)
        {
            try { await NorraTia.App.Services.UiDispatch.PostTracked(RefreshPhysicalTrackWork).ConfigureAwait(false); }
            catch { }
        }
    }
    /// <summary>
    /// Reads the ends of the given block, drops the answer when a newer read has started
    /// or the model is stopping, and publishes the facing choices. An absent or failed
    /// answer refuses facing instead of guessing a direction.
    /// </summary>
    private async System.Threading.Tasks.Task PublishPhysicalEndsAsync(Guid blockId, long generation)
    {
        // Item1 is the projection of the block ends; Item2 is the refusal code used when the
        // projection is null.
        ValueTuple<global::RenvaTor.Runtime.Contracts.BlockEndProjection?, string?> end;
        // Without ConfigureAwait(false), the continuation resumes on the caller's context before
        // touching the fields. Cancellation through the stop token returns without publishing.
        try { end = await ReadBlockEndsAsync(TrainPlacementDiagramScope, blockId, stop.Token); }
        catch (System.OperationCanceledException) { return; }
        catch (System.Exception) { end = (null, "train_placement_unavailable"); }
        // A mismatched generation means a later read owns the fields, so this answer is dropped.
        if (generation != physicalEndsGeneration || IsStopping) return;
        global::RenvaTor.Presentation.Placement.BlockEndChoices presented = global::RenvaTor.Presentation.Placement.BlockEndLabels.Choices(end.Item1, Guid.Empty, Guid.Empty);
        // Exactly one of the choices and the refusal is set: choices when ends were read, a
        // refusal otherwise.
        physicalFacingChoices = end.Item1 is null ? null : presented;
        physicalEndsRefusal = end.Item1 is null ? PhysicalEndsRefusal(end.Item2) : null;
        // The stored facing is mapped only when the train currently stands on the block that was
        // read; otherwise no facing end is chosen.
        physicalFacingEnd = physicalTrain?.CurrentBlockId == blockId
            ? global::RenvaTor.Presentation.Placement.BlockEndLabels.ForStoredFacing(presented, physicalTrain.FacingForward)
            : null;
        // When no facing end resolves, physicalFacingForward keeps its previous value.
        if (physicalFacingEnd is not null) physicalFacingForward = physicalFacingEnd.FacingTowardBlockEnd;
        NotifyPhysicalRosterState();
    }

    /// <summary>
    /// Reports the current restricted-speed encounter. A visible distance and the target
    /// train are sent only for visual clearance.
    /// </summary>
    private async System.Threading.Tasks.Task ReportRestrictedAsync(string kind)
    {
        global::RenvaTor.Runtime.Contracts.PhysicalStartupRequest? scope = ControlScope();
        global::RenvaTor.Runtime.Contracts.PhysicalRestrictedSnapshot? restricted = physicalRestrictedEncounter;
        // Without a control scope or an active encounter, nothing is reported and no error is
        // raised.
        if (scope is null || restricted is null) return;

        double? visible = null;
        // Only visible clearance needs a distance; if the entered distance cannot be parsed, the
        // report is abandoned.
        if (kind == "visible-clearance")
        {
            if (!TryRestrictedVisibleDistance(out double parsedVisible)) return;
            visible = parsedVisible;
        }

        var report = new global::RenvaTor.Runtime.Contracts.PhysicalControlRequest(scope, controlTrain.TrainId)
        {
            // The encounter id and revision name the exact encounter version being answered. For
            // example, kind "stopped" sends a null distance and a null target train.
            RestrictedReport = new global::RenvaTor.Runtime.Contracts.PhysicalRestrictedReport(
                restricted.EncounterId, restricted.Revision, kind, visible,
                kind == "visible-clearance" ? restricted.TargetTrainId : null),
        };
        // The report goes through the shared physical-control path with functionOn false, using
        // the snapshot's user id.
        await BeginPhysicalControlAsync(
            "/api/v1/organization-files/physical-control/report-restricted",
            functionOn: false, report, observation.Snapshot.UserId);
    }
}
