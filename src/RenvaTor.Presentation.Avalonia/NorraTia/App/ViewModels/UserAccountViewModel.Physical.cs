/*
 * Holds the bindable state for physical dispatch: manual switch evidence and history,
 * owner-assigned points and signals with their selection and status text, hosted-phone turnout
 * grants, and a train formation editor with stock search and paging. Every stored property raises
 * change notification through SetProperty or OnPropertyChanged, and most lists and status texts
 * have private setters, so only code in this class fills them. The command properties start as
 * null! and must be assigned before a binding invokes them. Changing the formation train, the
 * search text or the selected stock also calls NotifyPhysicalFormationCommands or
 * UpdatePhysicalFormationBounds.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Starts with a fixed phrase rather than empty text; the user may overwrite it through the
    /// public setter.
    /// </summary>
    public string PhysicalManualEvidence { get => field; set => SetProperty(ref field, value); } = "client-confirmed point indication";

    public IAsyncRelayCommand ReportPhysicalSwitchCommand { get => field; set => field = value; } = null!;

    public ImmutableArray<string> PhysicalManualHistory { get => field; private set => SetProperty(ref field, value); } = [];

    public ImmutableArray<PhysicalDispatchTurnout?> PhysicalPoints { get => field; private set => SetProperty(ref field, value); } = [];

    public PhysicalDispatchTurnout? PhysicalPoint
    {
        get => field;
        // Equality looks only at TurnoutId, PowerSource and RequiredLockoutWorkstationId, so
        // assigning a refreshed record that matches on those three keeps the old instance and
        // raises no notification, even if its other fields differ. Two nulls also count as equal.
        set => SetProperty(ref field, value, EqualityComparer<PhysicalDispatchTurnout?>.Create(static (current, candidate) =>
            current?.TurnoutId == candidate?.TurnoutId
            && current?.PowerSource == candidate?.PowerSource
            && current?.RequiredLockoutWorkstationId == candidate?.RequiredLockoutWorkstationId));
    }

    public string PhysicalPointStatus { get => field; private set => SetProperty(ref field, value); } = "No owner-assigned point endpoints";

    public bool HasPhysicalPoweredPoint { get => field; private set => SetProperty(ref field, value); }

    public IAsyncRelayCommand SetPhysicalPointNormalCommand { get => field; set => field = value; } = null!;

    public IAsyncRelayCommand SetPhysicalPointReverseCommand { get => field; set => field = value; } = null!;

    /// <summary>
    /// Computed on each read with no backing field, so it raises no change notification of its own.
    /// A null entry counts as not held, because null == true is false.
    /// </summary>
    public bool HasPhysicalHeldPoint
        => PhysicalPoints.Any(static point => point?.SignalHoldRestorePoint == true);

    public ImmutableArray<PhysicalDispatchSignal?> PhysicalSignals { get => field; private set => SetProperty(ref field, value); } = [];

    public PhysicalDispatchSignal? PhysicalSignal
    {
        get => field;
        // Same rule as for points, keyed on Name instead of TurnoutId. A refreshed signal with an
        // equal Name, power source and lockout workstation leaves the earlier instance selected.
        set => SetProperty(ref field, value, EqualityComparer<PhysicalDispatchSignal?>.Create(static (current, candidate) =>
            current?.Name == candidate?.Name
            && current?.PowerSource == candidate?.PowerSource
            && current?.RequiredLockoutWorkstationId == candidate?.RequiredLockoutWorkstationId));
    }

    public string PhysicalSignalStatus { get => field; private set => SetProperty(ref field, value); } = "No owner-assigned signals";

    public IAsyncRelayCommand ReleasePhysicalSignalCommand { get => field; set => field = value; } = null!;

    public IAsyncRelayCommand HoldPhysicalSignalCommand { get => field; set => field = value; } = null!;

    public bool ShowPhysicalHostedTurnouts { get => field; private set => SetProperty(ref field, value); }

    /// <summary>
    /// Unlike ShowPhysicalHostedTurnouts, this flag has a public setter, so the view can open or
    /// close the section while the class decides whether it is shown.
    /// </summary>
    public bool IsPhysicalHostedTurnoutsExpanded { get => field; set => SetProperty(ref field, value); }

    public ImmutableArray<HostedPhoneChoice?> PhysicalHostedPhones { get => field; private set => SetProperty(ref field, value); } = [];

    public HostedPhoneChoice? PhysicalHostedPhone { get => field; set => SetProperty(ref field, value); }

    public string PhysicalHostedPhoneStatus { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public ImmutableArray<HostedTurnoutChoice> PhysicalHostedTurnoutChoices { get => field; private set => SetProperty(ref field, value); } = [];

    public IAsyncRelayCommand RefreshPhysicalHostedTurnoutsCommand { get => field; set => field = value; } = null!;

    public IAsyncRelayCommand RevokePhysicalHostedTurnoutsCommand { get => field; set => field = value; } = null!;

    public IAsyncRelayCommand GrantPhysicalHostedTurnoutsCommand { get => field; set => field = value; } = null!;

    public string PhysicalHostedTurnoutMessage { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public string PhysicalDispatchMessage { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public bool ShowPhysicalFormation { get => field; private set => SetProperty(ref field, value); }

    public bool IsPhysicalFormationExpanded { get => field; set => SetProperty(ref field, value); }

    public string PhysicalFormationStatus { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public ImmutableArray<PhysicalStartupTrain?> PhysicalTrains { get => field; private set => SetProperty(ref field, value); } = [];

    public PhysicalStartupTrain? PhysicalFormationTrain
    {
        get => field;
        set
        {
            // Matches by Name only. Replacing a train with another instance of the same name, or
            // null with null, returns here without storing the new value or notifying.
            if (field?.Name == value?.Name)
            {
                return;
            }

            field = value;
            OnPropertyChanged();
            // Runs after the change notification, so the formation commands re-evaluate against
            // the newly stored train.
            NotifyPhysicalFormationCommands();
        }
    }

    public bool CanSelectPhysicalFormationTrain { get => field; private set => SetProperty(ref field, value); }

    public string PhysicalFormationPower { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public string PhysicalFormationSavedLength { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    public IAsyncRelayCommand RefreshPhysicalFormationCommand { get => field; set => field = value; } = null!;

    public IRelayCommand DiscardPhysicalFormationCommand { get => field; set => field = value; } = null!;

    public string PhysicalFormationSearch
    {
        get => field;
        set
        {
            // Null is treated as empty text, so the getter never returns null and assigning null
            // while the search is empty changes nothing.
            if (field == (value ?? string.Empty))
            {
                return;
            }

            field = value ?? string.Empty;
            OnPropertyChanged();
            // Runs only after an actual change, once the new text is stored and announced.
            UpdatePhysicalFormationBounds();
        }
    } = string.Empty;

    public ImmutableArray<SimulationFormationStock?> PhysicalFormationStock { get => field; private set => SetProperty(ref field, value); } = [];

    public SimulationFormationStock? SelectedPhysicalFormationStock
    {
        get => field;
        set
        {
            // SetProperty returns true only when the value differs under default equality, so an
            // unchanged selection does not re-evaluate the commands.
            if (SetProperty(ref field, value))
            {
                NotifyPhysicalFormationCommands();
            }
        }
    }

    /// <summary>
    /// Starts at "1 / 1", in the current-page / page-count form, until the formation stock is
    /// loaded.
    /// </summary>
    public string PhysicalFormationPage { get => field; private set => SetProperty(ref field, value); } = "1 / 1";

    public IAsyncRelayCommand PreviousPhysicalFormationPageCommand { get => field; set => field = value; } = null!;

    public IAsyncRelayCommand NextPhysicalFormationPageCommand { get => field; set => field = value; } = null!;
}
