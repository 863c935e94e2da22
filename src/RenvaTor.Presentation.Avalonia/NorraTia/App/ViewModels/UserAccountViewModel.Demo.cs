/*
 * Asks the website, through a client that also implements IDemoRailroadClient, to add or reset the
 * demo layout in the authorized organization. It sets a busy flag, awaits the seed call and turns
 * cancellation or any other failure into a refused result. It then keeps the answer only while the
 * same signed-in files user stands. On success it adopts the returned acquisition list, selects
 * the named layout and starts acquiring it. NotifyDemoRailroadState re-raises every demo binding
 * and command state before and after the call.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The demo railroad request of the account surface: the website adds (or resets) the demo
/// layout in the authorized organization, and the layout list it answers with is shown.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Called both before the await, so the busy state shows, and after it, so the message and
    /// buttons update. It covers every demo property and all four demo commands together.
    /// </summary>
    private void NotifyDemoRailroadState()
    {
        foreach (string property in new[]
                 {
                     nameof(ShowDemoRailroadOffer), nameof(ShowDemoRailroadChoices), nameof(ShowDemoRailroadResetConfirm),
                     nameof(CanAskForDemoRailroad), nameof(TryDemoRailroadLabel), nameof(HasDemoRailroadMessage),
                     nameof(DemoRailroadMessage),
                 })
        {
            OnPropertyChanged(property);
        }
        TryDemoRailroadCommand.NotifyCanExecuteChanged();
        ResetDemoRailroadCommand.NotifyCanExecuteChanged();
        ConfirmResetDemoRailroadCommand.NotifyCanExecuteChanged();
        CancelResetDemoRailroadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Asks the website for the demo railroad. Its answer is adopted only while the same account
    /// and organization stand; the catalog it carries replaces the cloud layout list.
    /// </summary>
    private async Task AskForDemoRailroadAsync(bool reset, CancellationToken cancellationToken)
    {
        // The guard returns without any notification when the view is stopping, the offer is not
        // available, the client lacks the demo interface or no organization is authorized. The
        // last pattern also binds the organization id that is sent.
        if (IsStopping || !CanAskForDemoRailroad || client is not IDemoRailroadClient demo
            || observation.Snapshot.AuthorizedOrganizationId is not { } organization)
        {
            return;
        }
        // The observation is copied at the start so the answer can be compared with the account
        // and organization that asked.
        UserAccountObservation requested = observation;
        // The retry label follows the action asked for, so a refused reset offers reset again and
        // a refused try offers try again.
        string askAgain = reset ? DemoRailroadOffer.ResetLabel : DemoRailroadOffer.TryLabel;
        demoRailroadBusy = true;
        demoRailroadMessage = null;
        NotifyDemoRailroadState();
        NotifyAcquisitionState();
        DemoRailroadResult result;
        try
        {
            using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
            result = await demo.SeedDemoRailroadAsync(organization, reset, cancelled.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result carrying the starting snapshot and the current
            // acquisition, so the code below treats it as a refusal worded from
            // account_request_interrupted.
            result = new DemoRailroadResult(false, requested.Snapshot, acquisition, ErrorMessage: "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other exception is reported the same way, with demo_railroad_uncertain as its
            // code.
            result = new DemoRailroadResult(false, requested.Snapshot, acquisition, ErrorMessage: "demo_railroad_uncertain");
        }
        // The busy flag is cleared before the stopping check, so it never stays set.
        demoRailroadBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        // If the signed-in files user changed during the call, the whole answer is ignored and no
        // message is left.
        if (!SameSignedInFilesUser(requested, observation))
        {
            demoRailroadMessage = null;
        }
        else if (result.Success)
        {
            // The returned list is adopted only when it belongs to the organization asked about;
            // otherwise the layout lookup below searches the list already held.
            if (result.Acquisition.OrganizationId == organization)
            {
                acquisition = result.Acquisition;
                acquisitionLoaded = true;
            }
            // A missing LayoutId or a default layout list gives null, which leads to the
            // not-listed message.
            CloudLayoutSummary? layout = result.LayoutId is { } id && !acquisition.Layouts.IsDefault
                ? acquisition.Layouts.FirstOrDefault(row => row.LayoutId == id)
                : null;
            demoRailroadMessage = layout is null ? DemoRailroadOffer.NotListed : DemoRailroadOffer.Opening(result.Outcome ?? "");
            if (layout is not null)
            {
                SelectedCloudLayout = layout;
                if (CanAcquireLayout(layout))
                {
                    // Acquisition starts without being awaited and with CancellationToken.None, so
                    // it is not tied to the token of this request.
                    _ = AcquireLayoutAsync(layout, CancellationToken.None);
                }
            }
        }
        else
        {
            // A refusal is worded from the error code, the website's operator message and the
            // retry label.
            demoRailroadMessage = DemoRailroadOffer.Refusal(result.ErrorMessage, result.OperatorMessage, askAgain);
        }
        NotifyState();
        NotifyDemoRailroadState();
    }
}
