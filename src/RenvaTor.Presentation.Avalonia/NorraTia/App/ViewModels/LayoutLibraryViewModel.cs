using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The synced layouts, with the "currently open" marker driven by <see cref="ICurrentLayoutContext"/>.
/// </summary>
/// <remarks>
/// Selecting a <b>different</b> row goes through the single, shared layout-switch action
/// (<see cref="ICurrentLayoutContext"/> + the engine-scope commit + <see cref="IQuiesceStatusContext"/>
/// gating); re-selecting the layout that's already open does not switch.
/// </remarks>
public sealed partial class LayoutLibraryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Every dependency is optional. A null catalog leaves the list empty, a null quiesce context
    /// never blocks switching, and a null committer or refresher turns off that feature.
    /// </summary>
    private readonly ILayoutCatalog? _catalog;
    private readonly ICurrentLayoutContext? _context;
    private readonly IQuiesceStatusContext? _quiesce;
    private readonly IEngineScopeCommitter? _scopeCommitter;
    private readonly ILayoutRefresher? _refresher;
    /// <summary>
    /// While either flag is true, every layout command is disabled through CanSelect or CanRefresh.
    /// </summary>
    private bool _refreshing;
    private bool _switching;

    /// <summary>Raised after the user picks a layout.</summary>
    public event EventHandler? LayoutSelected;

    /// <summary>Raised when the user picks a layout to edit.</summary>
    public event EventHandler? EditLayoutRequested;

    /// <summary>Raised when the user picks a layout to check for operations.</summary>
    public event EventHandler? OpsReadinessRequested;

    /// <summary>Raised when the user picks a layout to set up.</summary>
    public event EventHandler? LayoutSetupRequested;

    public LayoutLibraryViewModel() : this(null, null) { }

    public LayoutLibraryViewModel(
        ILayoutCatalog? catalog,
        ICurrentLayoutContext? context,
        IQuiesceStatusContext? quiesce = null,
        IEngineScopeCommitter? scopeCommitter = null,
        ILayoutRefresher? refresher = null)
    {
        _catalog = catalog;
        _context = context;
        _quiesce = quiesce;
        _scopeCommitter = scopeCommitter;
        _refresher = refresher;

        // The handler is removed in Dispose. The reason is set here so a block that is already
        // active shows before the first Changed event.
        if (_quiesce != null)
        {
            _quiesce.Changed += OnQuiesceChanged;
            SwitchDisabledReason = _quiesce.CanSwitch ? string.Empty : _quiesce.Reason;
        }

        // Load failures are caught inside LoadAsync and shown in Status, so Ready does not fault
        // for them.
        Ready = LoadAsync();
    }

    /// <summary>The scope commit of the most recent selection, exposed for tests. Completes
    /// immediately when no committer is wired.</summary>
    internal Task<bool> ScopeCommit { get; private set; } = Task.FromResult(true);

    /// <summary>Completes once the initial layout list has been loaded. Tests await this instead of polling.</summary>
    public Task Ready { get; }

    /// <summary>The layouts, in catalog order.</summary>
    public ObservableCollection<LayoutLibraryItem> Layouts { get; } = new();

    [ObservableProperty]
    private string _status = "Loading layouts…";

    /// <summary>Why switching layouts is disabled right now, or empty when it is allowed.</summary>
    [ObservableProperty]
    private string _switchDisabledReason = string.Empty;

    /// <summary>
    /// True when there are no synced layouts yet.
    /// </summary>
    public bool IsEmpty => Layouts.Count == 0;

    private async Task LoadAsync()
    {
        if (_catalog is null)
        {
            Status = "No layout catalog.";
            return;
        }
        try
        {
            // The active marker reflects the context as it was before the catalog await.
            var activeId = _context?.Current?.LayoutId;
            // ConfigureAwait(true) returns to the captured context, so the bound collection is
            // filled on the thread that started the load.
            foreach (var item in await _catalog.GetLayoutsAsync().ConfigureAwait(true))
            {
                Layouts.Add(new LayoutLibraryItem(item) { IsActive = activeId == item.Id });
            }
            UpdateItemSwitchState();
            // IsEmpty is computed and has no notification of its own, so it is raised by hand once
            // the rows are in.
            OnPropertyChanged(nameof(IsEmpty));
            Status = Layouts.Count > 0
                ? $"{Layouts.Count} layout(s) — choose one to edit or operate."
                : "No layouts yet. Create one in the NorraTia web app, then return here.";
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only this exception's message is shown as-is. Any other failure shows just its type
            // name.
            Status = ex.Message;
        }
        catch (Exception ex)
        {
            Status = $"Couldn't load layouts ({ex.GetType().Name}). Reconnect and try again.";
        }
    }

    /// <summary>
    /// Chooses a layout: choosing a different one than the open one updates the shared
    /// active-layout context and starts the engine-scope commit; then the host is notified.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void Select(LayoutLibraryItem? item)
    {
        if (item is null)
        {
            return;
        }
        SelectInternal(item);
        LayoutSelected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The open layout stays usable while quiesce blocks switching, because picking it again does
    /// not switch.
    /// </summary>
    private bool CanSelect(LayoutLibraryItem? item) =>
        item is not null && !_switching && !_refreshing && (item.IsActive || _quiesce is null || _quiesce.CanSwitch);

    /// <summary>True once a <see cref="ILayoutRefresher"/> is wired — gates the
    /// "refresh from the website" button.</summary>
    public bool CanRefreshFromWebsite => _refresher is not null;

    /// <summary>The outcome of the most recent refresh.</summary>
    public LayoutRefreshResult? LastRefresh { get; private set; }

    /// <summary>
    /// Asks the refresher to bring the already-open layout up to date with the website. A failure
    /// leaves the copy on this computer open and is reported in <see cref="Status"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshFromWebsite(LayoutLibraryItem? item)
    {
        // The guards are repeated here because Execute can be called without CanExecute.
        if (item is null || _refresher is null || !item.IsActive)
        {
            return;
        }
        // The flag is set before the first await so no second refresh or switch can start
        // meanwhile.
        _refreshing = true;
        UpdateItemSwitchState();
        NotifyLayoutCommandsChanged();
        try
        {
            Status = $"Checking the website for changes to {item.Name}…";
            LayoutRefreshResult result;
            try
            {
                result = await _refresher.RefreshAsync(item.Id, item.Name).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A throwing refresher becomes a NotRefreshed result, so LastRefresh and Status
                // are always updated.
                result = new LayoutRefreshResult(LayoutRefreshOutcome.NotRefreshed,
                    $"{item.Name} was not refreshed ({ex.GetType().Name}). The copy on this computer is still open.",
                    null);
            }
            LastRefresh = result;
            Status = result.Message;
        }
        finally
        {
            _refreshing = false;
            UpdateItemSwitchState();
            NotifyLayoutCommandsChanged();
        }
    }

    private bool CanRefresh(LayoutLibraryItem? item) =>
        _refresher is not null && item is not null && item.IsActive && !_switching && !_refreshing;

    /// <summary>Opens the editor for the chosen layout.</summary>
    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void OpenEditor(LayoutLibraryItem? item)
    {
        if (item is null)
        {
            return;
        }
        SelectInternal(item);
        EditLayoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens the operations-readiness view for the chosen layout.</summary>
    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void OpenOpsReadiness(LayoutLibraryItem? item)
    {
        if (item is null)
        {
            return;
        }
        SelectInternal(item);
        OpsReadinessRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens the layout setup for the chosen layout.</summary>
    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void OpenLayoutSetup(LayoutLibraryItem? item)
    {
        if (item is null)
        {
            return;
        }
        SelectInternal(item);
        LayoutSetupRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SelectInternal(LayoutLibraryItem item)
    {
        // Re-picking the open layout keeps the previous ScopeCommit and only points the context
        // back at it if a failed commit left the context on another layout.
        if (item.IsActive)
        {
            if (_context is not null && _context.Current?.LayoutId != item.Id)
            {
                _context.Select(item.Id, item.Name, null);
            }
            return;
        }
        // The context changes at once, but row markers move only once the commit reports true.
        // After a failed commit they can disagree.
        _context?.Select(item.Id, item.Name, null);
        ScopeCommit = _scopeCommitter?.CommitAsync(item.Id, item.Name) ?? Task.FromResult(true);
        // The flag is set after CommitAsync returns, so a commit that finishes synchronously still
        // goes through CompleteSwitchAsync.
        _switching = true;
        UpdateItemSwitchState();
        NotifyLayoutCommandsChanged();
        // The task is discarded. CompleteSwitchAsync catches commit errors itself.
        _ = CompleteSwitchAsync(item, ScopeCommit);
    }

    private async Task CompleteSwitchAsync(LayoutLibraryItem item, Task<bool> commit)
    {
        bool success;
        try
        {
            success = await commit.ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A thrown commit is treated like false: markers stay where they were.
            success = false;
        }

        // The flag is cleared on both success and failure, so commands re-enable either way.
        _switching = false;
        if (success)
        {
            foreach (var row in Layouts)
            {
                row.IsActive = row.Id == item.Id;
            }
        }

        UpdateItemSwitchState();
        NotifyLayoutCommandsChanged();
    }

    private void OnQuiesceChanged(object? sender, EventArgs e)
    {
        // The null-forgiving operator holds because this handler is only subscribed when _quiesce
        // is non-null.
        SwitchDisabledReason = _quiesce!.CanSwitch ? string.Empty : _quiesce.Reason;
        UpdateItemSwitchState();
        NotifyLayoutCommandsChanged();
    }

    private void UpdateItemSwitchState()
    {
        foreach (var row in Layouts)
        {
            // Priority is switching, then refreshing, then the quiesce reason. The open row never
            // shows the quiesce reason.
            row.SwitchDisabledReason = _switching
                ? "Opening a layout…"
                : _refreshing
                    ? "Refreshing a layout from the website…"
                : row.IsActive || _quiesce is null || _quiesce.CanSwitch
                ? string.Empty
                : _quiesce.Reason;
        }
    }

    /// <summary>
    /// The CanExecute methods read plain fields, not observable properties, so all five commands
    /// are re-queried after every change.
    /// </summary>
    private void NotifyLayoutCommandsChanged()
    {
        SelectCommand.NotifyCanExecuteChanged();
        OpenEditorCommand.NotifyCanExecuteChanged();
        OpenOpsReadinessCommand.NotifyCanExecuteChanged();
        OpenLayoutSetupCommand.NotifyCanExecuteChanged();
        RefreshFromWebsiteCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_quiesce != null)
        {
            _quiesce.Changed -= OnQuiesceChanged;
        }
    }
}
