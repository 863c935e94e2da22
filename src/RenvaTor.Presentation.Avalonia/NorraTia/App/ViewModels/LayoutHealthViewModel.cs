using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Whether the layout can move a train, and if not, the one thing to fix first.
///
/// The engine already knows every reason a train cannot move. This screen asks the engine and
/// then puts the answer into ordinary words.
/// </summary>
public sealed partial class LayoutHealthViewModel : PollingViewModelBase
{
    /// <summary>
    /// How often the LocoNet connection list is reread, rather than every poll. Connections
    /// rarely change, and the list is rebuilt only when it changed.
    /// </summary>
    private static readonly TimeSpan ConnectionsReread = TimeSpan.FromSeconds(10);

    private readonly ITrainMovementControl control;
    private readonly ILocoNetConnectionInventory inventory;
    private readonly ILogger? logger;
    private long revision;
    private DateTimeOffset connectionsReadAt;

    [ObservableProperty]
    private string? summary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? error;

    private static void DefaultDispatch(Action action)
    {
        // Runs inline on the UI thread so updates already there happen at once instead of being
        // queued behind other work.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Close the ask-the-LocoNet panel and stop the shared diagnosis stream on the way out, so
    /// neither keeps running behind a screen that is no longer shown.
    /// </summary>
    protected override void OnDeactivated()
    {
        // Both panels are closed on deactivation so a running inventory ask is invalidated and
        // cannot write back into a hidden screen.
        Diagnosis.Close();
        Inventory?.Close();
    }

    public LayoutHealthViewModel(
        ITrainMovementControl control,
        ILocoNetConnectionInventory? inventory = null,
        Action<Action>? dispatch = null,
        ILogger? logger = null)
        : base()
    {
        this.control = control ?? throw new ArgumentNullException(nameof(control));
        this.inventory = inventory ?? new UnavailableLocoNetConnectionInventory();
        this.logger = logger;
        LocoNetConnections = [];
        Trains = [];
        Slots = [];
        Roster = [];
        Inventory = new LocoNetInventoryPanelViewModel(inventory ?? new UnavailableLocoNetConnectionInventory(), dispatch);
        Diagnosis = new TrainMovementDiagnosisViewModel(control, logger);
    }

    /// <summary>
    /// The open LocoNet connections the Inventory panel can ask.
    /// </summary>
    public ObservableCollection<LocoNetInventoryConnection> LocoNetConnections { get; }

    /// <summary>
    /// Whether any LocoNet connection is open, so the Inventory section is shown at all.
    /// </summary>
    public bool HasLocoNetConnections
    {
        get { return LocoNetConnections.Count > 0; }
    }

    /// <summary>
    /// The panel that asks a LocoNet command station which devices and locomotive numbers are on it.
    /// </summary>
    public LocoNetInventoryPanelViewModel Inventory { get; }

    /// <summary>
    /// One row per train the engine diagnosed.
    /// </summary>
    public ObservableCollection<LayoutHealthRow> Trains { get; }

    /// <summary>
    /// What the engine reported about the command station's slots.
    /// </summary>
    public ObservableCollection<LayoutSlotNotice> Slots { get; }

    /// <summary>
    /// Whether there is any slot notice, so the section is hidden when there is none.
    /// </summary>
    public bool HasSlots => Slots.Count > 0;

    /// <summary>
    /// What the engine reported about the roster.
    /// </summary>
    public ObservableCollection<LayoutRosterNotice> Roster { get; }

    /// <summary>
    /// Whether there is any roster notice, so the section is hidden when there is none.
    /// </summary>
    public bool HasRoster => Roster.Count > 0;

    public TrainMovementDiagnosisViewModel Diagnosis { get; }

    /// <summary>
    /// Whether the page names a fault, so the error panel is shown only then.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    public LayoutMovementHealth? Health { get; private set; }

    protected override async Task RefreshCoreAsync()
    {
        // The connection list is refreshed first and on its own schedule, so a health read that
        // throws or is refused still leaves it current.
        await RefreshLocoNetConnectionsAsync();
        TrainMovementResult result;
        try
        {
            result = await control.ReadHealthAsync();
        }
        catch (Exception error)
        {
            logger?.LogWarning(error, "Layout health: the read threw.");
            Error = OperatorFailureText.Describe("Layout health could not be read", error);
            return;
        }

        if (!result.Success || result.Health is not { } health)
        {
            logger?.LogWarning("Layout health: the read was refused: {Reason}.", result.ErrorMessage);
            Error = TrainMovementRefusalText.Describe(result.ErrorMessage);
            return;
        }

        // The read succeeded, so any earlier fault text is cleared even when the revision below
        // turns out unchanged.
        Error = null;
        // An unchanged revision means nothing moved since the last rebuild, so the lists are left
        // alone and the rows do not flicker. The revision starts at zero, so a first health whose
        // revision is zero is never shown.
        if (health.Revision == revision)
        {
            return;
        }
        revision = health.Revision;

        Health = health;
        Summary = health.Summary;

        Trains.Clear();
        foreach (var row in health.Trains.Select(train => new LayoutHealthRow(train)))
        {
            Trains.Add(row);
        }

        Slots.Clear();
        // A default ImmutableArray throws when enumerated, so an engine answer that never set
        // Slots is read as no notices.
        foreach (var notice in health.Slots.IsDefault
            ? ImmutableArray<LayoutSlotNotice>.Empty
            : health.Slots)
        {
            Slots.Add(notice);
        }

        // HasSlots is a computed property, and clearing and refilling the collection raises no
        // change for it, so the view is told here.
        OnPropertyChanged(nameof(HasSlots));

        Roster.Clear();
        // Same default guard as Slots: an unset Roster counts as empty rather than throwing.
        foreach (var notice in health.Roster.IsDefault
            ? ImmutableArray<LayoutRosterNotice>.Empty
            : health.Roster)
        {
            Roster.Add(notice);
        }

        OnPropertyChanged(nameof(HasRoster));
    }

    /// <summary>
    /// What LocoNet command stations the layout has open, reread at most every ConnectionsReread
    /// and rebuilt only on a change, so the panel neither asks every poll nor flickers.
    /// </summary>
    private async Task RefreshLocoNetConnectionsAsync()
    {
        // Throttles the inventory list to one read per ConnectionsReread. The stamp starts at its
        // default, so the first poll always reads.
        if (inventory is null || DateTimeOffset.UtcNow - connectionsReadAt < ConnectionsReread)
        {
            return;
        }
        // Stamped before the await, so a read that fails or runs long still waits the full
        // interval before the next try.
        connectionsReadAt = DateTimeOffset.UtcNow;

        IReadOnlyList<LocoNetInventoryConnection> connections;
        try
        {
            connections = await inventory.ListAsync();
        }
        catch (Exception error)
        {
            logger?.LogWarning(error, "Layout health: the LocoNet connections could not be read.");
            // A failed read is treated as no open connections, which hides the Inventory section
            // rather than showing a stale list.
            connections = [];
        }

        // SequenceEqual relies on LocoNetInventoryConnection equality; with equal contents in the
        // same order, the bound list is kept and the panel does not flicker.
        if (connections.SequenceEqual(LocoNetConnections))
        {
            return;
        }

        LocoNetConnections.Clear();
        foreach (var connection in connections)
        {
            LocoNetConnections.Add(connection);
        }
        OnPropertyChanged(nameof(HasLocoNetConnections));
    }

    /// <summary>
    /// Open the ask-the-LocoNet panel on a connection, starting at its confirmation.
    /// </summary>
    [RelayCommand]
    private void AskLocoNet(LocoNetInventoryConnection? connection)
    {
        // A null parameter from the view leaves the panel closed.
        if (connection is not null)
        {
            Inventory?.Open(connection);
        }
    }

    [RelayCommand]
    private Task Why(LayoutHealthRow? row)
    {
        // A null row, which a binding can pass, does nothing and returns a finished task.
        return row is null ? Task.CompletedTask : Diagnosis.OpenAsync(row.TrainId, row.TrainName);
    }
}
