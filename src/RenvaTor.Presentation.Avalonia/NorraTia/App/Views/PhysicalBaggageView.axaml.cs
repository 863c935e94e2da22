using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class PhysicalBaggageView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalBaggageDisclosure;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalBaggageSummary;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalBaggageAssignment;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalBaggageCapacityEditor;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalBaggageCapacityUnit;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal NumericUpDown PhysicalBaggageMaximumPieces;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ListBox PhysicalBaggageCapacityRows;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ItemsControl PhysicalBaggageLocations;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalBaggageCheckEditor;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalBaggageTicket;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBox PhysicalBaggageCheckNumber;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal NumericUpDown PhysicalBaggagePieces;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBox PhysicalBaggageDescription;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalBaggageCheck;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalBaggageCheckDetail;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal ComboBox PhysicalBaggageUnit;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalBaggageUnitStatus;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBox PhysicalBaggageEvidence;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBox PhysicalBaggagePresentedCheckNumber;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal Expander PhysicalBaggageHistory;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal TextBlock PhysicalBaggageMessage;
    internal Button AddPhysicalBaggageCapacity;
    internal Button RemovePhysicalBaggageCapacity;
    internal Button CreatePhysicalBaggageWork;
    internal Button IssuePhysicalBaggageCheck;
    internal Button ReleasePhysicalBaggageWork;
    internal Button ClaimPhysicalBaggageWork;
    internal Button ReceivePhysicalBaggage;
    internal Button TagPhysicalBaggage;
    internal Button BeginPhysicalBaggageHandling;
    internal Button LoadPhysicalBaggage;
    internal Button UnloadPhysicalBaggage;
    internal Button SecurePhysicalBaggage;
    internal Button DeliverPhysicalBaggage;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            PopulateLayout(this);
        }

        var nameScope = this.FindNameScope();
        PhysicalBaggageDisclosure = nameScope?.Find<Expander>("PhysicalBaggageDisclosure");
        PhysicalBaggageSummary = nameScope?.Find<TextBlock>("PhysicalBaggageSummary");
        PhysicalBaggageAssignment = nameScope?.Find<TextBlock>("PhysicalBaggageAssignment");
        PhysicalBaggageCapacityEditor = nameScope?.Find<Expander>("PhysicalBaggageCapacityEditor");
        PhysicalBaggageCapacityUnit = nameScope?.Find<ComboBox>("PhysicalBaggageCapacityUnit");
        PhysicalBaggageMaximumPieces = nameScope?.Find<NumericUpDown>("PhysicalBaggageMaximumPieces");
        AddPhysicalBaggageCapacity = nameScope?.Find<Button>("AddPhysicalBaggageCapacity");
        PhysicalBaggageCapacityRows = nameScope?.Find<ListBox>("PhysicalBaggageCapacityRows");
        RemovePhysicalBaggageCapacity = nameScope?.Find<Button>("RemovePhysicalBaggageCapacity");
        CreatePhysicalBaggageWork = nameScope?.Find<Button>("CreatePhysicalBaggageWork");
        PhysicalBaggageLocations = nameScope?.Find<ItemsControl>("PhysicalBaggageLocations");
        PhysicalBaggageCheckEditor = nameScope?.Find<Expander>("PhysicalBaggageCheckEditor");
        PhysicalBaggageTicket = nameScope?.Find<ComboBox>("PhysicalBaggageTicket");
        PhysicalBaggageCheckNumber = nameScope?.Find<TextBox>("PhysicalBaggageCheckNumber");
        PhysicalBaggagePieces = nameScope?.Find<NumericUpDown>("PhysicalBaggagePieces");
        PhysicalBaggageDescription = nameScope?.Find<TextBox>("PhysicalBaggageDescription");
        IssuePhysicalBaggageCheck = nameScope?.Find<Button>("IssuePhysicalBaggageCheck");
        ReleasePhysicalBaggageWork = nameScope?.Find<Button>("ReleasePhysicalBaggageWork");
        ClaimPhysicalBaggageWork = nameScope?.Find<Button>("ClaimPhysicalBaggageWork");
        PhysicalBaggageCheck = nameScope?.Find<ComboBox>("PhysicalBaggageCheck");
        PhysicalBaggageCheckDetail = nameScope?.Find<TextBlock>("PhysicalBaggageCheckDetail");
        PhysicalBaggageUnit = nameScope?.Find<ComboBox>("PhysicalBaggageUnit");
        PhysicalBaggageUnitStatus = nameScope?.Find<TextBlock>("PhysicalBaggageUnitStatus");
        PhysicalBaggageEvidence = nameScope?.Find<TextBox>("PhysicalBaggageEvidence");
        PhysicalBaggagePresentedCheckNumber = nameScope?.Find<TextBox>("PhysicalBaggagePresentedCheckNumber");
        ReceivePhysicalBaggage = nameScope?.Find<Button>("ReceivePhysicalBaggage");
        TagPhysicalBaggage = nameScope?.Find<Button>("TagPhysicalBaggage");
        BeginPhysicalBaggageHandling = nameScope?.Find<Button>("BeginPhysicalBaggageHandling");
        LoadPhysicalBaggage = nameScope?.Find<Button>("LoadPhysicalBaggage");
        UnloadPhysicalBaggage = nameScope?.Find<Button>("UnloadPhysicalBaggage");
        SecurePhysicalBaggage = nameScope?.Find<Button>("SecurePhysicalBaggage");
        DeliverPhysicalBaggage = nameScope?.Find<Button>("DeliverPhysicalBaggage");
        PhysicalBaggageHistory = nameScope?.Find<Expander>("PhysicalBaggageHistory");
        PhysicalBaggageMessage = nameScope?.Find<TextBlock>("PhysicalBaggageMessage");
    }
}
