using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalOperationsView : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            LoadXaml(this);
        }

        var scope = this.FindNameScope();
        PhysicalOperationsStatus = scope?.Find<TextBlock>("PhysicalOperationsStatus");
        PhysicalOperationsSessionSave = scope?.Find<TextBlock>("PhysicalOperationsSessionSave");
        PhysicalOperationsRefresh = scope?.Find<Button>("PhysicalOperationsRefresh");
        PhysicalOperationsEnd = scope?.Find<Button>("PhysicalOperationsEnd");
        PhysicalOperationsDetails = scope?.Find<Expander>("PhysicalOperationsDetails");
        PhysicalPickupStart = scope?.Find<Button>("PhysicalPickupStart");
        PhysicalFormalStart = scope?.Find<Button>("PhysicalFormalStart");
        PhysicalDispatcherStaffingDetails = scope?.Find<Expander>("PhysicalDispatcherStaffingDetails");
        PhysicalDispatcherAssignment = scope?.Find<TextBlock>("PhysicalDispatcherAssignment");
        PhysicalDispatcherStatus = scope?.Find<TextBlock>("PhysicalDispatcherStatus");
        PhysicalDispatcherChoice = scope?.Find<ComboBox>("PhysicalDispatcherChoice");
        PhysicalReleaseDispatcher = scope?.Find<Button>("PhysicalReleaseDispatcher");
        PhysicalTakeOverDispatcher = scope?.Find<Button>("PhysicalTakeOverDispatcher");
        PhysicalAssignDispatcher = scope?.Find<Button>("PhysicalAssignDispatcher");
        PhysicalEngineerPreparation = scope?.Find<Expander>("PhysicalEngineerPreparation");
        PhysicalJobSchedule = scope?.Find<ComboBox>("PhysicalJobSchedule");
        PhysicalJobTrain = scope?.Find<ComboBox>("PhysicalJobTrain");
        PhysicalJobBriefing = scope?.Find<TextBox>("PhysicalJobBriefing");
        PhysicalEngineerCreate = scope?.Find<Button>("PhysicalEngineerCreate");
        PhysicalHostlerDisclosure = scope?.Find<Expander>("PhysicalHostlerDisclosure");
        PhysicalHostlerAssignment = scope?.Find<TextBlock>("PhysicalHostlerAssignment");
        PhysicalHostlerStatus = scope?.Find<TextBlock>("PhysicalHostlerStatus");
        PhysicalHostlerAnchorHelp = scope?.Find<TextBlock>("PhysicalHostlerAnchorHelp");
        PhysicalHostlerTrain = scope?.Find<ComboBox>("PhysicalHostlerTrain");
        PhysicalHostlerChoice = scope?.Find<ComboBox>("PhysicalHostlerChoice");
        PhysicalHostlerPlanEditor = scope?.Find<Expander>("PhysicalHostlerPlanEditor");
        LoadPhysicalHostlerPower = scope?.Find<Button>("LoadPhysicalHostlerPower");
        PhysicalHostlerEdge = scope?.Find<ComboBox>("PhysicalHostlerEdge");
        AddPhysicalHostlerEdge = scope?.Find<Button>("AddPhysicalHostlerEdge");
        PhysicalHostlerTerminalEdges = scope?.Find<ListBox>("PhysicalHostlerTerminalEdges");
        PhysicalHostlerServiceEdge = scope?.Find<ComboBox>("PhysicalHostlerServiceEdge");
        PhysicalHostlerServiceFrom = scope?.Find<NumericUpDown>("PhysicalHostlerServiceFrom");
        PhysicalHostlerServiceTo = scope?.Find<NumericUpDown>("PhysicalHostlerServiceTo");
        PhysicalHostlerReadyEdge = scope?.Find<ComboBox>("PhysicalHostlerReadyEdge");
        PhysicalHostlerReadyFrom = scope?.Find<NumericUpDown>("PhysicalHostlerReadyFrom");
        PhysicalHostlerReadyTo = scope?.Find<NumericUpDown>("PhysicalHostlerReadyTo");
        PhysicalHostlerMaximumSpeed = scope?.Find<NumericUpDown>("PhysicalHostlerMaximumSpeed");
        PhysicalHostlerFuel = scope?.Find<CheckBox>("PhysicalHostlerFuel");
        PhysicalHostlerSand = scope?.Find<CheckBox>("PhysicalHostlerSand");
        PhysicalHostlerWater = scope?.Find<CheckBox>("PhysicalHostlerWater");
        PhysicalHostlerFluids = scope?.Find<CheckBox>("PhysicalHostlerFluids");
        PhysicalHostlerBriefing = scope?.Find<TextBox>("PhysicalHostlerBriefing");
        CreatePhysicalHostler = scope?.Find<Button>("CreatePhysicalHostler");
        PhysicalHostlerPlanSummary = scope?.Find<TextBlock>("PhysicalHostlerPlanSummary");
        PhysicalHostlerPosition = scope?.Find<TextBlock>("PhysicalHostlerPosition");
        ReleasePhysicalHostler = scope?.Find<Button>("ReleasePhysicalHostler");
        ClaimPhysicalHostler = scope?.Find<Button>("ClaimPhysicalHostler");
        BeginPhysicalHostlerService = scope?.Find<Button>("BeginPhysicalHostlerService");
        PhysicalHostlerObservations = scope?.Find<Expander>("PhysicalHostlerObservations");
        PhysicalHostlerUnit = scope?.Find<ComboBox>("PhysicalHostlerUnit");
        PhysicalHostlerServiceKind = scope?.Find<ComboBox>("PhysicalHostlerServiceKind");
        PhysicalHostlerEvidence = scope?.Find<TextBox>("PhysicalHostlerEvidence");
        RecordPhysicalHostlerService = scope?.Find<Button>("RecordPhysicalHostlerService");
        PhysicalHostlerServiceLedger = scope?.Find<ItemsControl>("PhysicalHostlerServiceLedger");
        EndPhysicalHostlerService = scope?.Find<Button>("EndPhysicalHostlerService");
        ReadyPhysicalHostler = scope?.Find<Button>("ReadyPhysicalHostler");
        HandoffPhysicalHostler = scope?.Find<Button>("HandoffPhysicalHostler");
        PhysicalHostlerHistory = scope?.Find<Expander>("PhysicalHostlerHistory");
        PhysicalHostlerMessage = scope?.Find<TextBlock>("PhysicalHostlerMessage");
        PhysicalEngineerChoice = scope?.Find<ComboBox>("PhysicalEngineerChoice");
        PhysicalEngineerSummary = scope?.Find<TextBlock>("PhysicalEngineerSummary");
        PhysicalJobNote = scope?.Find<TextBox>("PhysicalJobNote");
        PhysicalEngineerClaim = scope?.Find<Button>("PhysicalEngineerClaim");
        PhysicalEngineerRelease = scope?.Find<Button>("PhysicalEngineerRelease");
        PhysicalEngineerCancel = scope?.Find<Button>("PhysicalEngineerCancel");
        PhysicalEngineerNote = scope?.Find<Button>("PhysicalEngineerNote");
        PhysicalEngineerArrive = scope?.Find<Button>("PhysicalEngineerArrive");
        PhysicalEngineerContinue = scope?.Find<Button>("PhysicalEngineerContinue");
        PhysicalEngineerComplete = scope?.Find<Button>("PhysicalEngineerComplete");
        PhysicalCrewPaperwork = scope?.Find<StackPanel>("PhysicalCrewPaperwork");
        SavePhysicalCrewPaperwork = scope?.Find<Button>("SavePhysicalCrewPaperwork");
        PhysicalCrewPaperworkMessage = scope?.Find<TextBlock>("PhysicalCrewPaperworkMessage");
        PhysicalYardmasterDisclosure = scope?.Find<Expander>("PhysicalYardmasterDisclosure");
        PhysicalYardmasterTrip = scope?.Find<TextBlock>("PhysicalYardmasterTrip");
        PhysicalYardmasterAssignment = scope?.Find<TextBlock>("PhysicalYardmasterAssignment");
        PhysicalYardmasterStatus = scope?.Find<TextBlock>("PhysicalYardmasterStatus");
        ReleasePhysicalYardmaster = scope?.Find<Button>("ReleasePhysicalYardmaster");
        ClaimPhysicalYardmaster = scope?.Find<Button>("ClaimPhysicalYardmaster");
        PhysicalYardmasterTargetEditor = scope?.Find<Expander>("PhysicalYardmasterTargetEditor");
        ReloadPhysicalYardmasterTarget = scope?.Find<Button>("ReloadPhysicalYardmasterTarget");
        UsePhysicalYardmasterMakeup = scope?.Find<Button>("UsePhysicalYardmasterMakeup");
        LoadPhysicalYardmasterStock = scope?.Find<Button>("LoadPhysicalYardmasterStock");
        PhysicalYardmasterCars = scope?.Find<ListBox>("PhysicalYardmasterCars");
        RemovePhysicalYardmasterCar = scope?.Find<Button>("RemovePhysicalYardmasterCar");
        MovePhysicalYardmasterCarDown = scope?.Find<Button>("MovePhysicalYardmasterCarDown");
        MovePhysicalYardmasterCarUp = scope?.Find<Button>("MovePhysicalYardmasterCarUp");
        PhysicalYardmasterSearch = scope?.Find<TextBox>("PhysicalYardmasterSearch");
        SearchPhysicalYardmasterStock = scope?.Find<Button>("SearchPhysicalYardmasterStock");
        PhysicalYardmasterStock = scope?.Find<ListBox>("PhysicalYardmasterStock");
        AddPhysicalYardmasterCar = scope?.Find<Button>("AddPhysicalYardmasterCar");
        PhysicalYardmasterDestinationEditor = scope?.Find<Expander>("PhysicalYardmasterDestinationEditor");
        PhysicalYardmasterDestinationBlocking = scope?.Find<CheckBox>("PhysicalYardmasterDestinationBlocking");
        PhysicalYardmasterBuildSummary = scope?.Find<TextBlock>("PhysicalYardmasterBuildSummary");
        PhysicalYardmasterStops = scope?.Find<ListBox>("PhysicalYardmasterStops");
        ClearPhysicalYardmasterDestination = scope?.Find<Button>("ClearPhysicalYardmasterDestination");
        ArrangePhysicalYardmasterBlocks = scope?.Find<Button>("ArrangePhysicalYardmasterBlocks");
        AssignPhysicalYardmasterDestination = scope?.Find<Button>("AssignPhysicalYardmasterDestination");
        PhysicalYardmasterUnassigned = scope?.Find<ItemsControl>("PhysicalYardmasterUnassigned");
        PhysicalYardmasterInvalid = scope?.Find<ItemsControl>("PhysicalYardmasterInvalid");
        PhysicalYardmasterBlocks = scope?.Find<ItemsControl>("PhysicalYardmasterBlocks");
        PhysicalYardmasterLimits = scope?.Find<Expander>("PhysicalYardmasterLimits");
        PhysicalYardmasterMaximumCars = scope?.Find<NumericUpDown>("PhysicalYardmasterMaximumCars");
        PhysicalYardmasterMaximumLength = scope?.Find<NumericUpDown>("PhysicalYardmasterMaximumLength");
        PhysicalYardmasterMaximumWeightGrams = scope?.Find<NumericUpDown>("PhysicalYardmasterMaximumWeightGrams");
        PhysicalYardmasterAllowedCarTypes = scope?.Find<TextBox>("PhysicalYardmasterAllowedCarTypes");
        PhysicalYardmasterAllowedRoadNames = scope?.Find<TextBox>("PhysicalYardmasterAllowedRoadNames");
        PhysicalYardmasterLength = scope?.Find<NumericUpDown>("PhysicalYardmasterLength");
        PhysicalYardmasterConfirmed = scope?.Find<CheckBox>("PhysicalYardmasterConfirmed");
        PhysicalYardmasterNote = scope?.Find<TextBox>("PhysicalYardmasterNote");
        SavePhysicalYardmasterTarget = scope?.Find<Button>("SavePhysicalYardmasterTarget");
        PhysicalYardmasterInspectionDetails = scope?.Find<Expander>("PhysicalYardmasterInspectionDetails");
        PhysicalYardmasterInspectionReference = scope?.Find<TextBlock>("PhysicalYardmasterInspectionReference");
        PhysicalYardmasterInspectionEvidence = scope?.Find<TextBlock>("PhysicalYardmasterInspectionEvidence");
        ShowPhysicalYardmasterDiagram = scope?.Find<Button>("ShowPhysicalYardmasterDiagram");
        ShowPhysicalYardmasterSwitching = scope?.Find<Button>("ShowPhysicalYardmasterSwitching");
        ShowPhysicalYardmasterInspection = scope?.Find<Button>("ShowPhysicalYardmasterInspection");
        ShowPhysicalYardmasterEngineer = scope?.Find<Button>("ShowPhysicalYardmasterEngineer");
        AcceptPhysicalYardmaster = scope?.Find<Button>("AcceptPhysicalYardmaster");
        ReadyPhysicalYardmaster = scope?.Find<Button>("ReadyPhysicalYardmaster");
        PhysicalYardmasterHistory = scope?.Find<Expander>("PhysicalYardmasterHistory");
        PhysicalYardmasterMessage = scope?.Find<TextBlock>("PhysicalYardmasterMessage");
        PhysicalConductorDetails = scope?.Find<Expander>("PhysicalConductorDetails");
        PhysicalConductorCreate = scope?.Find<Button>("PhysicalConductorCreate");
        PhysicalConductorSummary = scope?.Find<TextBlock>("PhysicalConductorSummary");
        PhysicalClaimConductor = scope?.Find<Button>("PhysicalClaimConductor");
        PhysicalReleaseConductor = scope?.Find<Button>("PhysicalReleaseConductor");
        PhysicalCancelConductor = scope?.Find<Button>("PhysicalCancelConductor");
        PhysicalReviewConductorBriefing = scope?.Find<Button>("PhysicalReviewConductorBriefing");
        PhysicalConfirmConductorConsist = scope?.Find<Button>("PhysicalConfirmConductorConsist");
        PhysicalHoldConductor = scope?.Find<Button>("PhysicalHoldConductor");
        PhysicalReadyConductor = scope?.Find<Button>("PhysicalReadyConductor");
        PhysicalCompleteConductor = scope?.Find<Button>("PhysicalCompleteConductor");
        PhysicalOperationsMessage = scope?.Find<TextBlock>("PhysicalOperationsMessage");
    }

    private void ShowLiveDispatchSettings(object? sender, RoutedEventArgs e)
        => this.RevealAncestor<PhysicalDispatchView>("PhysicalDispatchDetails");

    private void FocusJobPreparation(object? sender, RoutedEventArgs e)
        => this.FindControl<ComboBox>("PhysicalEngineerChoice")?.BringIntoView();

    private void RevealCrewPaperwork(object? sender, RoutedEventArgs e)
    {
        Reveal("PhysicalConductorDetails");
        Reveal("PhysicalConductorFreightWork");
    }

    private async void PhysicalYardmasterDiagramRequested(object? sender, RoutedEventArgs e)
    {
        this.RevealAncestor<PhysicalInspectionView>(
            "PhysicalInspectionDisclosure");
        if (DataContext is UserAccountViewModel model)
            await model.ShowPhysicalYardmasterInspectionAsync();
    }
}
