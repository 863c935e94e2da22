/*
 * Holds the bindable state for two workflows on the user account screen: a physical station
 * passenger flow (role, assignment, group choice, count, notes, draft report and history) and a
 * physical ticket book flow (creation inputs, issue, collection, validation and reconciliation).
 * Fields marked ObservableProperty get public properties from the CommunityToolkit source
 * generator, which raise PropertyChanged when set. The hand-written properties are read-only to
 * the view and are set through SetProperty. Commands are nullable observable properties that start
 * as null, so bound controls pick up each command instance as it is assigned. The code in this
 * part only stores values and raises notifications.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

public partial class UserAccountViewModel : ViewModelBase
{
    /// <summary>
    /// A static array, so every view model instance shares this one array; its first entry matches
    /// the default of physicalStationPassengerRole.
    /// </summary>
    private static readonly string[] PhysicalStationPassengerRoleOptions =
    [
        "StationAgent",
        "TicketAgent",
    ];
    /// <summary>
    /// Starts as "StationAgent", which is an entry of PhysicalStationPassengerRoles, so a bound
    /// selector opens with a valid item selected.
    /// </summary>
    [ObservableProperty]
    private string physicalStationPassengerRole = "StationAgent";

    /// <summary>
    /// Hands out the shared static array itself rather than a copy, so writing to an element
    /// through this property changes it for every instance.
    /// </summary>
    public string[] PhysicalStationPassengerRoles { get; } = PhysicalStationPassengerRoleOptions;

    /// <summary>
    /// Because the command is observable, assigning a new instance raises a change and rebinds the
    /// button; while it is null, the bound control has no command.
    /// </summary>
    [ObservableProperty]
    private IAsyncRelayCommand? createPhysicalStationPassengerCommand;

    private string physicalStationPassengerAssignment = string.Empty;

    public string PhysicalStationPassengerAssignment
    {
        get => physicalStationPassengerAssignment;
        // SetProperty raises PropertyChanged only when the new string differs from the stored one.
        // The private setter keeps the view from writing it, while code in this class can still
        // set it.
        private set => SetProperty(ref physicalStationPassengerAssignment, value);
    }

    private string physicalStationPassengerStatus = string.Empty;

    public string PhysicalStationPassengerStatus
    {
        get => physicalStationPassengerStatus;
        private set => SetProperty(ref physicalStationPassengerStatus, value);
    }

    private string physicalStationPassengerReason = string.Empty;

    public string PhysicalStationPassengerReason
    {
        get => physicalStationPassengerReason;
        private set => SetProperty(ref physicalStationPassengerReason, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? releasePhysicalStationPassengerCommand;

    [ObservableProperty]
    private IAsyncRelayCommand? claimPhysicalStationPassengerCommand;

    /// <summary>
    /// Get-only, so the view binds to one collection for the object's lifetime. Its contents change
    /// through Add and Clear, which raise CollectionChanged rather than PropertyChanged.
    /// </summary>
    public ObservableCollection<SimulationInspectionChoice> PhysicalStationPassengerGroups { get; } = new();

    [ObservableProperty]
    private SimulationInspectionChoice? physicalStationPassengerGroup;

    private string physicalStationPassengerSelectedPlan = string.Empty;

    public string PhysicalStationPassengerSelectedPlan
    {
        get => physicalStationPassengerSelectedPlan;
        private set => SetProperty(ref physicalStationPassengerSelectedPlan, value);
    }

    /// <summary>
    /// Nullable decimal, so a cleared numeric input can be stored as null instead of failing
    /// conversion; it starts at 1.
    /// </summary>
    [ObservableProperty]
    private decimal? physicalStationPassengerCount = 1;

    /// <summary>
    /// NotifyPropertyChangedFor makes the generated setter also raise a change for
    /// CanEditPhysicalStationPassengerReport. Without it, controls bound to that computed property
    /// would not refresh when editing mode flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditPhysicalStationPassengerReport))]
    private bool physicalStationPassengerEditingMode;

    /// <summary>
    /// Computed on each read with no backing field; it only refreshes in the view through the
    /// notification raised for PhysicalStationPassengerEditingMode.
    /// </summary>
    public bool CanEditPhysicalStationPassengerReport => PhysicalStationPassengerEditingMode;

    [ObservableProperty]
    private string physicalStationPassengerNotes = string.Empty;

    private string physicalStationPassengerDraftStatus = string.Empty;

    public string PhysicalStationPassengerDraftStatus
    {
        get => physicalStationPassengerDraftStatus;
        private set => SetProperty(ref physicalStationPassengerDraftStatus, value);
    }

    [ObservableProperty]
    private IRelayCommand? reloadPhysicalStationPassengerReportCommand;

    [ObservableProperty]
    private IAsyncRelayCommand? sendPhysicalStationPassengerReportCommand;

    /// <summary>
    /// Arrays are compared by reference in SetProperty. Assigning a new array raises a change,
    /// while writing into the existing array raises none.
    /// </summary>
    private string[] physicalStationPassengerReportLines = [];

    public string[] PhysicalStationPassengerReportLines
    {
        get => physicalStationPassengerReportLines;
        private set => SetProperty(ref physicalStationPassengerReportLines, value);
    }

    private string[] physicalStationPassengerHistory = [];

    public string[] PhysicalStationPassengerHistory
    {
        get => physicalStationPassengerHistory;
        private set => SetProperty(ref physicalStationPassengerHistory, value);
    }

    private string physicalStationPassengerMessage = string.Empty;

    public string PhysicalStationPassengerMessage
    {
        get => physicalStationPassengerMessage;
        private set => SetProperty(ref physicalStationPassengerMessage, value);
    }

    private string physicalTicketBookAssignment = string.Empty;

    public string PhysicalTicketBookAssignment
    {
        get => physicalTicketBookAssignment;
        private set => SetProperty(ref physicalTicketBookAssignment, value);
    }

    private string physicalTicketBookSummary = string.Empty;

    public string PhysicalTicketBookSummary
    {
        get => physicalTicketBookSummary;
        private set => SetProperty(ref physicalTicketBookSummary, value);
    }

    private string physicalTicketBookTariff = string.Empty;

    public string PhysicalTicketBookTariff
    {
        get => physicalTicketBookTariff;
        private set => SetProperty(ref physicalTicketBookTariff, value);
    }

    private string physicalTicketBookReason = string.Empty;

    public string PhysicalTicketBookReason
    {
        get => physicalTicketBookReason;
        private set => SetProperty(ref physicalTicketBookReason, value);
    }

    private bool showPhysicalTicketBookCreate;

    public bool ShowPhysicalTicketBookCreate
    {
        get => showPhysicalTicketBookCreate;
        private set => SetProperty(ref showPhysicalTicketBookCreate, value);
    }

    [ObservableProperty]
    private decimal? physicalTicketBookFare;

    [ObservableProperty]
    private string physicalTicketBookCurrency = "PLN";

    /// <summary>
    /// Read once, from the local clock, when the view model is constructed. An instance created in
    /// the last hours of a year keeps that year as the default after midnight.
    /// </summary>
    [ObservableProperty]
    private decimal? physicalTicketBookYear = DateTime.Now.Year;

    /// <summary>
    /// Initial basis sent with ticket book creation; like the currency, it is a plain string the
    /// view can overwrite.
    /// </summary>
    [ObservableProperty]
    private string physicalTicketBookBasis = "business_flow";

    [ObservableProperty]
    private IAsyncRelayCommand? createPhysicalTicketBookCommand;

    private bool hasPhysicalTicketBook;

    public bool HasPhysicalTicketBook
    {
        get => hasPhysicalTicketBook;
        private set => SetProperty(ref hasPhysicalTicketBook, value);
    }

    private bool showPhysicalTicketBookOpenWork;

    public bool ShowPhysicalTicketBookOpenWork
    {
        get => showPhysicalTicketBookOpenWork;
        private set => SetProperty(ref showPhysicalTicketBookOpenWork, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? releasePhysicalTicketBookCommand;

    [ObservableProperty]
    private IAsyncRelayCommand? claimPhysicalTicketBookCommand;

    public ObservableCollection<SimulationInspectionChoice> PhysicalTicketBookGroups { get; } = new();

    [ObservableProperty]
    private SimulationInspectionChoice? physicalTicketBookGroup;

    private string physicalTicketBookGroupDetail = string.Empty;

    public string PhysicalTicketBookGroupDetail
    {
        get => physicalTicketBookGroupDetail;
        private set => SetProperty(ref physicalTicketBookGroupDetail, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? issuePhysicalTicketCommand;

    [ObservableProperty]
    private string physicalTicketBookCollectionEvidence = string.Empty;

    /// <summary>
    /// Backing field for a flag the view cannot set; draft inputs such as the reported total and
    /// reconciliation note can be bound to it for enabling.
    /// </summary>
    private bool canEditPhysicalTicketBookDrafts;

    public bool CanEditPhysicalTicketBookDrafts
    {
        get => canEditPhysicalTicketBookDrafts;
        private set => SetProperty(ref canEditPhysicalTicketBookDrafts, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? collectPhysicalTicketCommand;

    private string physicalTicketBookCollectionFact = string.Empty;

    public string PhysicalTicketBookCollectionFact
    {
        get => physicalTicketBookCollectionFact;
        private set => SetProperty(ref physicalTicketBookCollectionFact, value);
    }

    private string physicalTicketBookValidationHint = string.Empty;

    public string PhysicalTicketBookValidationHint
    {
        get => physicalTicketBookValidationHint;
        private set => SetProperty(ref physicalTicketBookValidationHint, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? validatePhysicalTicketCommand;

    private bool showPhysicalTicketBookValidate;

    public bool ShowPhysicalTicketBookValidate
    {
        get => showPhysicalTicketBookValidate;
        private set => SetProperty(ref showPhysicalTicketBookValidate, value);
    }

    /// <summary>
    /// Nullable, so an empty input stays distinct from a reported total of zero.
    /// </summary>
    [ObservableProperty]
    private decimal? physicalTicketBookReportedTotal;

    /// <summary>
    /// Read-only text for the view; the view cannot write it.
    /// </summary>
    private string physicalTicketBookDraftDifference = string.Empty;

    public string PhysicalTicketBookDraftDifference
    {
        get => physicalTicketBookDraftDifference;
        private set => SetProperty(ref physicalTicketBookDraftDifference, value);
    }

    [ObservableProperty]
    private string physicalTicketBookReconciliationNote = string.Empty;

    [ObservableProperty]
    private IAsyncRelayCommand? reconcilePhysicalTicketBookCommand;

    private string[] physicalTicketBookHistory = [];

    /// <summary>
    /// Issue, collection and validation lines of the ticket book; replaced as a whole array.
    /// </summary>
    public string[] PhysicalTicketBookHistory
    {
        get => physicalTicketBookHistory;
        private set => SetProperty(ref physicalTicketBookHistory, value);
    }

    private string physicalTicketBookMessage = string.Empty;

    public string PhysicalTicketBookMessage
    {
        get => physicalTicketBookMessage;
        private set => SetProperty(ref physicalTicketBookMessage, value);
    }

    [ObservableProperty]
    private IAsyncRelayCommand? acceptPhysicalStationPassengerCommand;

    /// <summary>
    /// Unlike the hand-written history arrays, this one has a public generated setter. It is still
    /// compared by reference, so only assigning a new array notifies bindings.
    /// </summary>
    [ObservableProperty]
    private string[] physicalTicketBookReconciliation = [];
}
