/*
 * Loads the rolling-stock fleet from a roster catalog, derives summary counts, and sorts the items
 * into display groups. The constructor starts the load at once and exposes it as Ready, and
 * Refresh runs the same load again. A successful read replaces the cached items, recomputes the
 * counts and groups, then builds the status text. A failed read keeps the previous items and
 * records an unavailable outcome. Changing the grouping choice regroups the cached items without
 * reading the catalog again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class InventoryViewModel : ViewModelBase
{
    /// <summary>
    /// These strings are both the labels offered in GroupByOptions and the keys matched in
    /// ComputeGroups; the lower-cased selection also appears in the status text.
    /// </summary>
    public const string ByType = "Type";
    public const string ByScale = "Scale";
    public const string ByRoad = "Road Name";
    public const string ByDecoder = "Decoder";

    private readonly IRosterCatalog? _catalog;
    private readonly ILogger<InventoryViewModel>? _logger;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasItems))] private int _totalCount;
    [ObservableProperty] private int _dccCount;
    [ObservableProperty] private int _decoderCount;
    [ObservableProperty] private int _photoCount;
    [ObservableProperty] private int _speedProfileCount;
    [ObservableProperty] private decimal _totalOdometerMiles;
    /// <summary>
    /// This is not an observable property, so ReadOutcomeChanged must follow each assignment for
    /// HasReadFailure and ShowEmptyFleet to refresh.
    /// </summary>
    private SurfaceReadOutcome _read;
    [ObservableProperty] private int _reviewCount;

    public InventoryViewModel()
        : this(catalog: null) { }
    private readonly List<RosterItem> _allItems = new();
    public ObservableCollection<InventoryGroup> Groups { get; } = new();
    public IReadOnlyList<string> GroupByOptions { get; } = [ByType, ByScale, ByRoad, ByDecoder];
    [ObservableProperty] private string _selectedGroupBy = ByType;
    [ObservableProperty] private string _status = "Loading inventory…";

    public InventoryViewModel(IRosterCatalog? catalog, ILogger<InventoryViewModel>? logger = null)
    {
        _catalog = catalog;
        _logger = logger;
        // Catalog exceptions are caught inside LoadAsync.
        Ready = LoadAsync();
    }

    public Task Ready { get; }
    public bool HasItems => TotalCount > 0;
    public bool HasReadFailure => _read.IsUnavailable;
    public bool ShowEmptyFleet => _read.MaySayNone(TotalCount);

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        // Without a catalog only Status changes; _read keeps its default and no outcome
        // notification is raised.
        if (_catalog is null)
        {
            Status = "Inventory is unavailable offline.";
            return;
        }

        IReadOnlyList<RosterItem> fleet;
        try
        {
            fleet = await _catalog.ListRollingStockAsync();
        }
        catch (Exception exception)
        {
            _read = SurfaceReadOutcome.Unavailable("The fleet could not be read.");
            // Refusal detail is logged only for NativeCatalogUnavailableException; any other
            // exception logs "none".
            _logger?.LogError(exception,
                "Inventory load failed; the operator sees the retry status. Refusal detail: {Detail}",
                (exception as NativeCatalogUnavailableException)?.Detail ?? "none");
            Status = "The inventory could not be read from your railroad. Use Refresh to try again.";
            ReadOutcomeChanged();
            return;
        }

        _read = SurfaceReadOutcome.Succeeded();
        _allItems.Clear();
        _allItems.AddRange(fleet);

        TotalCount = _allItems.Count;
        DccCount = _allItems.Count(i => i.HasDcc);
        DecoderCount = _allItems.Count(i => i.HasDecoder);
        PhotoCount = _allItems.Count(i => i.HasPhoto);
        SpeedProfileCount = _allItems.Count(i => i.HasSpeedProfile);
        TotalOdometerMiles = _allItems.Sum(i => i.OdometerMiles);
        ReviewCount = _allItems.Count(i => i.NeedsAttention);

        // Groups are built before the status so Groups.Count matches the new data. For example, 5
        // items of 2 types with no truncation and no reviews give "5 item(s) across 2 type(s).".
        ComputeGroups();
        var truncation = _catalog.LastRollingStockTruncation;
        var truncationNote = truncation is null ? string.Empty : " " + truncation.Description;
        var reviewNote = ReviewCount == 0 ? string.Empty : $" {ReviewCount} item(s) need review.";
        Status = TotalCount == 0
            ? "No rolling stock yet — add stock via Asset Management on the web."
            : $"{TotalCount} item(s) across {Groups.Count} {SelectedGroupBy.ToLowerInvariant()}(s).{truncationNote}{reviewNote}";
        ReadOutcomeChanged();
    }

    private void ReadOutcomeChanged()
    {
        OnPropertyChanged(nameof(HasReadFailure));
        OnPropertyChanged(nameof(ShowEmptyFleet));
    }

    /// <summary>
    /// Only the groups are rebuilt; Status keeps the group count from the last load.
    /// </summary>
    partial void OnSelectedGroupByChanged(string value) => ComputeGroups();

    private void ComputeGroups()
    {
        // An unrecognised selection falls back to grouping by type, and blank values share one
        // placeholder label.
        Func<RosterItem, string> key = SelectedGroupBy switch
        {
            ByScale => i => Blank(i.Scale, "(unspecified)"),
            ByRoad => i => Blank(i.RoadName, "(unspecified)"),
            ByDecoder => i => Blank(i.DecoderFamily, "(none)"),
            _ => i => Blank(i.RollingStockType, "(unspecified)"),
        };

        var total = _allItems.Count;
        // Share is count over total, so 3 of 8 items gives 0.375. Larger groups come first, and
        // ties are ordered by label ignoring case.
        var ordered = _allItems.GroupBy(key)
            .Select(g => new InventoryGroup(g.Key, g.Count(), total > 0 ? (double)g.Count() / total : 0))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Groups is get-only, so its contents are cleared and refilled for bound views.
        Groups.Clear();
        foreach (var group in ordered)
        {
            Groups.Add(group);
        }
    }

    private static string Blank(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value!;
}
