using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One row on the readiness surface: the item, plus exactly enough presentation to act
/// on it. No badge logic lives here beyond what the view binds — deciding <i>which</i>
/// surface a fix reads is the viewmodel's job; the row only reports what a row may say.
/// </summary>
public sealed class OpsReadinessRow
{
    public OpsReadinessRow(OpsReadinessItem item) => Item = item;

    public OpsReadinessItem Item { get; }

    public string Label => Item.Label;

    public string Evidence => Item.Evidence;

    /// <summary>The measured consequence — blank when there isn't one to speak.</summary>
    public string Consequence => Item.Consequence;

    /// <summary>True only when <see cref="Consequence"/> carries a real, measured one.</summary>
    public bool HasConsequence => !string.IsNullOrWhiteSpace(Item.Consequence);

    public GuidanceTier Tier => Item.Tier;

    public bool IsComplete => Item.IsComplete;

    /// <summary>True when <see cref="Evidence"/> carries a real count to show.</summary>
    public bool HasEvidence => !string.IsNullOrWhiteSpace(Item.Evidence);

    /// <summary>
    /// The row's badge word. Complete is stated, not hoped: a met item reads as met,
    /// never as a blank space where a problem might be.
    /// </summary>
    public string StatusBadge => Item.IsComplete ? "OK" : "FIX";

    /// <summary>
    /// The wording for an unmet row's fix: the action label, followed by its hint when
    /// the item has one. Blank for a met row.
    /// </summary>
    public string FixHint =>
        Item.IsComplete ? string.Empty
            : string.IsNullOrWhiteSpace(Item.ActionHint)
                ? Item.ActionLabel
                : Item.ActionLabel + " — " + Item.ActionHint;

    /// <summary>
    /// Hidden for a met row, and also when the unmet row has neither an action label nor a hint,
    /// since FixHint is then blank.
    /// </summary>
    public bool ShowFix => !Item.IsComplete && !string.IsNullOrWhiteSpace(FixHint);

    /// <summary>
    /// Falls back to "Fix" so an unmet row whose item names no action label still shows a button
    /// caption.
    /// </summary>
    public string FixLabel => string.IsNullOrWhiteSpace(Item.ActionLabel) ? "Fix" : Item.ActionLabel;

    /// <summary>
    /// True when <see cref="OpsReadinessViewModel.FixCommand"/> has somewhere to go: an
    /// in-app surface it can name, or a web link it can hand to the default browser. Only
    /// an item that has neither is display-only, and the view disables its button.
    /// </summary>
    public bool CanFix =>
        !Item.IsComplete
        && (!string.IsNullOrWhiteSpace(Item.ActionHref)
            || string.Equals(Item.ActionSurface, "TrackEditor", StringComparison.Ordinal));
}

/// <summary>One band of the readiness surface, with its rows already in catalogue order.</summary>
public sealed class OpsGuidanceTier
{
    public OpsGuidanceTier(GuidanceTier tier, IReadOnlyList<OpsReadinessRow> rows)
    {
        Tier = tier;
        Rows = rows;
    }

    public GuidanceTier Tier { get; }

    public IReadOnlyList<OpsReadinessRow> Rows { get; }

    /// <summary>The band heading — revenue stated first.</summary>
    public string Heading => Tier switch
    {
        GuidanceTier.FreightEssential => "Needed for freight work",
        GuidanceTier.RoleSurface => "Needed for the role panels",
        _ => "Informational",
    };

    public string Blurb => Tier switch
    {
        GuidanceTier.FreightEssential => "Without these the freight chain produces nothing.",
        GuidanceTier.RoleSurface => "The session runs; a named role's surface has nothing to show.",
        _ => "Worth knowing. No measured consequence for a running session.",
    };
}

/// <summary>
/// The desktop's <i>What's needed</i> surface — the guidance ladder and the catalogue's
/// wording, read against the current layout. Reads a pull (<see cref="IOpsReadinessCatalog"/>):
/// opening the surface reads the ladder fresh.
/// </summary>
public sealed partial class OpsReadinessViewModel : ViewModelBase
{
    private readonly IOpsReadinessCatalog _catalog;
    private readonly ICurrentLayoutContext _layoutContext;
    private readonly IExternalLinkLauncher _launcher;
    private readonly Guid _layoutId;
    private readonly Microsoft.Extensions.Logging.ILogger<OpsReadinessViewModel> _logger;

    [ObservableProperty]
    private bool _essentialsMet;

    [ObservableProperty]
    private bool _roleSurfacesMet;

    [ObservableProperty]
    private string _status = "Reading operating guidance…";

    /// <summary>Raised when a fix has an in-app home the host should open.</summary>
    public event EventHandler<MainMenuAction>? NavigateRequested;

    public OpsReadinessViewModel()
        : this(null, null, null, null)
    {
    }

