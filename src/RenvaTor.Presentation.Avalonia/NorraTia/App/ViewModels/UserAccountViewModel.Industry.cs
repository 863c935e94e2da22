/*
 * Holds the industry snapshot, the start-form fields and the one request in flight, and gates
 * every industry command on them. BeginPhysicalIndustryAsync builds an IndustryCommandScope and an
 * IndustryRequestScope and stores the request task in physicalIndustryOperation, which disables
 * every command until it finishes. It then awaits the task, turns any exception into a failure
 * result, and hands the outcome and the sent context to
 * PhysicalIndustryOperationScope.ApplyIndustryResult. NotifyPhysicalIndustryState is the shared
 * refresh step: the confirmation setters and the view-side changes call it so choices are
 * reconciled and commands re-evaluated. InitializeIndustryCommands must run before the refresh
 * command is used.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The physical industry state of the account surface: the industry answer adopted for the
/// running session and the start form (site, cut, track span, operation, commodity, cycles).
/// The request runs the scope classes of .CommandScopes/.OperationScopes (IndustryCommandScope, IndustryRequestScope,
/// PhysicalIndustryOperationScope).
/// </summary>
public sealed partial class UserAccountViewModel
{
    private PhysicalIndustrySnapshot? physicalIndustry;
    private bool physicalIndustryBusy;
    private string? physicalIndustryMessage;
    private bool physicalIndustryRefreshPending;
    /// <summary>
    /// The request being awaited. While it is set, MayReadPhysicalIndustry is false, so the
    /// CanExecute of every industry command is false.
    /// </summary>
    private Task<PhysicalIndustryResult>? physicalIndustryOperation;
    private bool physicalIndustryExpanded;
    private SimulationIndustrySite? physicalIndustrySite;
    private PhysicalIndustryCut? physicalIndustryCut;
    private SimulationPlacementEdge? physicalIndustryEdge;
    private IndustrySpotDefinition? physicalIndustrySpot;
    private SimulationIndustryChoice? physicalIndustryWork;
    /// <summary>
    /// Measured range in millimetres; a start needs From strictly below To.
    /// </summary>
    private decimal? physicalIndustryFrom;
    private decimal? physicalIndustryTo;
    /// <summary>
    /// Operating cycles for a start; a start needs Minimum of at least zero and no more than
    /// Maximum.
    /// </summary>
    private decimal? physicalIndustryMinimum;
    private decimal? physicalIndustryMaximum;
    /// <summary>
    /// Starts as "load"; the initial confirmation text reads the unload wording for any other
    /// value.
    /// </summary>
    private string physicalIndustryOperationKind = "load";
    private string physicalIndustryCommodity = "";

    public string PhysicalIndustryMessage => physicalIndustryMessage ?? "";

    /// <summary>The cars of the chosen cut, or the one car chosen among them, which a start works on.</summary>
    public ImmutableArray<Guid> PhysicalIndustrySelectedCarIds =>
        physicalIndustryCut is { Cars.IsDefault: false } cut
            ? cut.Cars.Where(car => physicalIndustryCar?.Id is not { } only || car.RollingStockId == only).Select(car => car.RollingStockId).ToImmutableArray()
            : ImmutableArray<Guid>.Empty;

    /// <summary>
    /// Public so the view can show whether industry service is reachable at all: no stop under way,
    /// physical control held, backend reachable, and a client that implements
    /// IPhysicalIndustryClient.
    /// </summary>
    public bool CanReadPhysicalIndustry =>
        !IsStopping && HasPhysicalControl && CanContactBackend && client is IPhysicalIndustryClient;

    /// <summary>
    /// Adds the two in-session guards: not busy, and no request awaiting an answer.
    /// </summary>
    private bool MayReadPhysicalIndustry => CanReadPhysicalIndustry && !physicalIndustryBusy && physicalIndustryOperation is null;

    /// <summary>
    /// Spot and operation are not checked here. For example, From 0 and To 0 fails, Minimum 2 and
    /// Maximum 2 passes, and a cut whose cars don't include the chosen car gives an empty selection
    /// and fails.
    /// </summary>
    private bool MayStartPhysicalIndustry =>
        MayReadPhysicalIndustry && physicalIndustry is not null
        && physicalIndustrySite is not null && physicalIndustryCut is not null && physicalIndustryEdge is not null
        && physicalIndustryFrom is { } from && physicalIndustryTo is { } to && from < to
        && physicalIndustryMinimum is { } minimum && physicalIndustryMaximum is { } maximum && minimum >= 0 && minimum <= maximum
        && !string.IsNullOrWhiteSpace(physicalIndustryCommodity) && !PhysicalIndustrySelectedCarIds.IsEmpty;

    /// <summary>
    /// Advance needs only a snapshot; the command adds CanChange and the cycle confirmation.
    /// </summary>
    private bool MayAdvancePhysicalIndustry => MayReadPhysicalIndustry && physicalIndustry is not null;

    /// <summary>
    /// Complete also needs chosen work; the command further requires that work to be "ready".
    /// </summary>
    private bool MayCompletePhysicalIndustry => MayReadPhysicalIndustry && physicalIndustry is not null && physicalIndustryWork is not null;

    /// <summary>
    /// Cancel shares the complete gate; its command adds the "working" or "ready" status check.
    /// </summary>
    private bool MayCancelPhysicalIndustry => MayCompletePhysicalIndustry;

    /// <summary>
    /// Null until InitializeIndustryCommands assigns it; the null-conditional call in
    /// NotifyPhysicalIndustryState keeps earlier notifications from throwing.
    /// </summary>
    public IAsyncRelayCommand RefreshPhysicalIndustryCommand { get; private set; } = null!;

    private void NotifyPhysicalIndustryState()
    {
        // Reconciles the choices before anything below is raised, so these notifications read
        // settled values.
        NotifyPhysicalIndustryViewState();
        foreach (string property in new[]
                 {
                     nameof(PhysicalIndustryMessage), nameof(CanReadPhysicalIndustry), nameof(PhysicalIndustrySelectedCarIds),
                 })
        {
            OnPropertyChanged(property);
        }
        // Re-evaluates the refresh gate, which depends on the busy and in-flight state.
        RefreshPhysicalIndustryCommand?.NotifyCanExecuteChanged();
    }

    private void InitializeIndustryCommands()
    {
        // Refresh sends the "read" action and is enabled exactly when MayReadPhysicalIndustry
        // holds.
        RefreshPhysicalIndustryCommand = new AsyncRelayCommand(() => BeginPhysicalIndustryAsync("read"), () => MayReadPhysicalIndustry);
    }

    /// <summary>Words for a refusal or failure of physical industry.</summary>
    private static string ExplainPhysicalIndustry(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "physical_industry_unavailable" => "Industry service is not available for this session. Refresh train control first.",
            "physical_industry_changed" or "physical_industry_response_superseded" =>
                "The industry changed while this was being sent. Refresh it, then try again.",
            "physical_industry_request_invalid" => "The industry request was not accepted. Check the site, cut and cycles chosen.",
            "account_outcome_uncertain" => "The industry request could not be confirmed. Refresh before trying again.",
            "account_payload_invalid" => "The industry answer did not match this session. Refresh before going on.",
            _ => ControlReason(reason),
        };

    /// <summary>
    /// Runs one industry action: IndustryRequestScope checks and sends (.CommandScopes), PhysicalIndustryOperationScope applies
    /// the answer (.OperationScopes), and a refresh asked for meanwhile runs after it.
    /// </summary>
    private async Task<PhysicalIndustryResult> BeginPhysicalIndustryAsync(string action)
    {
        // Only "read" goes to ReadPath; start, advance, complete and cancel all go to CommandPath.
        bool reading = action == "read";
        var command = new IndustryCommandScope { owner = this, action = action };
        var send = new IndustryRequestScope
        {
            parent = command,
            reading = reading,
            path = reading ? PhysicalIndustryProtocol.ReadPath : PhysicalIndustryProtocol.CommandPath,
        };
        // Begin decides whether a request is created at all.
        send.Begin();
        // With no request, nothing was sent: the method returns a failure at once, without
        // applying a result or running a pending refresh.
        if (send.request is null)
        {
            return new PhysicalIndustryResult(false, null, IsStopping ? "account_view_closed" : "account_action_unavailable");
        }
        // Set only after Begin succeeded, so the gates stay closed for exactly the time the task
        // is awaited.
        physicalIndustryOperation = send.request;
        // Captures the send-time context (intent, previous snapshot, host, actor, organization,
        // status) as it was at sending, since this view model's fields can change while the await
        // is pending.
        var apply = new PhysicalIndustryOperationScope
        {
            command = (this, action), reading = reading, path = send.path, intent = send.intent, previous = send.previous,
            host = send.host, actor = send.actor, organization = send.organization, initiatedStatus = send.initiatedStatus,
        };
        try
        {
            apply.result = await send.request;
        }
        catch (OperationCanceledException)
        {
            // A cancelled request reads as the view closing when a stop is under way, otherwise as
            // an interruption.
            apply.result = new PhysicalIndustryResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other exception leaves it unknown whether the backend acted, so the result is
            // "account_outcome_uncertain", which ExplainPhysicalIndustry words as advice to
            // refresh first.
            apply.result = new PhysicalIndustryResult(false, null, "account_outcome_uncertain");
        }
        finally
        {
            // Cleared in finally on every path, so the gates reopen before the result is applied.
            physicalIndustryOperation = null;
        }
        apply.ApplyIndustryResult();
        // Runs after the result is applied, so a queued refresh starts from the state that result
        // left.
        command.RefreshIfPending();
        return apply.result;
    }

    /// <summary>The state one industry request carries to ApplyIndustryResult (.OperationScopes): the owner and action, and what was sent.</summary>
    private sealed partial class PhysicalIndustryOperationScope
    {
        public (UserAccountViewModel owner, string action) command;
        public bool reading;
        public string path = "";
        public PhysicalIndustryRequest? intent;
        public PhysicalIndustrySnapshot? previous;
        public Guid? host;
        public Guid? actor;
        public Guid? organization;
        public UserAccountStatus? initiatedStatus;
        /// <summary>
        /// Null until BeginPhysicalIndustryAsync assigns it after the await; ApplyIndustryResult is
        /// only called after that.
        /// </summary>
        public PhysicalIndustryResult result = null!;
    }
}

/// <summary>The industry confirmations and the backend the industry snapshot came from.</summary>
public sealed partial class UserAccountViewModel
{
    private Guid? physicalIndustryHost;
    /// <summary>
    /// The operator's three observations: Initial gates Start, Complete gates Complete, and Cycle
    /// gates Advance.
    /// </summary>
    private bool physicalIndustryInitialConfirmed;
    private bool physicalIndustryCompleteConfirmed;
    private bool physicalIndustryCycleConfirmed;

    public bool PhysicalIndustryInitialConfirmed
    {
        get => physicalIndustryInitialConfirmed;
        set
        {
            // SetProperty returns false for an unchanged value, so a repeated write from a binding
            // causes no reconciliation or re-notification.
            if (SetProperty(ref physicalIndustryInitialConfirmed, value))
            {
                NotifyPhysicalIndustryState();
            }
        }
    }

    public bool PhysicalIndustryCompleteConfirmed
    {
        get => physicalIndustryCompleteConfirmed;
        set
        {
            if (SetProperty(ref physicalIndustryCompleteConfirmed, value))
            {
                NotifyPhysicalIndustryState();
            }
        }
    }

    public bool PhysicalIndustryCycleConfirmed
    {
        get => physicalIndustryCycleConfirmed;
        set
        {
            if (SetProperty(ref physicalIndustryCycleConfirmed, value))
            {
                NotifyPhysicalIndustryState();
            }
        }
    }
}
