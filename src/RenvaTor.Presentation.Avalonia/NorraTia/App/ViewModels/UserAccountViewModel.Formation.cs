/*
 * Drives two backend panels of the account view: one car page at a time of a placed train's
 * formation, and the turnouts each hosted phone may set. Both follow one pattern. A guard property
 * gates the commands. The run method sets a busy flag, refreshes command states and awaits the
 * client with the stop token, turning cancellation and exceptions into failed results with reason
 * codes. It then clears the busy flag, bails out if the view is stopping and calls ApplyCurrent.
 * Answers from another runtime instance, or that fail validation against the request, become
 * account_payload_invalid. Accepted answers are stored with the host id and projected into bound
 * properties.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The formation (car page) of a placed train and the hosted-phone turnout grants of the account
/// surface: the reads and changes behind the formation and hosted-turnout commands of .Physical.
/// </summary>
public sealed partial class UserAccountViewModel
{
    // ---- Formation of a placed train ----

    private PhysicalFormationSnapshot? physicalFormation;
    /// <summary>
    /// Runtime instance id that was current when the shown page was requested; cleared together
    /// with the page.
    /// </summary>
    private Guid? physicalFormationHost;
    /// <summary>
    /// Set for the whole read; it blocks overlapping reads through MayReadPhysicalFormation and
    /// also disables Discard.
    /// </summary>
    private bool physicalFormationBusy;

    private bool MayReadPhysicalFormation =>
        !IsStopping && !physicalFormationBusy && HasPhysicalStartup && CanContactBackend && client is IPhysicalFormationClient
        && PhysicalFormationTrain is not null && ControlScope() is not null;

    private void InitializeFormationCommands()
    {
        // Refresh always asks for page 0, so a changed search text starts again from the first
        // page.
        RefreshPhysicalFormationCommand = new AsyncRelayCommand(() => ReadPhysicalFormationAsync(0), () => MayReadPhysicalFormation);
        PreviousPhysicalFormationPageCommand = new AsyncRelayCommand(
            () => ReadPhysicalFormationAsync(physicalFormation!.Page - 1),
            () => MayReadPhysicalFormation && physicalFormation is { Page: > 0 });
        // For example, with page 1, PageSize 20 and TotalStock 45, (1 + 1) * 20 = 40 < 45 keeps
        // Next enabled; on page 2, 60 is not below 45, so it is disabled.
        NextPhysicalFormationPageCommand = new AsyncRelayCommand(
            () => ReadPhysicalFormationAsync(physicalFormation!.Page + 1),
            () => MayReadPhysicalFormation && physicalFormation is { } shown && (shown.Page + 1) * shown.PageSize < shown.TotalStock);
        // Discard does not require backend contact, so a shown page can be dropped while offline,
        // though not during a read.
        DiscardPhysicalFormationCommand = new RelayCommand(DiscardPhysicalFormation, () => physicalFormation is not null && !physicalFormationBusy);
    }

    /// <summary>Reads one car page of the chosen train, with the search text typed.</summary>
    private async Task ReadPhysicalFormationAsync(int page)
    {
        // The guard is checked again at run time, and the patterns capture the client, scope and
        // train for the request.
        if (!MayReadPhysicalFormation || client is not IPhysicalFormationClient formationClient
            || ControlScope() is not { } scope || PhysicalFormationTrain is not { } train)
        {
            return;
        }
        // A negative page is clamped to 0, and surrounding blanks in the search text are not sent.
        var intent = new PhysicalFormationRequest(scope, train.TrainId, Math.Max(0, page), PhysicalFormationSearch.Trim());
        // The shown snapshot counts as the previous one only for the same train; a page of another
        // train is passed as null.
        PhysicalFormationSnapshot? previous = physicalFormation?.TrainId == train.TrainId ? physicalFormation : null;
        // Captured before the await so the answer can be compared with the backend that was
        // current when the request was sent.
        Guid? host = observation.RuntimeInstanceId;
        physicalFormationBusy = true;
        PhysicalFormationStatus = "Reading the train's cars...";
        NotifyPhysicalFormationCommands();
        // A null exchange means the view stopped, so no properties are touched.
        if (await ExchangePhysicalFormationAsync(() => formationClient.ReadPhysicalFormationAsync(intent, stop.Token),
                intent, PhysicalFormationProtocol.ReadPath, previous, host) is not { } result)
        {
            return;
        }
        if (result.Success && result.Formation is { } formation)
        {
            ShowPhysicalFormationPage(formation, host);
        }
        else
        {
            // On failure the last accepted page stays shown and only the status text changes.
            PhysicalFormationStatus = ControlReason(result.ErrorMessage);
        }
        UpdatePhysicalFormationBounds();
        NotifyPhysicalFormationCommands();
    }

    /// <summary>
    /// Awaits one formation request of the chosen train and ends its busy state; null when the view
    /// stopped meanwhile. The answer counts only from the same backend, for the same control scope
    /// and train, and matching the request; otherwise it reads as account_payload_invalid.
    /// </summary>
    private async Task<PhysicalFormationResult?> ExchangePhysicalFormationAsync(Func<Task<PhysicalFormationResult>> send,
        PhysicalFormationRequest intent, string path, PhysicalFormationSnapshot? previous, Guid? host)
    {
        PhysicalFormationResult result;
        try
        {
            // Any exception from the send is caught below, so the busy flag is always cleared
            // after this await.
            result = await send();
        }
        catch (OperationCanceledException)
        {
            // Cancellation while stopping is reported as a closed view; other cancellation counts
            // as an interrupted request.
            result = new PhysicalFormationResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new PhysicalFormationResult(false, null, "account_outcome_uncertain");
        }
        // Cleared before the stopping check, so a stopped view never keeps the flag set.
        physicalFormationBusy = false;
        if (IsStopping)
        {
            return null;
        }
        // ApplyCurrent runs first, so the checks below compare against the state it leaves.
        ApplyCurrent();
        // The answer is rejected when the runtime instance changed, no control scope remains, the
        // scope no longer matches the request's, another train is now chosen, or the payload does
        // not match the request and previous page.
        if (host != observation.RuntimeInstanceId || ControlScope() is not { } current || !PhysicalFormationValidation.SameScope(current, intent.Startup)
            || PhysicalFormationTrain?.TrainId != intent.TrainId
            || !PhysicalFormationValidation.Matches(result, intent, path, previous))
        {
            result = new PhysicalFormationResult(false, null, "account_payload_invalid");
        }
        return result;
    }

    /// <summary>Shows one car page of a makeup the backend answered for the chosen train.</summary>
    private void ShowPhysicalFormationPage(PhysicalFormationSnapshot formation, Guid? host)
    {
        physicalFormation = formation;
        physicalFormationHost = host;
        ShowPhysicalFormation = true;
        // A default ImmutableArray would throw on Select, so it is shown as an empty list.
        PhysicalFormationStock = formation.Stock.IsDefault
            ? []
            : formation.Stock.Select(row => (SimulationFormationStock?)row).ToImmutableArray();
        // The invariant culture always writes a point, so 12345.67 shows as "12345.7 mm" and 500
        // as "500 mm".
        PhysicalFormationSavedLength = formation.LengthMm is { } length
            ? length.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm"
            : "No saved length";
        // Only locomotive members are listed, joined by ", "; a default member list shows nothing.
        PhysicalFormationPower = formation.Members.IsDefault
            ? ""
            : string.Join(", ", formation.Members.Where(row => row.IsLocomotive).Select(SimulationSessionViewModel.EquipmentTitle));
        // An editable page clears the status; otherwise the backend's reason is shown.
        PhysicalFormationStatus = formation.CanEdit ? "" : ControlReason(formation.Reason);
    }

    /// <summary>Drops the shown car page; nothing is saved or changed on the backend.</summary>
    private void DiscardPhysicalFormation()
    {
        physicalFormation = null;
        physicalFormationHost = null;
        ShowPhysicalFormation = false;
        PhysicalFormationStock = [];
        SelectedPhysicalFormationStock = null;
        PhysicalFormationStatus = string.Empty;
        PhysicalFormationPower = string.Empty;
        PhysicalFormationSavedLength = string.Empty;
        UpdatePhysicalFormationBounds();
        NotifyPhysicalFormationCommands();
    }

    /// <summary>The page label follows the shown page; a changed search applies on the next read.</summary>
    private void UpdatePhysicalFormationBounds()
    {
        // For example, TotalStock 45 with PageSize 20 on page 0 gives "1 / 3", and TotalStock 0
        // gives "1 / 1" through Math.Max. A PageSize of 0 falls back to "1 / 1" and avoids
        // division by zero.
        PhysicalFormationPage = physicalFormation is { PageSize: > 0 } shown
            ? (shown.Page + 1) + " / " + Math.Max(1, (shown.TotalStock + shown.PageSize - 1) / shown.PageSize)
            : "1 / 1";
        NotifyPhysicalFormationCommands();
    }

    private void NotifyPhysicalFormationCommands()
    {
        RefreshPhysicalFormationCommand?.NotifyCanExecuteChanged();
        PreviousPhysicalFormationPageCommand?.NotifyCanExecuteChanged();
        NextPhysicalFormationPageCommand?.NotifyCanExecuteChanged();
        DiscardPhysicalFormationCommand?.NotifyCanExecuteChanged();
        // The editor's own state is refreshed along with the four commands.
        NotifyPhysicalFormationEditor();
    }

    // ---- Hosted-phone turnout grants ----

    private PhysicalHostedTurnoutSnapshot? physicalHostedTurnouts;
    /// <summary>
    /// Runtime instance id that was current when the shown panel was answered.
    /// </summary>
    private Guid? physicalHostedTurnoutsHost;
    private bool physicalHostedTurnoutsBusy;

    /// <summary>
    /// Hosted turnouts need a scope that carries a session id, not just physical control.
    /// </summary>
    private bool MayReadPhysicalHostedTurnouts =>
        !IsStopping && !physicalHostedTurnoutsBusy && HasPhysicalControl && CanContactBackend
        && client is IPhysicalHostedTurnoutClient && ControlScope() is { ExpectedSessionId: not null };

    /// <summary>
    /// Recomputed on each read from the current tick state of the choices.
    /// </summary>
    private ImmutableArray<string> SelectedHostedTurnoutIds =>
        PhysicalHostedTurnoutChoices.Where(row => row.IsSelected).Select(row => row.TurnoutId).ToImmutableArray();

    private void InitializeHostedTurnoutCommands()
    {
        RefreshPhysicalHostedTurnoutsCommand = new AsyncRelayCommand(
            () => RunPhysicalHostedTurnoutsAsync(PhysicalHostedTurnoutProtocol.ReadPath), () => MayReadPhysicalHostedTurnouts);
        // Grant needs a loaded panel, so a revision to send, a chosen phone and at least one
        // ticked point.
        GrantPhysicalHostedTurnoutsCommand = new AsyncRelayCommand(
            () => RunPhysicalHostedTurnoutsAsync(PhysicalHostedTurnoutProtocol.GrantPath),
            () => MayReadPhysicalHostedTurnouts && physicalHostedTurnouts is not null && PhysicalHostedPhone is not null && !SelectedHostedTurnoutIds.IsEmpty);
        // Revoke needs a grant id on the chosen phone.
        RevokePhysicalHostedTurnoutsCommand = new AsyncRelayCommand(
            () => RunPhysicalHostedTurnoutsAsync(PhysicalHostedTurnoutProtocol.RevokePath),
            () => MayReadPhysicalHostedTurnouts && physicalHostedTurnouts is not null && PhysicalHostedPhone?.Source.GrantId is not null);
    }

    /// <summary>Reads the hosted phones, or grants the chosen points to a phone, or revokes its grant.</summary>
    private async Task RunPhysicalHostedTurnoutsAsync(string path)
    {
        if (!MayReadPhysicalHostedTurnouts || client is not IPhysicalHostedTurnoutClient hostedClient || ControlScope() is not { } scope)
        {
            return;
        }
        // Any path other than the read path is sent as a change.
        bool reading = path == PhysicalHostedTurnoutProtocol.ReadPath;
        if (!reading && (physicalHostedTurnouts is null || PhysicalHostedPhone is not { } phone))
        {
            return;
        }
        // A read sends revision 0. Changes send the loaded revision and the phone's client id:
        // Grant adds a copy of the ticked ids, and Revoke sends null ids and the grant id.
        var intent = reading
            ? new PhysicalHostedTurnoutRequest(scope, 0)
            : path == PhysicalHostedTurnoutProtocol.GrantPath
                ? new PhysicalHostedTurnoutRequest(scope, physicalHostedTurnouts!.Revision, PhysicalHostedPhone!.Source.ClientId, [.. SelectedHostedTurnoutIds])
                : new PhysicalHostedTurnoutRequest(scope, physicalHostedTurnouts!.Revision, PhysicalHostedPhone!.Source.ClientId, null, PhysicalHostedPhone.Source.GrantId);
        // An invalid request is reported before the busy flag is set, so nothing reaches the
        // backend.
        if (!PhysicalHostedTurnoutProtocol.ValidRequest(intent, path))
        {
            PhysicalHostedTurnoutMessage = DispatchReason("physical_dispatch_request_invalid");
            return;
        }
        PhysicalHostedTurnoutSnapshot? previous = physicalHostedTurnouts;
        Guid? host = observation.RuntimeInstanceId;
        // The acting user is captured for the validation of the answer.
        Guid? actor = observation.Snapshot.UserId;
        physicalHostedTurnoutsBusy = true;
        PhysicalHostedTurnoutMessage = string.Empty;
        NotifyHostedTurnoutCommands();
        PhysicalHostedTurnoutResult result;
        try
        {
            result = reading
                ? await hostedClient.ReadPhysicalHostedTurnoutsAsync(intent, stop.Token)
                : await hostedClient.SendPhysicalHostedTurnoutsAsync(path, intent, stop.Token);
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalHostedTurnoutResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new PhysicalHostedTurnoutResult(false, null, "account_outcome_uncertain");
        }
        physicalHostedTurnoutsBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        // Unlike the formation exchange, there is no scope or train check here; Matches judges the
        // answer against the request, path, actor and previous panel.
        if (host != observation.RuntimeInstanceId || !PhysicalHostedTurnoutValidation.Matches(result, intent, path, actor, previous))
        {
            result = new PhysicalHostedTurnoutResult(false, null, "account_payload_invalid");
        }
        // A failed result that still carries a panel also replaces the shown one; a rejected
        // payload carries none.
        if (result.Panel is { } panel)
        {
            physicalHostedTurnouts = panel;
            physicalHostedTurnoutsHost = host;
            ShowHostedTurnoutPanel(panel);
        }
        PhysicalHostedTurnoutMessage = result.Success
            ? reading ? "" : path == PhysicalHostedTurnoutProtocol.GrantPath ? "The chosen points are granted to the phone." : "The phone's grant is revoked."
            : DispatchReason(result.ErrorMessage);
        NotifyHostedTurnoutCommands();
    }

    /// <summary>Lists the phones and, for the chosen phone, which points of the board it may set.</summary>
    private void ShowHostedTurnoutPanel(PhysicalHostedTurnoutSnapshot panel)
    {
        ImmutableArray<PhysicalHostedTurnoutClient> clients = panel.Clients.IsDefault ? [] : panel.Clients;
        // The chosen phone is kept by client id across refreshes, falling back to the first phone,
        // or null when none is listed.
        Guid? chosen = PhysicalHostedPhone?.Source.ClientId;
        PhysicalHostedPhones = clients.Select(row => (HostedPhoneChoice?)ToHostedPhoneChoice(row)).ToImmutableArray();
        PhysicalHostedPhone = PhysicalHostedPhones.FirstOrDefault(row => row?.Source.ClientId == chosen) ?? PhysicalHostedPhones.FirstOrDefault();
        ShowPhysicalHostedTurnouts = !clients.IsEmpty;
        PhysicalHostedPhoneStatus = clients.IsEmpty
            ? "No phone is connected to this layout."
            : clients.Length == 1 ? "1 phone connected." : clients.Length + " phones connected.";
        // Points are ticked from the chosen phone's allowed ids; with no phone, none are ticked.
        ImmutableArray<string> allowed = PhysicalHostedPhone?.Source.AllowedTurnoutIds ?? [];
        // Each choice calls NotifyHostedTurnoutCommands when changed, so Grant follows the ticks;
        // null points are skipped.
        PhysicalHostedTurnoutChoices = PhysicalPoints
            .Where(point => point is not null)
            .Select(point => new HostedTurnoutChoice(point!.TurnoutId, point.Name, allowed.Contains(point.TurnoutId), NotifyHostedTurnoutCommands))
            .ToImmutableArray();
    }

    private void NotifyHostedTurnoutCommands()
    {
        RefreshPhysicalHostedTurnoutsCommand?.NotifyCanExecuteChanged();
        GrantPhysicalHostedTurnoutsCommand?.NotifyCanExecuteChanged();
        RevokePhysicalHostedTurnoutsCommand?.NotifyCanExecuteChanged();
    }
}
