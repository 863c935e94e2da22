using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The physical freight state of the account surface: the freight answer adopted for the control
/// train, the set-out and pickup form, and the request that runs the scope classes of .CommandScopes
/// (FreightCommandScope, FreightRequestScope).
/// </summary>
public sealed partial class UserAccountViewModel
{
    private PhysicalFreightSnapshot? physicalFreight;
    private Guid? physicalFreightHost;
    private bool physicalFreightBusy;
    private string? physicalFreightMessage;
    private bool physicalFreightRefreshPending;
    private Task<PhysicalFreightResult>? physicalFreightOperation;
    private bool physicalFreightExpanded;
    private bool physicalFreightConfirmed;
    private Guid? physicalFreightSetoutCutId;
    private string physicalFreightSetoutCount = "1";
    private string physicalFreightSetoutLength = "0";
    private string physicalFreightPickupLength = "0";

    public string PhysicalFreightMessage => physicalFreightMessage ?? "";

    /// <summary>Freight may be read for the train the signed-in driver controls, one request at a time.</summary>
    public bool CanReadPhysicalFreight =>
        !IsStopping && HasPhysicalControl && OwnsControlTrain && CanContactBackend && client is IPhysicalFreightClient;

    private bool MayReadPhysicalFreight => CanReadPhysicalFreight && !physicalFreightBusy && physicalFreightOperation is null;

    /// <summary>A set-out needs the freight read, the operator's confirmation and a valid count and length.</summary>
    private bool MaySetoutPhysicalFreight =>
        MayReadPhysicalFreight && physicalFreight is not null && physicalFreightConfirmed
        && int.TryParse(physicalFreightSetoutCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0
        && double.TryParse(physicalFreightSetoutLength, NumberStyles.Float, CultureInfo.InvariantCulture, out double length) && length > 0;

    public IAsyncRelayCommand RefreshPhysicalFreightCommand { get; private set; } = null!;

    private void InitializeFreightCommands()
    {
        RefreshPhysicalFreightCommand = new AsyncRelayCommand(
            () => BeginPhysicalFreightAsync("/api/v1/organization-files/physical-freight/read"), () => MayReadPhysicalFreight);
    }

    /// <summary>Words for a refusal or failure of physical freight.</summary>
    private static string PhysicalFreightReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "account_outcome_uncertain" =>
                "The freight request could not be confirmed. Check the train's cars before trying again.",
            "account_payload_invalid" =>
                "The freight answer did not match this train. Refresh the freight before going on.",
            _ => ControlReason(reason),
        };

    /// <summary>
    /// Runs one freight request through the scope classes: Begin checks and sends, Complete
    /// adopts or refuses the answer, and a refresh asked for meanwhile runs after it.
    /// </summary>
    private async Task<PhysicalFreightResult> BeginPhysicalFreightAsync(string path)
    {
        var command = new FreightCommandScope { owner = this, path = path };
        var request = new FreightRequestScope { parent = command };
        request.Begin();
        if (request.request is null)
        {
            return new PhysicalFreightResult(false, null, IsStopping ? "account_view_closed" : "account_action_unavailable");
        }
        physicalFreightOperation = request.request;
        try
        {
            request.result = await request.request;
        }
        catch (OperationCanceledException)
        {
            request.result = new PhysicalFreightResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            request.result = new PhysicalFreightResult(false, null, "account_outcome_uncertain");
        }
        finally
        {
            physicalFreightOperation = null;
        }
        request.Complete();
        command.NotifyIfRunning();
        command.RefreshIfPending();
        return request.result;
    }

    private void NotifyPhysicalFreightState()
    {
        NotifyPhysicalFreightViewState();
        foreach (string property in new[] { nameof(PhysicalFreightMessage), nameof(CanReadPhysicalFreight) })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalFreightCommand?.NotifyCanExecuteChanged();
    }
}
