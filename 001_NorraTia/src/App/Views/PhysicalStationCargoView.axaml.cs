using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class PhysicalStationCargoView : UserControl
{
    /// <summary>
    /// These fields are filled by name lookup in InitializeComponent, so each string there must
    /// match an x:Name in the XAML. A name the XAML lacks leaves its field null.
    /// </summary>
    internal Expander PhysicalStationCargoDisclosure;
    internal TextBlock PhysicalStationCargoSummary;
    internal TextBlock PhysicalStationCargoAssignment;
    internal ItemsControl PhysicalServiceEquipmentLocations;
    internal Expander PhysicalStationCargoCapacityEditor;
    internal ComboBox PhysicalStationCargoCapacityUnit;
    internal NumericUpDown PhysicalStationCargoMaximumPieces;
    internal ComboBox PhysicalStationCargoCapacityRows;
    internal Expander PhysicalStationCargoConsignmentEditor;
    internal ComboBox PhysicalStationCargoKind;
    internal ComboBox PhysicalStationCargoUnitLabel;
    internal TextBox PhysicalStationCargoReference;
    internal TextBox PhysicalStationCargoSender;
    internal TextBox PhysicalStationCargoRecipient;
    internal TextBox PhysicalStationCargoDescription;
    internal NumericUpDown PhysicalStationCargoPieces;
    internal ComboBox PhysicalStationCargoOrigin;
    internal ComboBox PhysicalStationCargoDestination;
    internal ComboBox PhysicalStationCargoDraftRow;
    internal ComboBox PhysicalStationCargoItem;
    internal TextBlock PhysicalStationCargoItemDetail;
    internal ComboBox PhysicalStationCargoUnit;
    internal TextBlock PhysicalStationCargoUnitStatus;
    internal NumericUpDown PhysicalStationCargoHandledPieces;
    internal TextBox PhysicalStationCargoEvidence;
    internal TextBox PhysicalStationCargoPresentedReference;
    internal TextBox PhysicalStationCargoPresentedRecipient;
    internal Expander PhysicalServiceEquipmentDisclosure;
    internal ComboBox PhysicalServiceCut;
    internal TextBlock PhysicalServiceCutStatus;
    internal Expander PhysicalStationCargoHistory;
    internal TextBlock PhysicalStationCargoMessage;

    public PhysicalStationCargoView()
    {
        // XAML must load before the lookups run. Otherwise every lookup finds nothing and each
        // field stays null.
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false skips loading but still repeats every lookup. Use it only once content already
    /// exists, such as after an earlier load.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        PhysicalStationCargoDisclosure = this.Find<Expander>("PhysicalStationCargoDisclosure");
        PhysicalStationCargoSummary = this.Find<TextBlock>("PhysicalStationCargoSummary");
        PhysicalStationCargoAssignment = this.Find<TextBlock>("PhysicalStationCargoAssignment");
        PhysicalServiceEquipmentLocations = this.Find<ItemsControl>("PhysicalServiceEquipmentLocations");
        PhysicalStationCargoCapacityEditor = this.Find<Expander>("PhysicalStationCargoCapacityEditor");
        PhysicalStationCargoCapacityUnit = this.Find<ComboBox>("PhysicalStationCargoCapacityUnit");
        PhysicalStationCargoMaximumPieces = this.Find<NumericUpDown>("PhysicalStationCargoMaximumPieces");
        RemovePhysicalStationCargoCapacity = this.Find<Button>("RemovePhysicalStationCargoCapacity");
        AddPhysicalStationCargoCapacity = this.Find<Button>("AddPhysicalStationCargoCapacity");
        PhysicalStationCargoCapacityRows = this.Find<ComboBox>("PhysicalStationCargoCapacityRows");
        PhysicalStationCargoConsignmentEditor = this.Find<Expander>("PhysicalStationCargoConsignmentEditor");
        PhysicalStationCargoKind = this.Find<ComboBox>("PhysicalStationCargoKind");
        PhysicalStationCargoUnitLabel = this.Find<ComboBox>("PhysicalStationCargoUnitLabel");
        PhysicalStationCargoReference = this.Find<TextBox>("PhysicalStationCargoReference");
        PhysicalStationCargoSender = this.Find<TextBox>("PhysicalStationCargoSender");
        PhysicalStationCargoRecipient = this.Find<TextBox>("PhysicalStationCargoRecipient");
        PhysicalStationCargoDescription = this.Find<TextBox>("PhysicalStationCargoDescription");
        PhysicalStationCargoPieces = this.Find<NumericUpDown>("PhysicalStationCargoPieces");
        PhysicalStationCargoOrigin = this.Find<ComboBox>("PhysicalStationCargoOrigin");
        PhysicalStationCargoDestination = this.Find<ComboBox>("PhysicalStationCargoDestination");
        RemovePhysicalStationCargoConsignment = this.Find<Button>("RemovePhysicalStationCargoConsignment");
        AddPhysicalStationCargoConsignment = this.Find<Button>("AddPhysicalStationCargoConsignment");
        PhysicalStationCargoDraftRow = this.Find<ComboBox>("PhysicalStationCargoDraftRow");
        CreatePhysicalStationCargoWork = this.Find<Button>("CreatePhysicalStationCargoWork");
        ReleasePhysicalStationCargoWork = this.Find<Button>("ReleasePhysicalStationCargoWork");
        ClaimPhysicalStationCargoWork = this.Find<Button>("ClaimPhysicalStationCargoWork");
        PhysicalStationCargoItem = this.Find<ComboBox>("PhysicalStationCargoItem");
        PhysicalStationCargoItemDetail = this.Find<TextBlock>("PhysicalStationCargoItemDetail");
        PhysicalStationCargoUnit = this.Find<ComboBox>("PhysicalStationCargoUnit");
        PhysicalStationCargoUnitStatus = this.Find<TextBlock>("PhysicalStationCargoUnitStatus");
        PhysicalStationCargoHandledPieces = this.Find<NumericUpDown>("PhysicalStationCargoHandledPieces");
        PhysicalStationCargoEvidence = this.Find<TextBox>("PhysicalStationCargoEvidence");
        PhysicalStationCargoPresentedReference = this.Find<TextBox>("PhysicalStationCargoPresentedReference");
        PhysicalStationCargoPresentedRecipient = this.Find<TextBox>("PhysicalStationCargoPresentedRecipient");
        ReceivePhysicalStationCargo = this.Find<Button>("ReceivePhysicalStationCargo");
        TagPhysicalStationCargo = this.Find<Button>("TagPhysicalStationCargo");
        BeginPhysicalStationCargoHandling = this.Find<Button>("BeginPhysicalStationCargoHandling");
        LoadPhysicalStationCargo = this.Find<Button>("LoadPhysicalStationCargo");
        UnloadPhysicalStationCargo = this.Find<Button>("UnloadPhysicalStationCargo");
        SecurePhysicalStationCargo = this.Find<Button>("SecurePhysicalStationCargo");
        HandoffPhysicalStationCargo = this.Find<Button>("HandoffPhysicalStationCargo");
        PhysicalServiceEquipmentDisclosure = this.Find<Expander>("PhysicalServiceEquipmentDisclosure");
        PhysicalServiceCut = this.Find<ComboBox>("PhysicalServiceCut");
        PhysicalServiceCutStatus = this.Find<TextBlock>("PhysicalServiceCutStatus");
        SecurePhysicalServiceCut = this.Find<Button>("SecurePhysicalServiceCut");
        PhysicalStationCargoHistory = this.Find<Expander>("PhysicalStationCargoHistory");
        PhysicalStationCargoMessage = this.Find<TextBlock>("PhysicalStationCargoMessage");
    }
}
