using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Crew management. The catalog owns the data: it reads the crew roster and
/// active assignments and writes authority-admitted changes. This view model
/// only reads and asks.
/// </summary>
public sealed partial class CrewManagementViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// This is the bounded cleanup budget used when revoking an unshown code.
    /// </summary>
    private static readonly TimeSpan DefaultPairingCompensationTimeout = TimeSpan.FromSeconds(2);
    private readonly ICrewCatalog? _catalog;
    private readonly ISidecarPairingIssuer? _pairingIssuer;
    private readonly ISessionContextCoordinator? _sessionContext;
    private readonly IOnlineCrewPairingWorkflow? _onlinePairingWorkflow;
    private readonly IBriefcaseContext? _briefcase;
    private readonly ILocalCrewPairingBinder? _localPairingBinder;
    private readonly IThrottleService? _throttleService;
    private readonly IEngineSessionClient? _engineSession;
    private readonly TimeSpan _pairingCompensationTimeout;
    private readonly ILogger? _logger;
    private UiTimer? _pairingTimer;

    /// <summary>The era the panel is wearing. Only the labels are bound to
    /// this; the commands and the data behind them do not look at it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelTitle), nameof(Subtitle), nameof(CrewSectionTitle), nameof(AssignmentsSectionTitle), nameof(AssignedLabel))]
    private CrewPanelEra _era;

    /// <summary>
    /// Null means the authority raised no objection; the public property exposes that as an empty
    /// string.
    /// </summary>
    private string? _callerIneligibilityReason;

    /// <summary>The one way an assignment command speaks when the crew board has no operating session: an assignment belongs to a session, so there is nothing to write it into.</summary>
    public const string OperatingSessionRequiredText = "Start or join an operating session before assigning crew.";

    /// <summary>
    /// True when no operating session is current, so no crew can be listed or
    /// assigned. Cleared when the roster read itself fails, so a failed read is
    /// never reported as "no session".
    /// </summary>
    [ObservableProperty]
    private bool _requiresOperatingSession;

    /// <summary>The one-line reminder that the signed-in account is on this roster.</summary>
    public const string SignedInUserRosterText =
        "This is you: your account stays on the roster while you act in this organization.";

    private SurfaceReadOutcome _crewRead;
    private SurfaceReadOutcome _trainBoardRead;

    /// <summary>All eras, in picker order.</summary>
    public IReadOnlyList<CrewPanelEra> Eras { get; } = Enum.GetValues<CrewPanelEra>();

    /// <summary>The full roster for the current operating session, in the order read.</summary>
    public ObservableCollection<CrewMember> Members { get; } = new();

    /// <summary>Only the principals the engine says are currently callable.</summary>
    public ObservableCollection<CrewMember> CallableMembers { get; } = new();

    /// <summary>Every roster principal the engine refused to call.</summary>
    public ObservableCollection<CrewMember> RefusedMembers { get; } = new();

    /// <summary>Active assignments in the current operating session.</summary>
    public ObservableCollection<CrewAssignment> Assignments { get; } = new();

    /// <summary>The current session's train board — the trains an assignment
    /// may put a crew member on, with the cab devices bound to them. Empty until
    /// a train board lands (or there is none to read).</summary>
    public ObservableCollection<CrewTrainOption> TrainOptions { get; } = new();

    /// <summary>All roles, in picker order.</summary>
    public IReadOnlyList<CrewRole> Roles { get; } = Enum.GetValues<CrewRole>();

    /// <summary>The panel's own title for the current era.</summary>
    public string PanelTitle => CrewEraLabels.PanelTitle(Era);

    /// <summary>One-line account of what the panel is for, in the current era.</summary>
    public string Subtitle => CrewEraLabels.Subtitle(Era);

    /// <summary>Heading over the callable crew, in the current era.</summary>
    public string CrewSectionTitle => CrewEraLabels.CrewSectionTitle(Era);

    /// <summary>Heading over who is assigned where, in the current era.</summary>
    public string AssignmentsSectionTitle => CrewEraLabels.AssignmentsSectionTitle(Era);

    /// <summary>Label for an assignment's target, in the current era.</summary>
    public string AssignedLabel => CrewEraLabels.AssignedLabel(Era);

    /// <summary>True when the current operating session has at least one bound train to assign.</summary>
    public bool HasTrainOptions => TrainOptions.Count > 0;

    /// <summary>True when the roster has any crew.</summary>
    public bool HasMembers => Members.Count > 0;

    /// <summary>True when the authority evaluated at least one non-callable roster principal.</summary>
    public bool HasRefusedMembers => RefusedMembers.Count > 0;

    /// <summary>True when the latest roster read could not be proven.</summary>
    public bool HasCrewReadFailure => _crewRead.IsUnavailable;

    /// <summary>True only when a proven current session currently has no roster.</summary>
    public bool ShowEmptyRoster => _crewRead.MaySayNone(Members.Count);

    /// <summary>Holding sentence for the roster surface. The wording is product copy,
    /// not engine policy; engine authority still decides who is callable.</summary>
    public string EmptyRosterText
    {
        get
        {
            // When the authority gave a reason, it wins over the generic empty-roster copy.
            if (!string.IsNullOrWhiteSpace(CallerIneligibilityReason))
            {
                return CallerIneligibilityReason;
            }

            return CanCreateMembers
                ? "No crew is listed for you yet. Sign in again or start a session and your account is added to the roster."
                : "This package was exported before your account was on the roster. Sign in on the web, then export the layout again.";
        }
    }

    /// <summary>Plain-language reason supplied by the current engine authority.</summary>
    public string CallerIneligibilityReason => _callerIneligibilityReason ?? string.Empty;

    /// <summary>Holding sentence for the assignments surface.</summary>
    public string EmptyAssignmentsText =>
        HasMembers
            ? "No active assignments. Pick an available crew member to assign one."
            : "No active assignments, because there is no crew to assign. Add crew members first.";

    /// <summary>Plain-language reason the crew roster could not be proven.</summary>
    public string CrewReadFailureReason =>
        _crewRead.Reason is { } reason
            ? $"The crew roster could not be read from the mounted package, so no crew is shown. Nothing was assigned or released. Reason: {reason}"
            : string.Empty;

    /// <summary>True when there are assignments to release.</summary>
    public bool HasAssignments => Assignments.Count > 0;

    /// <summary>True when the current session's assignment set is explicitly known to be empty.</summary>
    public bool ShowEmptyAssignments => _crewRead.MaySayNone(Assignments.Count);

    /// <summary>True when current assignments could not be proven.</summary>
    public bool ShowAssignmentsUnavailable => _crewRead.IsUnavailable;

    /// <summary>Plain-language unavailable-read claim for the assignments surface.</summary>
    public string AssignmentsUnavailableReason =>
        _crewRead.IsUnavailable
            ? "Active assignments could not be read from the mounted package, so none can be shown. That is not the same as there being none. Nothing was assigned or released."
            : string.Empty;

    /// <summary>
    /// True only when current session's train board is known to be empty. This remains false
    /// while no current session envelope or no throttle board has been proven.
    /// </summary>
    public bool ShowNoTrainOptions => _trainBoardRead.MaySayNone(TrainOptions.Count);

    /// <summary>True when the train board is unavailable rather than proven empty.</summary>
    public bool ShowTrainBoardUnavailable => _trainBoardRead.IsUnavailable;

    /// <summary>Plain-language train-board unavailability claim.</summary>
    public string TrainBoardUnavailableReason => _trainBoardRead.Reason ?? string.Empty;

    /// <summary>The package's own proof of whether the new-crewman form is shown
    /// and accepted at all: <c>false</c> makes <see cref="SaveMember"/> refuse in
    /// the command layer, so an offline package with a stale catalog cannot fake
    /// an authoritative create.</summary>
    public bool CanCreateMembers => _catalog?.CanCreateMembers ?? false;

    /// <summary>True while an assignment is being filled in.</summary>
    public bool IsAssigning => SelectedMember != null;

    /// <summary>True when the chosen role belongs on the crew board itself.</summary>
    public bool IsBoardRoleSelected => CrewRoleTraits.IsBoardAssigned(AssignRole);

    /// <summary>Target hint for role selection: board roles go to the crew board, others to a train.</summary>
    public string AssignTargetLabel => IsBoardRoleSelected
        ? " to the crew board"
        : " to a train";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAssigning))]
    private CrewMember? _selectedMember;
    [ObservableProperty] private CrewTrainOption? _selectedTrain;

    /// <summary>The territory the assignment puts the crew member in. Defaults to MAIN.</summary>
    [ObservableProperty] private string _assignTerritoryCode = "MAIN";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBoardRoleSelected), nameof(AssignTargetLabel))]
    private CrewRole _assignRole;
    [ObservableProperty] private string _status = "Loading crew…";
    [ObservableProperty] private bool _isAddingMember;
    [ObservableProperty] private string _newMemberName = string.Empty;
    [ObservableProperty] private string _newMemberCallsign = string.Empty;
    [ObservableProperty] private CrewRole _newMemberRole;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Completes once the first crew load has settled.</summary>
    public Task Ready { get; }

    /// <summary>True while the pairing area is shown — a live code with its QR
    /// and countdown, or the reason none can be shown.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPairingDisplay))] private bool _isPairingVisible;

    /// <summary>The one-use code, shown exactly as a phone types it. Never invented here.</summary>
    [ObservableProperty] private string _pairingCode = string.Empty;

    /// <summary>The text a phone's camera reads off the QR, built from the endpoint the sidecar minted.</summary>
    [ObservableProperty] private string _pairingQrPayload = string.Empty;

    /// <summary>The served page's own address as a second QR, built from the pairing endpoint. Empty until a pairing code has actually been issued. See <see cref="ServedPageUrl.Build"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServedPageQr))]
    private string _servedPageQrPayload = string.Empty;

    /// <summary>True when <see cref="ServedPageQrPayload"/> carries a readable address.</summary>
    public bool HasServedPageQr => !string.IsNullOrWhiteSpace(ServedPageQrPayload);

    /// <summary>Where the phone must reach the sidecar: the host plus the resolved pairing port.</summary>
    [ObservableProperty] private string _pairingHostPort = string.Empty;

    /// <summary>The countdown for a live code, or the reason a code cannot be shown.</summary>
    [ObservableProperty]
    private string _pairingStatus = string.Empty;

    /// <summary>Which member/train the code is for, named back so the operator can tell the phone which QR applies to which device.</summary>
    [ObservableProperty] private string _pairingFor = string.Empty;

    /// <summary>Seconds left on the sidecar's minted expiry — always counted from the record's own expiry, never a locally invented duration.</summary>
    [ObservableProperty] private int _pairingSecondsRemaining;

    /// <summary>
    /// MinValue stands for "no live code".
    /// </summary>
    private DateTimeOffset _pairingExpiresAt = DateTimeOffset.MinValue;

    /// <summary>Designer/test path: no catalog, offline pills.</summary>
    public CrewManagementViewModel()
        : this(catalog: null)
    {
    }

    /// <summary>Designer/test path: a principal list and assignments, no mounted layout host.</summary>
    public CrewManagementViewModel(ICrewCatalog catalog)
        : this(catalog, pairingIssuer: null)
    {
    }

    /// <summary>
    /// Crew roster + assignment surface, fenced on the caller's loaded
    /// operating session.
    /// </summary>
    public CrewManagementViewModel(ICrewCatalog? catalog, ISidecarPairingIssuer? pairingIssuer = null, ISessionContextCoordinator? sessionContext = null, IOnlineCrewPairingWorkflow? onlinePairingWorkflow = null, IBriefcaseContext? briefcase = null, ILocalCrewPairingBinder? localPairingBinder = null, IThrottleService? throttleService = null, ILogger? logger = null, IEngineSessionClient? engineSession = null)
        : this(catalog, pairingIssuer, sessionContext, onlinePairingWorkflow, briefcase, localPairingBinder, DefaultPairingCompensationTimeout, throttleService, logger, engineSession)
    {
    }

    internal CrewManagementViewModel(ICrewCatalog? catalog, ISidecarPairingIssuer? pairingIssuer, ISessionContextCoordinator? sessionContext, IOnlineCrewPairingWorkflow? onlinePairingWorkflow, IBriefcaseContext? briefcase, ILocalCrewPairingBinder? localPairingBinder, TimeSpan pairingCompensationTimeout, IThrottleService? throttleService = null, ILogger? logger = null, IEngineSessionClient? engineSession = null)
    {
        // Zero or negative timeouts would cancel compensation before it starts, so they are
        // refused here.
        if (pairingCompensationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pairingCompensationTimeout),
                pairingCompensationTimeout,
                "Pairing-code compensation requires a positive bounded timeout.");
        }

        _catalog = catalog;
        _pairingIssuer = pairingIssuer;
        _sessionContext = sessionContext;
        _onlinePairingWorkflow = onlinePairingWorkflow;
        _briefcase = briefcase;
        _localPairingBinder = localPairingBinder;
        _throttleService = throttleService;
        _logger = logger;
        _engineSession = engineSession;
        _pairingCompensationTimeout = pairingCompensationTimeout;
        _assignRole = CrewRole.Engineer;
        _newMemberRole = CrewRole.Engineer;
        // Loading starts in the constructor. With no catalog, it settles synchronously with the
        // offline status.
        Ready = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_catalog == null)
        {
            Status = "Crew management is unavailable offline.";
            return;
        }

        // An unset context or session yields Guid.Empty, which counts as having no operating
        // session.
        var opsSessionId = _sessionContext?.Current?.OpsSessionId ?? Guid.Empty;
        RequiresOperatingSession = opsSessionId == Guid.Empty;
        IReadOnlyList<CrewMember> members = Array.Empty<CrewMember>();
        IReadOnlyList<CrewAssignment> assignments = Array.Empty<CrewAssignment>();
        try
        {
            members = RequiresOperatingSession
                ? Array.Empty<CrewMember>()
                : await _catalog.ListPrincipalsAsync(opsSessionId);
            assignments = RequiresOperatingSession
                ? Array.Empty<CrewAssignment>()
                : await _catalog.ListAssignmentsAsync(opsSessionId);
            if (!RequiresOperatingSession)
            {
                await LoadTrainOptionsAsync(opsSessionId);
            }
            else
            {
                TrainOptions.Clear();
                SelectedTrain = null;
                TrainBoardRead(SurfaceReadOutcome.Pending);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NativeCatalogUnavailableException)
        {
            _crewRead = SurfaceReadOutcome.Unavailable(ex.Message);
            // A failed read is reported as a read failure, never as "no session".
            RequiresOperatingSession = false;
            _callerIneligibilityReason = null;
            Members.Clear();
            CallableMembers.Clear();
            RefusedMembers.Clear();
            Assignments.Clear();
            TrainOptions.Clear();
            SelectedTrain = null;
            TrainBoardRead(SurfaceReadOutcome.Pending);
            RosterReplaced();
            Status = CrewReadFailureReason;
            return;
        }

        Guid? signedInUserId = null;
        if (_engineSession is not null)
        {
            try
            {
                var projection = await _engineSession.GetSessionAsync();
                if (projection.IsSignedIn && projection.UserId is { } identity && identity != Guid.Empty)
                {
                    signedInUserId = identity;
                }
            }
            catch (Exception)
            {
                signedInUserId = null;
            }
        }

        CrewCallerEligibility? callerEligibility = null;
        try
        {
            callerEligibility = await _catalog.ReadCallerEligibilityAsync();
        }
        catch (Exception)
        {
            callerEligibility = null;
        }

        // A refusal without a reason still gets a sentence, so an ineligible caller never sees a
        // blank explanation.
        _callerIneligibilityReason = callerEligibility is not null && !callerEligibility.IsEligible
            ? callerEligibility.Reason is { Length: > 0 } reason
                ? reason
                : "The server did not let your account call crew for this session."
            : null;
        // With no session, the read stays pending rather than succeeded, even though the lists are
        // empty.
        _crewRead = RequiresOperatingSession ? SurfaceReadOutcome.Pending : SurfaceReadOutcome.Succeeded();
        Members.Clear();
        CallableMembers.Clear();
        RefusedMembers.Clear();
        foreach (var member in members)
        {
            // A record copy, so the catalog's own rows are not modified. With no signed-in user,
            // no member is flagged.
            var adorned = member with
            {
                IsSignedInUser = signedInUserId is { } identity && member.UserId == identity,
            };
            Members.Add(adorned);
            // Every member lands in exactly one of the callable or refused lists.
            if (adorned.IsAvailable)
            {
                CallableMembers.Add(adorned);
            }
            else
            {
                RefusedMembers.Add(adorned);
            }
        }

        Assignments.Clear();
        foreach (var assignment in assignments)
        {
            Assignments.Add(assignment);
        }

        RosterReplaced();
        // A package that cannot create members closes the add form.
        if (!CanCreateMembers)
        {
            IsAddingMember = false;
        }

        Status = RequiresOperatingSession
            ? OperatingSessionRequiredText
            : $"{Members.Count} crew member(s), {Assignments.Count} active assignment(s).";
    }

    /// <summary>The window binds the derived lists, which the change notification
    /// for the raw collections never reaches on its own.</summary>
    private void RosterReplaced()
    {
        // Reconciling runs first, so a dropped selection is already gone when the bound flags are
        // re-read.
        ReconcileSelection();
        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(HasRefusedMembers));
        OnPropertyChanged(nameof(HasCrewReadFailure));
        OnPropertyChanged(nameof(ShowEmptyRoster));
        OnPropertyChanged(nameof(EmptyRosterText));
        OnPropertyChanged(nameof(CallerIneligibilityReason));
        OnPropertyChanged(nameof(CrewReadFailureReason));
        OnPropertyChanged(nameof(HasAssignments));
        OnPropertyChanged(nameof(ShowEmptyAssignments));
        OnPropertyChanged(nameof(EmptyAssignmentsText));
        OnPropertyChanged(nameof(ShowAssignmentsUnavailable));
        OnPropertyChanged(nameof(AssignmentsUnavailableReason));
        OnPropertyChanged(nameof(CanCreateMembers));
    }

    /// <summary>Keeps the selection only while the same caller is still callable after a refresh.</summary>
    private void ReconcileSelection()
    {
        var selected = SelectedMember;
        if (selected is null)
        {
            return;
        }

        // Identity, never reference: a roster load replaces every member, so the
        // selection may be the same caller wearing a different object.
        SelectedMember = CallableMembers.FirstOrDefault(member => member.Id == selected.Id);
    }

    /// <summary>The specific reason a caller cannot be chosen: the authority's,
    /// from the loaded row when there is one, otherwise a generic sentence.</summary>
    private static string NotCallableSentence(CrewMember member)
        => !string.IsNullOrWhiteSpace(member.ReadinessMessage)
            ? member.ReadinessMessage
            : $"{member.Name} is {member.Status}; only available crew can be assigned.";

    /// <summary>Drops the selection if the chosen caller is no longer callable and says why.</summary>
    private bool SelectionNoLongerCallable(CrewMember candidate)
    {
        // After a refresh, the chosen caller is matched by id against the callable list. Only when
        // no match remains is the selection dropped and a reason given.
        ReconcileSelection();
        if (SelectedMember is { })
        {
            return false;
        }

        Status = NoLongerCallableSentence(candidate);
        return true;
    }

    /// <summary>The reason a chosen caller is no longer callable: why the read failed when it did, otherwise the authority's sentence for the row as it now stands.</summary>
    private string NoLongerCallableSentence(CrewMember candidate)
    {
        if (HasCrewReadFailure)
        {
            return CrewReadFailureReason;
        }

        // If the member is still on the roster, the reason comes from the authority; otherwise the
        // message says the member was removed.
        var current = Members.FirstOrDefault(member => member.Id == candidate.Id);
        return current is not null
            ? NotCallableSentence(current)
            : $"{candidate.Name} is no longer on the crew roster; refresh Crew Call and pick again.";
    }

    private async Task LoadTrainOptionsAsync(Guid opsSessionId)
    {
        // The train id is captured before clearing, so a still-present train can be reselected
        // after the board is rebuilt.
        var priorTrainId = SelectedTrain?.TrainId;
        TrainOptions.Clear();
        SelectedTrain = null;
        if (_throttleService is null)
        {
            TrainBoardRead(SurfaceReadOutcome.Unavailable("This window has no connection to the controlling engine, so its train board cannot be read."));
            return;
        }
        if (opsSessionId == Guid.Empty)
        {
            TrainBoardRead(SurfaceReadOutcome.Unavailable("No operating session is active, so there is no train board to read."));
            return;
        }

        var board = await _throttleService.GetBoardAsync();
        if (board is null)
        {
            TrainBoardRead(SurfaceReadOutcome.Unavailable("The controlling engine's train board could not be read."));
            return;
        }
        if (board.OpsSessionId != opsSessionId)
        {
            TrainBoardRead(SurfaceReadOutcome.Unavailable("The controlling engine reports a different operating session, so its train board does not describe this one."));
            return;
        }

        // Kept here: a non-empty train id and a lead DCC address from 1 to 9999. The list is
        // sorted by name with ordinal comparison. An empty cab id becomes null.
        foreach (var option in board.Assignments
            .Where(binding => binding.TrainId is { } trainId
                && trainId != Guid.Empty
                && binding.LeadDccAddress is >= 1 and <= 9999)
            // A train with more than one binding is ambiguous and is left out.
            .GroupBy(binding => binding.TrainId!.Value)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .OrderBy(binding => binding.TrainName, StringComparer.Ordinal)
            .Select(binding => new CrewTrainOption(
                binding.TrainId!.Value,
                binding.TrainName,
                binding.LeadDccAddress!.Value,
                binding.CabDeviceId is { } cabId && cabId != Guid.Empty ? cabId : null)))
        {
            TrainOptions.Add(option);
        }

        if (priorTrainId is { } selectedTrainId)
        {
            // The selection comes back only if the same train survived the filters; otherwise it
            // stays null.
            SelectedTrain = TrainOptions.FirstOrDefault(option => option.TrainId == selectedTrainId);
        }

        TrainBoardRead(SurfaceReadOutcome.Succeeded());
    }

    private void TrainBoardRead(SurfaceReadOutcome outcome)
    {
        _trainBoardRead = outcome;
        OnPropertyChanged(nameof(HasTrainOptions));
        OnPropertyChanged(nameof(ShowNoTrainOptions));
        OnPropertyChanged(nameof(ShowTrainBoardUnavailable));
        OnPropertyChanged(nameof(TrainBoardUnavailableReason));
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private void SelectMember(CrewMember? member)
    {
        if (member is null)
        {
            return;
        }

        // A direct invocation must not open an assignment panel for a crew
        // member who cannot be called; name the specific reason instead.
        if (!member.IsAvailable)
        {
            Status = NotCallableSentence(member);
            return;
        }

        // Each new selection resets the train, territory and role to their defaults.
        SelectedMember = member;
        SelectedTrain = null;
        AssignTerritoryCode = "MAIN";
        AssignRole = CrewRole.Engineer;
    }

    [RelayCommand]
    private void CancelAssign() => SelectedMember = null;

    [RelayCommand]
    private async Task Assign()
    {
        var candidate = SelectedMember;
        if (_catalog is null || candidate is null)
        {
            return;
        }
        // The caller was chosen from a roster snapshot; a refresh may since have
        // removed it. Decline rather than assign a crew member no longer callable.
        if (SelectionNoLongerCallable(candidate))
        {
            return;
        }

        var opsSessionId = _sessionContext?.Current?.OpsSessionId ?? Guid.Empty;
        if (opsSessionId == Guid.Empty)
        {
            Status = OperatingSessionRequiredText;
            return;
        }

        // Board roles send Guid.Empty as the train and 0 as the DCC address.
        var boardRole = CrewRoleTraits.IsBoardAssigned(AssignRole);
        // Board roles are not tied to a train; other roles need an explicit
        // train from this operating session.
        var trainId = Guid.Empty;
        var dccAddress = 0;
        if (!boardRole)
        {
            if (SelectedTrain is not { } train)
            {
                Status = "Select a current train from this operating session.";
                return;
            }

            trainId = train.TrainId;
            dccAddress = train.DccAddress;
        }

        // Whitespace-only codes are refused. The 100-character limit applies to the trimmed code,
        // which is also what gets sent.
        if (string.IsNullOrWhiteSpace(AssignTerritoryCode) || AssignTerritoryCode.Trim().Length > 100)
        {
            Status = "Enter an operating territory of 100 characters or fewer.";
            return;
        }

        IsBusy = true;
        try
        {
            // Optional cab binding: for a crew principal, pass the cab bound to
            // the selected train, if any.
            Guid? boundCabDeviceId = null;
            if (!boardRole)
            {
                // Re-read the board now; a foreign session or an unreadable board
                // stops the assignment.
                var board = _throttleService is null ? null : await _throttleService.GetBoardAsync();
                // The board read was awaited, and a refresh may have run in the meantime. The
                // caller is therefore checked again before the board is trusted.
                if (SelectionNoLongerCallable(candidate))
                {
                    return;
                }

                if (board == null || board.OpsSessionId != opsSessionId)
                {
                    Status = "The controlling layout host no longer reports this operating session. Refresh Crew Call and try again.";
                    return;
                }

                // The binding must match both the train id and the DCC address captured when the
                // train was picked. A readdressed train counts as stale.
                var trainBindings = board.Assignments
                    .Where(binding => binding.TrainId == trainId && binding.LeadDccAddress == dccAddress)
                    .ToList();
                if (trainBindings.Count != 1)
                {
                    // Missing or duplicated rows make the selection stale or
                    // ambiguous; never choose one of them.
                    Status = "The selected train is stale or ambiguous on the throttle board. Refresh Crew Call before assigning.";
                    return;
                }

                if (SelectedMember.PrincipalKind == CrewAssignmentPrincipalKind.Crew
                    && trainBindings[0].CabDeviceId is { } boundCabId && boundCabId != Guid.Empty)
                {
                    boundCabDeviceId = boundCabId;
                }
            }

            // A crew principal is sent by crew member id, an NPC by persona id.
            var isNpcAssignment = SelectedMember.PrincipalKind == CrewAssignmentPrincipalKind.Npc;
            // Exactly one principal id is sent, depending on the kind. For either kind, the
            // member's own Id is the fallback when the specific id is missing.
            var result = await _catalog.AssignAsync(new CrewAssignRequest(
                SelectedMember.PrincipalKind == CrewAssignmentPrincipalKind.Crew ? SelectedMember.CrewMemberId ?? SelectedMember.Id : null,
                trainId,
                dccAddress,
                AssignRole,
                opsSessionId,
                AssignTerritoryCode.Trim(),
                boundCabDeviceId,
                SelectedMember.PrincipalKind == CrewAssignmentPrincipalKind.Npc ? SelectedMember.NpcPersonaId ?? SelectedMember.Id : null));
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't assign the crew member.";
                return;
            }

            // The selection is cleared before the reload, so the assignment form closes rather
            // than being reconciled onto the refreshed roster.
            SelectedMember = null;
            await LoadAsync();
            // This status is set after LoadAsync, deliberately replacing the roster counts that
            // the load just wrote.
            Status = isNpcAssignment
                ? "NPC called for virtual/advisory operation; no crew-device pairing is required."
                : boardRole
                ? "Crew caller assigned to the crew board."
                : boundCabDeviceId.HasValue
                ? "Crew assigned, and the exact bound cab is recorded on the assignment. The Engineer Cab shows whether the engine will let that cab drive."
                : "Crew assigned for cloud/simulation control. Bind a cab to this train on the Throttles board before direct hardware control.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Release(CrewAssignment? assignment)
    {
        if (_catalog is null || assignment is null)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var result = await _catalog.ReleaseAsync(assignment.Id, "Released from Crew Management.");
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't release the assignment.";
                return;
            }

            await LoadAsync();
            // The status is set after the reload, so it replaces the counts LoadAsync writes.
            Status = result.AuthorityFencePending
                ? "Release committed; registered host acknowledgement is pending and durable retry continues."
                : "Crew assignment released.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AddMember()
    {
        if (!CanCreateMembers)
        {
            // The view also does not offer this command, but the rule is not the
            // view's job to hold alone.
            IsAddingMember = false;
            Status = "Crew members must be provisioned by the organization while connected; this mounted package can only call signed roster principals.";
            return;
        }

        NewMemberName = string.Empty;
        NewMemberCallsign = string.Empty;
        NewMemberRole = CrewRole.Engineer;
        IsAddingMember = true;
    }

    [RelayCommand]
    private void CancelAddMember() => IsAddingMember = false;

    [RelayCommand]
    private async Task SaveMember()
    {
        if (_catalog is null)
        {
            return;
        }

        // This rechecks the catalog's permission at save time, not just when the form was opened.
        if (!CanCreateMembers)
        {
            IsAddingMember = false;
            Status = "Crew members must be provisioned by the organization while connected; this mounted package can only call signed roster principals.";
            return;
        }

        // Both fields are required; they are trimmed before sending.
        if (string.IsNullOrWhiteSpace(NewMemberName) || string.IsNullOrWhiteSpace(NewMemberCallsign))
        {
            Status = "Give the crew member a name and a callsign.";
            return;
        }

        IsBusy = true;
        try
        {
            // A new member starts with the single role picked in the form.
            var result = await _catalog.CreateMemberAsync(new CrewMemberCreate(
                NewMemberName.Trim(),
                NewMemberCallsign.Trim(),
                new[] { NewMemberRole }));
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't add the crew member.";
                return;
            }

            IsAddingMember = false;
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----------------------------------------------------------------------
    // Phone-cab pairing.
    // ----------------------------------------------------------------------

    /// <summary>True when the pairing card is shown: a code, or why there is none.</summary>
    public bool HasPairingDisplay => IsPairingVisible;

    /// <summary>
    /// Mints a one-use pairing code for this assignment and shows it as a QR
    /// plus a typeable manual code. Online, the host workflow mints and binds;
    /// locally, the sidecar mints and the device is bound to the assignment here.
    /// </summary>
    [RelayCommand]
    private async Task ShowPairingQrAsync(CrewAssignment? assignment, CancellationToken cancellationToken)
    {
        if (assignment is null)
        {
            return;
        }

        if (!assignment.CanPair)
        {
            ClearPairingDisplay();
            PairingFor = $"{assignment.DisplayName} → virtual/advisory assignment";
            ShowPairingUnavailable("NPC assignments do not issue a QR or accept a crew-device pairing.");
            return;
        }
        // Any previous code and its timer are cleared before minting, so an older code never stays
        // on screen beside a new attempt.
        ClearPairingDisplay();
        PairingFor = CrewRoleTraits.IsBoardAssigned(assignment.Role)
            ? $"{assignment.DisplayName} → crew board"
            : $"{assignment.DisplayName} → train {assignment.TrainId}";

        PairingMintResult result;
        // A missing briefcase counts as operating locally, so the sidecar issuer path is taken.
        var onlineHostWorkflowActive = _briefcase is { IsOperatingLocally: false };
        if (onlineHostWorkflowActive && _onlinePairingWorkflow is null)
        {
            ShowPairingUnavailable("Pairing requires the active online layout-host connection, but no host workflow is available.");
            return;
        }
        if (!onlineHostWorkflowActive && _pairingIssuer is null)
        {
            ShowPairingUnavailable("Pairing a crew device isn't available on this host.");
            return;
        }
        if (_catalog is null)
        {
            ShowPairingUnavailable("Pairing is unavailable because Crew Call cannot persist the device identity on this head.");
            return;
        }

        // Show "minting…" immediately so the button never looks dead while the
        // mint call is still in flight.
        IsPairingVisible = true;
        OnPropertyChanged(nameof(HasPairingDisplay));
        PairingStatus = "Minting a pairing code…";

        // The same role string is sent to the issuer, compared against the mint result and encoded
        // in the QR. All three must stay the same value.
        var role = assignment.Role.ToString();
        // The consist is the assignment's train id as text, and it is used in both the mint call
        // and the QR.
        var consist = assignment.TrainId.ToString();
        try
        {
            // Online, the host workflow mints and binds in one step; locally the
            // sidecar only mints.
            result = onlineHostWorkflowActive
                ? await _onlinePairingWorkflow!.MintAndBindAsync(
                    assignment.Id,
                    assignment.TrainId,
                    assignment.Role,
                    cancellationToken)
                : await _pairingIssuer!.MintAsync(role, consist, null, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            ShowPairingUnavailable("Pairing was cancelled before a code could be returned.");
            // The exception is rethrown after the reason is shown, so the command still observes
            // the cancellation.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "CrewManagementViewModel: minting a crew pairing code threw.");
            ShowPairingUnavailable(OperatorFailureText.Describe("Pairing is unavailable right now", ex));
            return;
        }

        // With the caller's token cancelled, the call below ends by throwing, so the method never
        // continues past it to publish the code.
        if (cancellationToken.IsCancellationRequested)
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                "Pairing was cancelled before the code could be shown.",
                cancellationToken);
        }

        // A mint without both a code and a host cannot be shown. If the issuer still minted a
        // code, it goes to compensation.
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.Code) || string.IsNullOrWhiteSpace(result.Host))
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                result.FailureReason ?? "Pairing is unavailable right now.",
                cancellationToken);
            return;
        }

        // Expiry is checked before the bind and again after it, because binding takes time.
        if (result.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                "The pairing code already expired — show a new one.",
                cancellationToken);
            return;
        }

        if (!TryResolvePairingEndpoint(result, out var pairingPort, out var certSha256, out var protocol, out var endpointFailure))
        {
            await RejectUnshownPairingAsync(result, onlineHostWorkflowActive, endpointFailure!, cancellationToken);
            return;
        }

        // A pairing produced for a previous operating session or lease must
        // never appear as current. Requiring the live session snapshot here
        // makes the admission check action-specific.
        var activeSession = _sessionContext?.Current;
        // Each clause below hides the code unless the mint matches the live session and lease
        // generation, the assignment's train and the role string. The role is compared
        // case-insensitively, because it was sent as the enum name. A missing or empty device id
        // is also refused, since nothing could be bound to it.
        if (!(onlineHostWorkflowActive || _localPairingBinder is not null || _catalog is not null)
            || activeSession is null
            || result.DeviceId is not { } deviceId || deviceId == Guid.Empty
            || result.OpsSessionId != activeSession.OpsSessionId
            || result.LeaseGeneration != activeSession.LeaseGeneration
            || result.TrainId != assignment.TrainId
            || !string.Equals(result.Role, role, StringComparison.OrdinalIgnoreCase))
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                "The sidecar did not bind this code to the current operating session and crew assignment.",
                cancellationToken);
            return;
        }

        // Write the exact device/session/train/role tuple through the catalog
        // boundary, then re-read the current-session snapshot so a response from
        // an older or replaced operation cannot promote a false-ready code.
        if (!onlineHostWorkflowActive)
        {
            CrewWriteResult bind;
            try
            {
                // When a local pairing binder is supplied, it takes precedence; otherwise the
                // catalog writes the binding.
                bind = _localPairingBinder is null
                    ? await _catalog.BindThrottleAsync(
                        assignment.Id, activeSession!.OpsSessionId, assignment.TrainId, deviceId,
                        assignment.Role, cancellationToken)
                    : await _localPairingBinder.BindThrottleAsync(
                        assignment.Id, activeSession!.OpsSessionId, assignment.TrainId, deviceId,
                        assignment.Role, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                await RejectUnshownPairingAsync(result, onlineHostWorkflowActive, "Pairing was cancelled before the assignment bind completed.", cancellationToken);
                throw;
            }
            catch (Exception ex)
            {
                await RejectUnshownPairingAsync(result, onlineHostWorkflowActive, $"Couldn't bind the crew device to this assignment ({ex.Message}).", cancellationToken);
                return;
            }
            if (!bind.Success)
            {
                await RejectUnshownPairingAsync(result, onlineHostWorkflowActive, bind.Error ?? "Couldn't bind the crew device to this assignment.", cancellationToken);
                return;
            }

            // The session is read again after the bind has been awaited. If the session id, layout
            // or lease generation moved while binding, the bound code is not shown.
            var currentSession = _sessionContext?.Current;
            if (currentSession is null
                || currentSession.OpsSessionId != activeSession!.OpsSessionId
                || currentSession.LayoutId != activeSession.LayoutId
                || currentSession.LeaseGeneration != activeSession.LeaseGeneration)
            {
                await RejectUnshownPairingAsync(
                    result,
                    onlineHostWorkflowActive,
                    "The operating session changed while the crew-device assignment was being bound.",
                    cancellationToken);
                return;
            }
        }

        // A code that expired while it was being bound is not shown.
        if (result.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                "The pairing code expired before it could be shown — show a new one.",
                cancellationToken);
            return;
        }

        string qrPayload;
        try
        {
            qrPayload = PairingContract.BuildPairingQr(
                result.Host,
                pairingPort,
                result.Code,
                certSha256,
                role,
                consist);
        }
        catch (Exception ex)
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                $"The pairing endpoint could not be encoded safely ({ex.Message}).",
                cancellationToken);
            return;
        }

        // This is the last cancellation check before anything is published. The rejection below
        // throws, so cancellation never leaves a half-shown code.
        if (cancellationToken.IsCancellationRequested)
        {
            await RejectUnshownPairingAsync(
                result,
                onlineHostWorkflowActive,
                "Pairing was cancelled before the code could be shown.",
                cancellationToken);
        }

        // The code is set before the visibility notice, so HasPairingDisplay becomes true with a
        // code already in place.
        PairingCode = result.Code;
        PairingHostPort = $"{result.Host}:{pairingPort}";
        PairingQrPayload = qrPayload;
        // The served page's own address, for a second QR, built once per pairing code.
        ServedPageQrPayload = ServedPageUrl.Build(result.Host!, pairingPort, protocol) ?? string.Empty;
        _pairingExpiresAt = result.ExpiresAt;
        IsPairingVisible = true;
        OnPropertyChanged(nameof(HasPairingDisplay));
        // Ticking once now fills the countdown straight away instead of waiting a full second for
        // the first timer tick.
        TickPairingCountdown();
        StartPairingTimer();
    }

    private async Task RejectUnshownPairingAsync(
        PairingMintResult result,
        bool onlineHostWorkflowActive,
        string failureReason,
        CancellationToken callerCancellationToken)
    {
        var reason = failureReason;
        // Compensation runs only on the local path, and only for a code the issuer actually
        // minted. Online, the host workflow minted and bound the code, so nothing is revoked from
        // here.
        if (!onlineHostWorkflowActive && _pairingIssuer is not null && result.Succeeded && !string.IsNullOrWhiteSpace(result.Code))
        {
            // Compensation must not inherit an already-cancelled caller token, or
            // the revocation is aborted and the code stays admissible. A short,
            // independent cleanup budget never waits indefinitely.
            var cleanupConfirmed = false;
            // The cleanup budget is separate from the caller's token, so a cancelled command still
            // tries to revoke the code. It defaults to two seconds, and the constructor refuses
            // zero or negative values.
            using var cleanupTimeout = new CancellationTokenSource(_pairingCompensationTimeout);

            try
            {
                cleanupConfirmed = (await _pairingIssuer.InvalidateAsync(
                        result.Code.Trim(),
                        cleanupTimeout.Token))
                    .Succeeded;
            }
            catch (OperationCanceledException) when (cleanupTimeout.IsCancellationRequested)
            {
                // Reported below through the same bounded uncertainty contract.
            }
            catch (Exception)
            {
                // Reported below without hiding the primary admission failure.
            }
            if (!cleanupConfirmed)
            {
                reason +=
                    " Pairing-code cleanup was not confirmed; the unshown code remains hidden and will expire automatically.";
            }
        }

        ShowPairingUnavailable(reason);
        // This throws only after the reason is on screen, so a cancelled command still shows why
        // no code appeared before the cancellation reaches the caller.
        callerCancellationToken.ThrowIfCancellationRequested();
    }

    [RelayCommand]
    private void DismissPairing() => ClearPairingDisplay();

    private static bool TryResolvePairingEndpoint(
        PairingMintResult result,
        out int port,
        out string? certSha256,
        out string protocol,
        out string failureReason)
    {
        // Outputs are defaulted first so a refusal leaves them blank.
        port = 0;
        certSha256 = null;
        protocol = string.Empty;
        failureReason = string.Empty;

        // A blank protocol means plain HTTP; in that case TlsPort and any
        // certificate field are contradictory and must fail closed.
        protocol = string.IsNullOrWhiteSpace(result.Protocol)
            ? Uri.UriSchemeHttp
            : result.Protocol.Trim();

        var cert = string.IsNullOrWhiteSpace(result.Cert) ? null : result.Cert.Trim();
        var certSha = string.IsNullOrWhiteSpace(result.CertSha256) ? null : result.CertSha256.Trim();
        // The dedicated SHA-256 field wins over the generic cert field when both are present.
        certSha256 = certSha ?? cert;

        // When both fields are given, they must agree after normalization, compared without regard
        // to case. Otherwise the pin is ambiguous and the endpoint is refused.
        if (cert is not null && certSha is not null &&
            !string.Equals(
                NetworkSidecarHttpClientFactory.NormalizeFingerprint(cert),
                NetworkSidecarHttpClientFactory.NormalizeFingerprint(certSha),
                StringComparison.OrdinalIgnoreCase))
        {
            failureReason = "The sidecar returned conflicting TLS certificate fingerprints.";
            return false;
        }

        if (string.Equals(protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // HTTPS needs a TLS port from 1 to 65535 and a fingerprint. A missing TLS port fails
            // the same way as port 0.
            if (result.TlsPort is not (> 0 and <= 65535) ||
                string.IsNullOrWhiteSpace(certSha256))
            {
                failureReason = "The sidecar did not provide a complete certificate-pinned HTTPS pairing endpoint.";
                return false;
            }

            // After normalization, the fingerprint must be exactly 64 characters long.
            if (NetworkSidecarHttpClientFactory
                .NormalizeFingerprint(certSha256)
                .Length != 64)
            {
                failureReason = "The sidecar returned an invalid TLS certificate fingerprint.";
                return false;
            }

            // On HTTPS, the QR carries the TLS port; the plain Port value is not used.
            port = result.TlsPort.Value;
            return true;
        }

        if (!string.Equals(protocol, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            failureReason = $"The sidecar returned unsupported pairing protocol '{protocol}'.";
            return false;
        }

        // Any TLS port or fingerprint on a plain HTTP result is contradictory, so the endpoint is
        // refused rather than downgraded.
        if (result.TlsPort.HasValue || certSha256 is not null)
        {
            failureReason = "The sidecar returned contradictory HTTP and TLS pairing data.";
            return false;
        }
        // This rejects zero, negative ports and anything above 65535.
        if (result.Port is not > 0 or > 65535)
        {
            failureReason = "The sidecar did not provide a valid pairing port.";
            return false;
        }

        port = result.Port;
        return true;
    }

    /// <summary>Counts the pairing display down once a second. Called by the timer — also directly by tests, so the staleness rule can be proven without a real dispatcher clock.</summary>
    public void TickPairingCountdown()
    {
        // This is a no-op while no code is shown. A reason left by ShowPairingUnavailable is
        // therefore never overwritten by a tick.
        if (!IsPairingVisible || string.IsNullOrEmpty(PairingCode))
        {
            return;
        }

        // Rounded up, so a part second still counts as one. For example, 4.2 seconds left shows as
        // 5s and 0.1 seconds shows as 1s. Zero or a past expiry clears the code and says why.
        var remaining = (int)Math.Ceiling((_pairingExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
        if (remaining <= 0)
        {
            ShowPairingUnavailable("The pairing code expired — show a new one.");
            return;
        }

        PairingSecondsRemaining = remaining;
        PairingStatus = $"Scan or enter this code on the crew device — expires in {remaining}s.";
    }

    private void ShowPairingUnavailable(string reason)
    {
        // The "for whom" label survives the clear, so a failure still names the assignment it was
        // about.
        var labelledFor = PairingFor;
        ClearPairingDisplay();
        PairingFor = labelledFor;
        IsPairingVisible = true;
        PairingStatus = reason;
        OnPropertyChanged(nameof(HasPairingDisplay));
    }

    private void ClearPairingDisplay()
    {
        // The timer is stopped before the display is emptied, so no further tick runs for a code
        // that is gone.
        StopPairingTimer();
        IsPairingVisible = false;
        PairingCode = string.Empty;
        PairingQrPayload = string.Empty;
        ServedPageQrPayload = string.Empty;
        PairingHostPort = string.Empty;
        PairingSecondsRemaining = 0;
        PairingStatus = string.Empty;
        PairingFor = string.Empty;
        // MinValue marks that no code is live; any countdown computed against it is already
        // expired.
        _pairingExpiresAt = DateTimeOffset.MinValue;
        OnPropertyChanged(nameof(HasPairingDisplay));
    }

    private void StartPairingTimer()
    {
        // Any running timer is disposed first, so at most one countdown ever runs.
        StopPairingTimer();
        EventHandler tick = (_, _) => TickPairingCountdown();
        var timer = UiDispatch.CreateTimer(nameof(CrewManagementViewModel) + " pairing countdown", TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            tick);
        _pairingTimer = timer is null ? null : new UiTimer(timer, tick, nameof(CrewManagementViewModel) + " pairing countdown");
        _pairingTimer?.Start();
    }

    private void StopPairingTimer()
    {
        _pairingTimer?.Dispose();
        _pairingTimer = null;
    }

    public void Dispose() => StopPairingTimer();
}
