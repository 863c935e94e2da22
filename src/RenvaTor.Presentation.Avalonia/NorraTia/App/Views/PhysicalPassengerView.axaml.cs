using System.CodeDom.Compiler;
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalPassengerView : UserControl
{
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalPassengerWork;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerSummary;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerStopStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerPlanReason;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalMixedConductorSummary;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerSwitchingStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalPassengerEditor;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerUnit;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal NumericUpDown PhysicalPassengerSeats;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ListBox PhysicalPassengerCapacityRows;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBox PhysicalPassengerName;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal NumericUpDown PhysicalPassengerCount;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerBoardStop;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerAlightStop;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ListBox PhysicalPassengerDraftGroups;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerDraftStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalPassengerManifest;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerSavedCapacity;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerManifestLines;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerClearedStops;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerReceipts;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerGroup;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerSelectedGroupStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalPassengerAllocationDetails;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerAllocationParty;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerAllocationCoach;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal NumericUpDown PhysicalPassengerAllocationCount;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ListBox PhysicalPassengerAllocationRows;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerAllocationStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerSelectedLocation;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalPassengerLocations;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerLocationSummary;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerCoachLocationLines;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalPassengerParkedCut;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerParkedServiceStatus;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalPassengerParkedCoachLines;
    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalPassengerMessage;
    internal Button SecurePhysicalPassengerPlatform;
    internal Button AddPhysicalPassengerCapacity;
    internal Button RemovePhysicalPassengerCapacity;
    internal Button AddPhysicalPassengerGroup;
    internal Button RemovePhysicalPassengerGroup;
    internal Button ReloadPhysicalPassengerPlan;
    internal Button SavePhysicalPassengerPlan;
    internal Button AddPhysicalPassengerAllocation;
    internal Button RemovePhysicalPassengerAllocation;
    internal Button SavePhysicalPassengerAllocation;
    internal Button SecurePhysicalPassengerParkedCoaches;
    internal Button AlightPhysicalPassengerGroup;
    internal Button BoardPhysicalPassengerGroup;
    internal Button ClearPhysicalPassengerPlatform;

    public PhysicalPassengerView()
    {
        InitializeComponent();
    }

    [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Build();
        }

        INameScope? nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope((Avalonia.LogicalTree.ILogical)this);
        PhysicalPassengerWork = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Expander>(nameScope, "PhysicalPassengerWork") : null;
        PhysicalPassengerSummary = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerSummary") : null;
        PhysicalPassengerStopStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerStopStatus") : null;
        PhysicalPassengerPlanReason = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerPlanReason") : null;
        PhysicalMixedConductorSummary = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalMixedConductorSummary") : null;
        PhysicalPassengerSwitchingStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerSwitchingStatus") : null;
        SecurePhysicalPassengerPlatform = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "SecurePhysicalPassengerPlatform") : null;
        PhysicalPassengerEditor = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Expander>(nameScope, "PhysicalPassengerEditor") : null;
        PhysicalPassengerUnit = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerUnit") : null;
        PhysicalPassengerSeats = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<NumericUpDown>(nameScope, "PhysicalPassengerSeats") : null;
        AddPhysicalPassengerCapacity = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "AddPhysicalPassengerCapacity") : null;
        PhysicalPassengerCapacityRows = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ListBox>(nameScope, "PhysicalPassengerCapacityRows") : null;
        RemovePhysicalPassengerCapacity = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "RemovePhysicalPassengerCapacity") : null;
        PhysicalPassengerName = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBox>(nameScope, "PhysicalPassengerName") : null;
        PhysicalPassengerCount = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<NumericUpDown>(nameScope, "PhysicalPassengerCount") : null;
        PhysicalPassengerBoardStop = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerBoardStop") : null;
        PhysicalPassengerAlightStop = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerAlightStop") : null;
        AddPhysicalPassengerGroup = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "AddPhysicalPassengerGroup") : null;
        PhysicalPassengerDraftGroups = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ListBox>(nameScope, "PhysicalPassengerDraftGroups") : null;
        PhysicalPassengerDraftStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerDraftStatus") : null;
        RemovePhysicalPassengerGroup = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "RemovePhysicalPassengerGroup") : null;
        ReloadPhysicalPassengerPlan = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "ReloadPhysicalPassengerPlan") : null;
        SavePhysicalPassengerPlan = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "SavePhysicalPassengerPlan") : null;
        PhysicalPassengerManifest = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Expander>(nameScope, "PhysicalPassengerManifest") : null;
        PhysicalPassengerSavedCapacity = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerSavedCapacity") : null;
        PhysicalPassengerManifestLines = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerManifestLines") : null;
        PhysicalPassengerClearedStops = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerClearedStops") : null;
        PhysicalPassengerReceipts = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerReceipts") : null;
        PhysicalPassengerGroup = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerGroup") : null;
        PhysicalPassengerSelectedGroupStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerSelectedGroupStatus") : null;
        PhysicalPassengerAllocationDetails = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Expander>(nameScope, "PhysicalPassengerAllocationDetails") : null;
        PhysicalPassengerAllocationParty = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerAllocationParty") : null;
        PhysicalPassengerAllocationCoach = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerAllocationCoach") : null;
        PhysicalPassengerAllocationCount = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<NumericUpDown>(nameScope, "PhysicalPassengerAllocationCount") : null;
        AddPhysicalPassengerAllocation = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "AddPhysicalPassengerAllocation") : null;
        PhysicalPassengerAllocationRows = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ListBox>(nameScope, "PhysicalPassengerAllocationRows") : null;
        PhysicalPassengerAllocationStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerAllocationStatus") : null;
        RemovePhysicalPassengerAllocation = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "RemovePhysicalPassengerAllocation") : null;
        SavePhysicalPassengerAllocation = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "SavePhysicalPassengerAllocation") : null;
        PhysicalPassengerSelectedLocation = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerSelectedLocation") : null;
        PhysicalPassengerLocations = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Expander>(nameScope, "PhysicalPassengerLocations") : null;
        PhysicalPassengerLocationSummary = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerLocationSummary") : null;
        PhysicalPassengerCoachLocationLines = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerCoachLocationLines") : null;
        PhysicalPassengerParkedCut = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ComboBox>(nameScope, "PhysicalPassengerParkedCut") : null;
        PhysicalPassengerParkedServiceStatus = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerParkedServiceStatus") : null;
        PhysicalPassengerParkedCoachLines = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<ItemsControl>(nameScope, "PhysicalPassengerParkedCoachLines") : null;
        SecurePhysicalPassengerParkedCoaches = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "SecurePhysicalPassengerParkedCoaches") : null;
        AlightPhysicalPassengerGroup = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "AlightPhysicalPassengerGroup") : null;
        BoardPhysicalPassengerGroup = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "BoardPhysicalPassengerGroup") : null;
        ClearPhysicalPassengerPlatform = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<Button>(nameScope, "ClearPhysicalPassengerPlatform") : null;
        PhysicalPassengerMessage = (object)nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<TextBlock>(nameScope, "PhysicalPassengerMessage") : null;
    }
}
