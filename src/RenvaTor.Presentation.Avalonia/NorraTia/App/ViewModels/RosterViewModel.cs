/*
 * Reads the layout's rolling stock from the roster catalog into Items and sums up the outcome in
 * Status. The first load starts in the constructor, and Refresh runs the same load again. A failed
 * read only logs and changes Status, so Items is replaced only after a successful read.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The Fleet Roster: the layout's rolling stock, one line each, read from the roster catalog.
/// </summary>
public sealed partial class RosterViewModel : ViewModelBase
{
    /// <summary>
    /// Null means offline: every load then only sets Status and never touches Items.
    /// </summary>
    private readonly IRosterCatalog? _catalog;
    private readonly ILogger<RosterViewModel>? _logger;

    [ObservableProperty] private string _status = "Loading the fleet roster…";

    public RosterViewModel(IRosterCatalog? catalog, ILogger<RosterViewModel>? logger = null)
    {
        _catalog = catalog;
        _logger = logger;
        // Loading starts in the constructor; Ready lets callers await the first load.
        Ready = LoadAsync();
    }

    public ObservableCollection<RosterItem> Items { get; } = new();

    public Task Ready { get; }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        if (_catalog is null)
        {
            Status = "The fleet roster is unavailable offline.";
            return;
        }

        IReadOnlyList<RosterItem> fleet;
        try
        {
            fleet = await _catalog.ListRollingStockAsync();
        }
        catch (Exception exception)
        {
            // A failed read keeps the lines already shown.
            _logger?.LogError(exception, "Fleet roster load failed. Refusal detail: {Detail}",
                (exception as NativeCatalogUnavailableException)?.Detail ?? "none");
            Status = "The fleet roster could not be read from your railroad. Use Refresh to try again.";
            return;
        }

        // Clearing happens after the await succeeds, so a refresh replaces the list instead of
        // appending to it.
        Items.Clear();
        foreach (var item in fleet)
            Items.Add(item);
        var truncation = _catalog.LastRollingStockTruncation;
        // The no-layout check wins over the count. For example, three items with no truncation
        // give "3 item(s) on the roster."
        Status = _catalog.LastLayoutScope == RosterLayoutScope.NoLayoutOpen
            ? "No layout is open. Open a layout to see its rolling stock."
            : Items.Count == 0
            ? "No rolling stock yet."
            : $"{Items.Count} item(s) on the roster." + (truncation is null ? string.Empty : " " + truncation.Description);
    }
}
