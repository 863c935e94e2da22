/*
 * Backs the freight panel with the expand flag, the operator's confirmation, the three text fields
 * of the set-out and pick-up form, the standing cuts and cars of the last freight answer, and the
 * toggled set of cars to pick up. Every setter that changes a value that feeds a can-execute check
 * re-raises the freight notices, so the commands re-check their conditions. The set-out, pick-up
 * and coupling commands are created on first read, and each runs BeginPhysicalFreightAsync with
 * its own path. NotifyPhysicalFreightViewState raises the view's properties and then asks all
 * three commands to re-check.
 */
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalFreightView reads of the control train's freight: the standing cuts of the freight
/// answer the backend reported (physicalFreight), the set-out and pick-up form, and the set-out,
/// pick-up and coupling requests sent through BeginPhysicalFreightAsync (FreightRequestScope, .CommandScopes).
/// </summary>
public sealed partial class UserAccountViewModel
{
    public bool PhysicalFreightIsExpanded
    {
        get => physicalFreightExpanded;
        // No command depends on the expand flag, so only its own change notice is raised.
        set => SetProperty(ref physicalFreightExpanded, value);
    }

    public bool PhysicalFreightConfirmed
    {
        get => physicalFreightConfirmed;
        // The confirmation is one of the conditions of MaySetoutPhysicalFreight, so a real change
        // re-raises the freight state and the set-out command re-checks.
        set { if (SetProperty(ref physicalFreightConfirmed, value)) NotifyPhysicalFreightState(); }
    }

    public string PhysicalFreightSetoutCount
    {
        get => physicalFreightSetoutCount;
        // A null from the view is stored as "". The text is parsed only in the set-out check, so
        // "0", "-2" or "abc" keep set-out disabled, while "3" enables it.
        set { if (SetProperty(ref physicalFreightSetoutCount, value ?? "")) NotifyPhysicalFreightState(); }
    }

    public string PhysicalFreightSetoutLength
    {
        get => physicalFreightSetoutLength;
        set { if (SetProperty(ref physicalFreightSetoutLength, value ?? "")) NotifyPhysicalFreightState(); }
    }

    public string PhysicalFreightPickupLength
    {
        get => physicalFreightPickupLength;
        // The pick-up length is only stored and announced here.
        set { if (SetProperty(ref physicalFreightPickupLength, value ?? "")) NotifyPhysicalFreightState(); }
    }

    /// <summary>The cuts standing with no engine that the freight answer reported.</summary>
    public ImmutableArray<SimulationFreightCut> PhysicalFreightCuts =>
        physicalFreight is { Freight.Cuts.IsDefault: false } freight ? freight.Freight.Cuts : ImmutableArray<SimulationFreightCut>.Empty;

    /// <summary>The cars of the chosen cut; choosing one adds it to the cars picked up, or takes it out again.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalFreightCarChoices => physicalFreightCut is { Cars.IsDefault: false } cut
        ? [.. cut.Cars.Select(static car => new SimulationInspectionChoice(car.RollingStockId, SimulationSessionViewModel.EquipmentTitle(car)))]
        : ImmutableArray<SimulationInspectionChoice>.Empty;

    public SimulationInspectionChoice? PhysicalFreightPickupCar
    {
        // The getter always reads null, so the binding never holds a selected car. Each set
        // therefore arrives as a fresh value and toggles that car.
        get => null;
        set
        {
            if (value is null)
            {
                return;
            }
            // Toggles membership. Choosing car A once adds its id, and choosing A again removes
            // it.
            physicalFreightPickupCarIds = physicalFreightPickupCarIds.Contains(value.Id)
                ? physicalFreightPickupCarIds.Remove(value.Id)
                : physicalFreightPickupCarIds.Add(value.Id);
            NotifyPhysicalFreightState();
        }
    }

    public ImmutableArray<string> PhysicalFreightPickupCarLines => [.. PhysicalFreightPickupCars().Select(SimulationSessionViewModel.EquipmentTitle)];

    /// <summary>
    /// The `field ??=` form builds the command on the first read and returns that same instance
    /// afterwards.
    /// </summary>
    public IAsyncRelayCommand SetoutPhysicalFreightCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalFreightAsync("/api/v1/organization-files/physical-freight/setout"), () => MaySetoutPhysicalFreight);

    public IAsyncRelayCommand PickupPhysicalFreightCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalFreightAsync("/api/v1/organization-files/physical-freight/pickup"), () => MayPickupPhysicalFreight);

    public IAsyncRelayCommand BeginPhysicalFreightCouplingCommand => field ??= new AsyncRelayCommand(
        () => BeginPhysicalFreightAsync("/api/v1/organization-files/physical-freight/begin-coupling"), () => MayBeginPhysicalFreightCoupling);

    private void NotifyPhysicalFreightViewState()
    {
        // The view properties are derived from physicalFreight and the form fields, so all of them
        // are raised together after any change.
        foreach (string property in new[]
                 {
                     nameof(PhysicalFreightCuts), nameof(PhysicalFreightCut), nameof(PhysicalFreightCarChoices), nameof(PhysicalFreightPickupCarLines),
                     nameof(PhysicalFreightConfirmed),
                 })
        {
            OnPropertyChanged(property);
        }
        // Reading these properties creates the commands if they do not exist yet, so no null check
        // is needed here.
        SetoutPhysicalFreightCommand.NotifyCanExecuteChanged();
        PickupPhysicalFreightCommand.NotifyCanExecuteChanged();
        BeginPhysicalFreightCouplingCommand.NotifyCanExecuteChanged();
    }
}
