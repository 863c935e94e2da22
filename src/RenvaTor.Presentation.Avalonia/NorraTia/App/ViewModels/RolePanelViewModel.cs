using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.PanelDefinitions;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One role's designed panel: reads the role's panel definition from its catalog and fills the
/// briefing, initiatives and calendar lists of the sections the definition declares.
/// </summary>
public sealed partial class RolePanelViewModel : ViewModelBase
{
    private readonly IRolePanelCatalog? _catalog;

    public RolePanelViewModel(
        string roleKey,
        string displayName,
        IRolePanelCatalog? catalog,
        ICurrentLayoutContext? layoutContext)
    {
        RoleKey = roleKey;
        _catalog = catalog;
        Title = layoutContext?.Current is { } layout
            ? displayName + " · " + layout.LayoutName
            : displayName;
    }

    public string RoleKey { get; }

    public string Title { get; }

    /// <summary>Raised when the view should focus the panel's primary decision button.</summary>
    public event EventHandler? FocusPrimaryDecisionRequested;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPlanList))]
    private IReadOnlyList<PanelBriefItem> _briefs = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPlanInitiatives))]
    private IReadOnlyList<PanelInitiative> _initiatives = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPlanEvents))]
    private IReadOnlyList<PanelCalendarEvent> _events = [];

    [ObservableProperty]
    private PanelBriefItem? _selectedBrief;

    /// <summary>The drill-down of the brief last dug into.</summary>
    [ObservableProperty]
    private PanelDecisionDetail? _selectedDetail;

    [ObservableProperty]
    private bool _isDecisionBusy;

    [ObservableProperty]
    private string? _loadError;

    public bool ShowPlanList => Briefs.Count > 0;

    public bool ShowPlanInitiatives => !ShowPlanList && Initiatives.Count > 0;

    public bool ShowPlanEvents => !ShowPlanList && !ShowPlanInitiatives && Events.Count > 0;

    /// <summary>Reads the definition and the sections' data each time the view loads.</summary>
    public async Task LoadedAsync()
    {
        if (_catalog is null)
        {
            LoadError = "This role's panel is not available for the active layout.";
            return;
        }
        try
        {
            // A role the cloud keeps no panel for (or a failed read) has no definition to parse.
            if (await _catalog.GetPanelDefinitionJsonAsync() is not { } json)
            {
                LoadError = "This role's panel is not available yet.";
                return;
            }
            var definition = PanelDefinitionParser.Parse(json);
            var briefs = new List<PanelBriefItem>();
            var initiatives = new List<PanelInitiative>();
            var events = new List<PanelCalendarEvent>();
            foreach (var section in definition.Sections)
            {
                switch (section.Kind)
                {
                    case PanelSectionKind.Briefing:
                        briefs.AddRange(await _catalog.GetBriefingAsync(section.Binding));
                        break;
                    case PanelSectionKind.Initiatives:
                        initiatives.AddRange(await _catalog.GetInitiativesAsync(section.Binding));
                        break;
                    case PanelSectionKind.Calendar:
                        events.AddRange(await _catalog.GetCalendarAsync(section.Binding));
                        break;
                }
            }
            Briefs = briefs;
            Initiatives = initiatives;
            Events = events;
            LoadError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LoadError = ex.Message;
        }
    }

    /// <summary>Enter on a brief: reads its decision detail and asks the view to focus the primary decision.</summary>
    [RelayCommand]
    private async Task PulseDig()
    {
        if (_catalog is null || SelectedBrief is not { } brief || IsDecisionBusy)
        {
            return;
        }
        IsDecisionBusy = true;
        try
        {
            SelectedDetail = await _catalog.GetDecisionDetailAsync(brief.Id, brief.Tag);
            FocusPrimaryDecisionRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LoadError = ex.Message;
        }
        finally
        {
            IsDecisionBusy = false;
        }
    }
}
