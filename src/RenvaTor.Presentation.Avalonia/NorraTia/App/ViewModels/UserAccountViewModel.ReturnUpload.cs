/*
 * Runs two account operations in the background, and each one reports exactly one result through
 * the TaskCompletionSource passed to it. Each operation reads view-model state and starts its
 * client request inside UiDispatch.PostTracked, so both happen on the UI thread, then awaits that
 * request off it. Every failure path becomes a result with a status code rather than an exception.
 * Afterwards each operation clears operationInProgress, releases its operation slot under gate,
 * and completes the source.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels
{
    public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
    {
        private async Task RunReturnOrganizationUploadPackageAsync(TaskCompletionSource<ExportForUploadResult> completion)
        {
            // This refusal stands when there is no mount, layout, picker or client, because later
            // steps only overwrite it on those paths.
            ExportForUploadResult result = ExportRefused("account_action_unavailable");
            try
            {
                Guid? mount = null;
                Guid? layout = null;
                string? layoutName = "";
                string? requested = observation;
                // mount, layout and layoutName are assigned inside the UI lambda and are read only
                // after the post has been awaited.
                await UiDispatch.PostTracked(() =>
                {
                    operationInProgress = true;
                    FreightScope? scope = active is ActiveVaultState { Scope: { } retained } ? retained : null;
                    mount = VaultShellHandoff.FreightScope(scope, extantObservation);
                    if (mount is { } owner && extantLayout is { } layoutScope)
                    {
                        // The layout id is derived from the owner mount plus the layout scope. The
                        // display name stays null when no entry in layouts has that id.
                        Guid scopedLayout = new GlobalLayoutIdentity(owner, layoutScope).LayoutId;
                        layout = scopedLayout;
                        layoutName = layouts.FirstOrDefault(item => item.LayoutId == scopedLayout)?.DisplayName;
                    }
                }).ConfigureAwait(false);
                if (mount is { } mountId && layout is { } layoutId && saveUploadPicker is not null)
                {
                    // This token is checked after the picker returns, so a stop during the dialog
                    // is treated as a cancellation even if the user chose a path.
                    using var cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    string? path = null;
                    try
                    {
                        Task<string?>? selection = null;
                        // The picker is started on the UI thread, and the task it returns is
                        // awaited outside the UI thread.
                        await UiDispatch.PostTracked(() => selection = saveUploadPicker()).ConfigureAwait(false);
                        string? chosen = await selection!.ConfigureAwait(false);
                        cancelled.Token.ThrowIfCancellationRequested();
                        path = chosen;
                        // A null path means the picker was dismissed. A chosen path keeps the
                        // earlier refusal until the export replaces it.
                        result = path is null ? ExportRefused("organization_return_cancelled")
                            : result;
                    }
                    catch (OperationCanceledException) { result = ExportRefused("organization_return_cancelled"); }
                    catch { result = ExportRefused("organization_return_target_invalid"); }
                    if (path is not null)
                    {
                        Task<ExportForUploadResult>? request = null;
                        await UiDispatch.PostTracked(() =>
                        {
                            if (client is not null)
                                request = client.ExportForUploadAsync(mountId, path, layoutName, layoutId, requested);
                        }).ConfigureAwait(false);
                        // If client was null on the UI thread, request stays null and the default
                        // refusal is returned.
                        if (request is not null) result = await request.ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { result = ExportRefused("account_view_closed"); }
            catch { result = ExportRefused("organization_return_failed"); }
            // A failure while resetting the flag is swallowed so the slot is still cleared and the
            // completion still fires.
            try { await UiDispatch.PostTracked(() => operationInProgress = false).ConfigureAwait(false); }
            catch { }
            lock (gate) returnPackageOperation = null;
            // TrySetResult does not throw if the completion was already set elsewhere.
            completion.TrySetResult(result);
        }

        private async Task RunPhysicalConductorFreightAndWaitAsync(string action,
            TaskCompletionSource<PhysicalConductorFreightResult> completion)
        {
            PhysicalConductorFreightResult result;
            Task<PhysicalConductorFreightResult>? request = null;
            Guid? host = null;
            Guid? actor = null;
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    operationInProgress = true;
                    // When active is not a physical scope, this exception reaches the general
                    // catch and the result becomes account_outcome_uncertain.
                    PhysicalOperationalScope physical = active as PhysicalOperationalScope
                        ?? throw new InvalidOperationException("available_only");
                    host = physical.HostGuid;
                    actor = physical.id;
                    if (client is not null) request = client.RequestPhysicalConductorFreightAsync(physical.HostGuid, physical.id, action);
                }).ConfigureAwait(false);
                result = request is null ? new PhysicalConductorFreightResult(false, null, null, "account_action_unavailable")
                    : await request.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { result = new PhysicalConductorFreightResult(false, null, null, "account_request_interrupted"); }
            catch { result = new PhysicalConductorFreightResult(false, null, null, "account_outcome_uncertain"); }
            // A drain runs only when a request was actually started. A drain failure replaces even
            // a successful result with account_cleanup_failed.
            if (request is not null && client is IPhysicalConductorFreightClient residentCleanup)
            {
                try { await residentCleanup.DrainPhysicalConductorFreightAsync().ConfigureAwait(false); }
                catch { result = new PhysicalConductorFreightResult(false, null, null, "account_cleanup_failed"); }
            }
            try { await UiDispatch.PostTracked(() => operationInProgress = false).ConfigureAwait(false); }
            catch { }
            lock (gate)
            {
                // The slot is cleared only if it still holds this completion's task, so a newer
                // operation stored there is left in place.
                if (ReferenceEquals(physicalConductorFreightOperation, completion.Task))
                    physicalConductorFreightOperation = null;
            }
            try
            {
                // The outcome is recorded under the action with the final status. A recording
                // failure does not stop the completion below.
                await UiDispatch.PostTracked(() => RecordOutcome("physical_conductor_freight", action, result.Status)).ConfigureAwait(false);
            }
            catch { }
            completion.TrySetResult(result);
        }
    }
}