    public OpsReadinessViewModel(
        IOpsReadinessCatalog? catalog,
        ICurrentLayoutContext? layoutContext,
        IExternalLinkLauncher? launcher = null,
        Microsoft.Extensions.Logging.ILogger<OpsReadinessViewModel>? logger = null)
    {
        // The parameterless constructor passes nulls, so every field here may be null; LoadAsync
        // and Fix test the catalogue and launcher before use, and the logger is always reached
        // with a null-conditional call.
        _catalog = catalog!;
        _layoutContext = layoutContext!;
        _launcher = launcher!;
        _logger = logger!;

        var current = layoutContext?.Current;
        // An empty layout id stands for "no layout chosen"; LoadAsync treats it like a missing
        // catalogue and only sets the prompt status.
        _layoutId = current?.LayoutId ?? Guid.Empty;
        LayoutName = current?.LayoutName;

        // Loading starts from the constructor and is held in Ready, so a caller can await the
        // first read; a later Refresh starts a fresh load without replacing Ready.
        Ready = LoadAsync();
    }

    /// <summary>The layout being read — named so a guest is never left guessing whose ladder this is.</summary>
    public string? LayoutName { get; }

    public ObservableCollection<OpsGuidanceTier> Tiers { get; } = new();

    /// <summary>
    /// Completes once the surface has read the ladder (or found there is nothing to
    /// read).
    /// </summary>
    public Task Ready { get; }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>
    /// Carries an unmet row to where its fix is made. In-app first: a fix surface with an
    /// in-app home opens the editor where a yard is actually built. Only a fix with no
    /// in-app home falls to the web link, and only the launcher reaches that out.
    /// </summary>
    [RelayCommand]
    private async Task Fix(OpsReadinessRow? row)
    {
        // A null or already-met row has nothing to fix, which matches CanFix being false for it.
        if (row is null || row.IsComplete)
        {
            return;
        }

        // A typed fix surface with an in-app home opens in-app; anything else falls to
        // the link.
        var inApp = InAppSurface(row.Item.ActionSurface);
        if (inApp is not null)
        {
            NavigateRequested?.Invoke(this, inApp.Value);
            return;
        }

        // An in-app surface was already handled above, so this point is reached only by a fix that
        // needs the launcher and a link; with either missing the command does nothing.
        if (_launcher is null || string.IsNullOrWhiteSpace(row.Item.ActionHref))
        {
            return;
        }

        await _launcher.OpenAppPathAsync(row.Item.ActionHref);
    }

    /// <summary>The in-app action for a typed fix surface, or <c>null</c> when none owns it.</summary>
    private static MainMenuAction? InAppSurface(string? actionSurface)
        => actionSurface == "TrackEditor" ? MainMenuAction.LayoutEditor : null;

    private async Task LoadAsync()
    {
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout to read its operating guidance.";
            return;
        }

        OpsReadinessReport? report;
        try
        {
            report = await _catalog.GetAsync(_layoutId);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "OpsReadinessViewModel: reading the layout's operating guidance threw.");
            Status = OperatorFailureText.Describe(
                "Couldn't evaluate readiness: the layout engine could not be reached",
                ex,
                "Retry with Refresh.");
            return;
        }

        // A null report is treated as a lost connection, distinct from a thrown error, and the
        // previous tiers stay on screen.
        if (report is null)
        {
            Status = "Couldn't read operating guidance — reconnect and try again.";
            return;
        }

        EssentialsMet = report.EssentialsMet;
        RoleSurfacesMet = report.RoleSurfacesMet;

        // Tiers are rebuilt only after a report is in hand, so a failed refresh keeps the last
        // good rows visible.
        Tiers.Clear();
        // This fixed order puts the bands on screen as FreightEssential, RoleSurface, Informational
        // whatever order the report lists items in; within a band the report's own order is kept.
        foreach (var tier in new[] { GuidanceTier.FreightEssential, GuidanceTier.RoleSurface, GuidanceTier.Informational })
        {
            var rows = report.Items
                .Where(i => i.Tier == tier)
                .Select(i => new OpsReadinessRow(i))
                .ToList();
            // An empty band is left out entirely, so no heading appears with no rows under it.
            if (rows.Count > 0)
            {
                Tiers.Add(new OpsGuidanceTier(tier, rows));
            }
        }

        // The verdict sentence — the catalogue's two-flag rule: freight needs essentials;
        // the yard and dispatcher panels need role-surface facts.
        Status = (report.EssentialsMet, report.RoleSurfacesMet) switch
        {
            (true, true) => "This layout generates freight work, and the yard and dispatcher panels have data.",
            (true, false) => "This layout generates freight work. The yard and dispatcher panels have nothing to show yet.",
            (false, true) => "Sessions run and the role panels have data, but no freight work is generated yet — see below.",
            _ => "Sessions run trains. No freight work is generated yet — see below.",
        };
    }
}
