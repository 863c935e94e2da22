/*
 * Runs single background requests for the freight, industry, inspection and mechanic panels of the
 * account view and applies their outcomes to view state. Each drain method follows the same order:
 * on the UI thread it raises BusyCount and starts the send, then awaits the request off the UI
 * thread and maps any failure to an error code. If the client supports it, the method then drains
 * that channel, stores a command-free snapshot and lowers BusyCount on the UI thread. Finally it
 * releases the shared operation slot under gate, reloads the intent for the path, completes the
 * caller's task and starts a follow-up read if a refresh was flagged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Completes the caller's task with a result and never faults it: each failure becomes a result
    /// whose code says where it failed.
    /// </summary>
    private async Task DrainPhysicalFreightAsync(string path, TaskCompletionSource<PhysicalFreightResult> completion)
    {
        PhysicalFreightResult result;
        Task<PhysicalFreightResult>? request = null;
        Guid? host = null;
        try
        {
            // Starting the send inside the UI post means request is only non-null once BusyCount
            // has been raised, so later steps can use request to tell whether anything was
            // actually sent.
            await UiDispatch.PostTracked(() =>
            {
                BusyCount++;
                Status = account_requesting;
                Result = null;
                request = SendPhysicalFreightAsync(path);
            }).ConfigureAwait(false);
            // A null request after the post means the send method returned no task, which is
            // reported as the action being unavailable rather than as a failure.
            if (request is null)
            {
                result = new PhysicalFreightResult(false, null, "account_action_unavailable");
            }
            else
            {
                result = await request.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so an interrupted request gets
            // its own code instead of the uncertain-outcome code.
            result = new PhysicalFreightResult(false, null, "account_request_interrupted");
        }
        catch
        {
            result = new PhysicalFreightResult(false, null, "account_outcome_uncertain");
        }
        // The drain runs after both success and failure, but only if a request was started; a
        // drain failure replaces even a successful result, so the caller never sees success over
        // unfinished cleanup.
        if (request is not null && client is IPhysicalFreightClient drain)
        {
            try { await drain.DrainPhysicalFreightAsync().ConfigureAwait(false); } catch { result = new PhysicalFreightResult(false, null, "account_cleanup_failed"); }
        }
        try
        {
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    // The stored snapshot is a copy with all four command fields nulled, so it
                    // keeps the data but carries no actions; any failed or empty result clears the
                    // snapshot.
                    physicalFreightSnapshot = result.Success && result.Snapshot is not null ? result.Snapshot with { ActionCommand = null, PickupCompleteCommand = null, ArriveCompleteCommand = null, DeliveryCompleteCommand = null } : null;
                    Result = null;
                    // Balances the increment made when the request started; one request moves
                    // BusyCount from 0 to 1 and back to 0.
                    BusyCount--;
                }).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            // The operation slot is cleared only if it still holds this call's task, so a newer
            // operation that has already replaced it is left in place.
            lock (gate)
            {
                if (ReferenceEquals(physicalFreightOperation, completion.Task))
                {
                    physicalFreightOperation = null;
                }
            }
            // host is never assigned in this method, so this post always sets HostId to null
            // before reloading the intent for the path.
            try { await UiDispatch.PostTracked(() => { HostId = host; LoadIntent(path); }).ConfigureAwait(false); } catch { }
            // TrySetResult is used so that a completion already finished elsewhere does not throw
            // here.
            completion.TrySetResult(result);
        }
        // Runs after the caller's task is complete, so a pending refresh starts a new request
        // instead of waiting on this one.
        if (physicalFreightRefreshPending)
        {
            try { await UiDispatch.PostTracked(() => RequestPhysicalFreight()).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Unlike the other drains, a successful non-read action here clears both HostId and the stored
    /// snapshot instead of keeping the returned one.
    /// </summary>
    private async Task DrainPhysicalIndustryAsync(string action, TaskCompletionSource<PhysicalIndustryResult> completion)
    {
        PhysicalIndustryResult result;
        Task<PhysicalIndustryResult>? request = null;
        bool reading = action == "read";
        // The action picks the endpoint path reloaded at the end: "read" uses the read path, and
        // any other string, such as "approve", uses the command path.
        string path = reading ? "/api/v1/organization-files/physical-industry/read" : "/api/v1/organization-files/physical-industry/command";
        Guid? host = null;
        Guid? actor = null;
        Guid? organization = null;
        UserAccountStatus? initiatedStatus = null;
        try
        {
            await UiDispatch.PostTracked(() =>
            {
                BusyCount++;
                Status = account_requesting;
                Result = null;
                request = SendPhysicalIndustryAsync(action);
            }).ConfigureAwait(false);
            if (request is null)
            {
                result = new PhysicalIndustryResult(false, null, "account_action_unavailable");
            }
            else
            {
                result = await request.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalIndustryResult(false, null, "account_request_interrupted");
        }
        catch
        {
            result = new PhysicalIndustryResult(false, null, "account_outcome_uncertain");
        }
        if (request is not null && client is IPhysicalIndustryClient drain)
        {
            try { await drain.DrainPhysicalIndustryAsync().ConfigureAwait(false); } catch { result = new PhysicalIndustryResult(false, null, "account_cleanup_failed"); }
        }
        try
        {
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    // A successful command clears the panel, so the next read supplies fresh
                    // state; each branch lowers BusyCount itself before returning.
                    if (!reading && result.Success)
                    {
                        HostId = null;
                        physicalIndustrySnapshot = null;
                        Result = null;
                        BusyCount--;
                        return;
                    }
                    // A successful historical read keeps its snapshot with ActionCommand removed
                    // and returns before the general assignment below.
                    if (reading && result.Success && result.Historical && result.Snapshot is not null)
                    {
                        physicalIndustrySnapshot = result.Snapshot with { ActionCommand = null };
                        Result = null;
                        BusyCount--;
                        return;
                    }
                    // Reached for reads that are not historical and for failed commands; any
                    // failure or missing snapshot clears the stored one.
                    physicalIndustrySnapshot = result.Success && result.Snapshot is not null ? result.Snapshot with { ActionCommand = null } : null;
                    Result = null;
                    BusyCount--;
                }).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            lock (gate)
            {
                if (ReferenceEquals(physicalIndustryOperation, completion.Task))
                {
                    physicalIndustryOperation = null;
                }
            }
            try { await UiDispatch.PostTracked(() => { HostId = host; LoadIntent(path); }).ConfigureAwait(false); } catch { }
            completion.TrySetResult(result);
        }
        if (physicalIndustryRefreshPending)
        {
            // The follow-up refresh is always a read, whatever action this call performed.
            try { await UiDispatch.PostTracked(() => RequestPhysicalIndustry("read")).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Same sequence as the freight drain, but the action chooses between the read and command
    /// endpoints, and only the action and evidence commands are removed from the stored snapshot.
    /// </summary>
    private async Task DrainPhysicalInspectionAsync(string action, TaskCompletionSource<PhysicalInspectionResult> completion)
    {
        PhysicalInspectionResult result;
        Task<PhysicalInspectionResult>? request = null;
        string path = action == "read" ? "/api/v1/organization-files/physical-inspection/read" : "/api/v1/organization-files/physical-inspection/command";
        Guid? host = null;
        try
        {
            await UiDispatch.PostTracked(() =>
            {
                BusyCount++;
                Status = account_requesting;
                Result = null;
                request = SendPhysicalInspectionAsync(action);
            }).ConfigureAwait(false);
            if (request is null)
            {
                result = new PhysicalInspectionResult(false, null, "account_action_unavailable");
            }
            else
            {
                result = await request.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalInspectionResult(false, null, "account_request_interrupted");
        }
        catch
        {
            result = new PhysicalInspectionResult(false, null, "account_outcome_uncertain");
        }
        if (request is not null && client is IPhysicalInspectionClient drain)
        {
            try { await drain.DrainPhysicalInspectionAsync().ConfigureAwait(false); } catch { result = new PhysicalInspectionResult(false, null, "account_cleanup_failed"); }
        }
        try
        {
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    // Both command fields are nulled on the copy, so an inspection snapshot held
                    // by the view cannot trigger an action or evidence submission.
                    physicalInspectionSnapshot = result.Success && result.Snapshot is not null ? result.Snapshot with { ActionCommand = null, EvidenceCommand = null } : null;
                    Result = null;
                    BusyCount--;
                }).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            lock (gate)
            {
                if (ReferenceEquals(physicalInspectionOperation, completion.Task))
                {
                    physicalInspectionOperation = null;
                }
            }
            // HostId is reset to the unassigned local host value before the intent for the read or
            // command path is reloaded.
            try { await UiDispatch.PostTracked(() => { HostId = host; LoadIntent(path); }).ConfigureAwait(false); } catch { }
            completion.TrySetResult(result);
        }
        if (physicalInspectionRefreshPending)
        {
            try { await UiDispatch.PostTracked(() => RequestPhysicalInspection("read")).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Mechanic counterpart of the drains above; it keeps the same order of start, await, drain, UI
    /// update, slot release, completion and optional refresh.
    /// </summary>
    private async Task DrainPhysicalMechanicAsync(
        string action,
        TaskCompletionSource<PhysicalMechanicResult> completion)
    {
        PhysicalMechanicResult result;
        Task<PhysicalMechanicResult>? request = null;
        bool reading = action == "read";
        string path = reading
            ? "/api/v1/organization-files/physical-mechanic/read"
            : "/api/v1/organization-files/physical-mechanic/command";
        Guid? host = null;
        try
        {
            await UiDispatch.PostTracked(() =>
            {
                BusyCount++;
                Status = account_requesting;
                Result = null;
                request = SendPhysicalMechanicAsync(action);
            }).ConfigureAwait(false);
            // A null request gives the unavailable code without awaiting; otherwise the awaited
            // result is used, and a throw goes to the handlers below.
            result = request is null
                ? new PhysicalMechanicResult(false, null, "account_action_unavailable")
                : await request.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalMechanicResult(false, null, "account_request_interrupted");
        }
        catch
        {
            result = new PhysicalMechanicResult(false, null, "account_outcome_uncertain");
        }
        // Only a started request is drained; a failed drain replaces the result with the
        // cleanup-failure code.
        if (request is not null && client is IPhysicalMechanicClient drain)
        {
            try { await drain.DrainPhysicalMechanicAsync().ConfigureAwait(false); }
            catch { result = new PhysicalMechanicResult(false, null, "account_cleanup_failed"); }
        }
        try
        {
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    // Only a successful result with a snapshot is kept, with ActionCommand
                    // removed; any other result clears the panel's snapshot.
                    physicalMechanicSnapshot = result.Success && result.Snapshot is not null
                        ? result.Snapshot with { ActionCommand = null }
                        : null;
                    Result = null;
                    BusyCount--;
                }).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            lock (gate)
            {
                // Matching on the task reference keeps this finished call from clearing a slot
                // already taken by a later mechanic operation.
                if (ReferenceEquals(physicalMechanicOperation, completion.Task))
                {
                    physicalMechanicOperation = null;
                }
            }
            try
            {
                await UiDispatch.PostTracked(() => { HostId = host; LoadIntent(path); }).ConfigureAwait(false);
            }
            catch { }
            // The caller's task completes only after the slot is freed and the intent reload has
            // been posted, so a caller that awaits it can start a new operation straight away.
            completion.TrySetResult(result);
        }
        // The pending flag is read after completion, so a refresh requested while this call was
        // running still leads to a new read.
        if (physicalMechanicRefreshPending)
        {
            try { await UiDispatch.PostTracked(() => RequestPhysicalMechanic("read")).ConfigureAwait(false); }
            catch { }
        }
    }
}
