/*
 * Lists the owned industry spots of the open layout and saves or removes one spot at a time. A
 * refresh asks the scope delegate for a read request, calls the client, and adopts the answer only
 * if IndustrySpotsValidation.Matches ties it to that request. An adopted answer becomes the
 * catalog and yields the read request that later saves build on. Save takes its request from the
 * editor view model, and closes the editor only when the answer is adopted. The busy flag gates
 * every command, and each state change re-raises the computed properties and command states by
 * hand, because they derive from plain fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The industry spots section of the setup page: reads the owned spots of the open layout, opens
/// one (or a new one) in an <see cref="IndustrySpotEditorViewModel"/>, and saves or removes it.
/// An answer is adopted only when it matches the request it answers.
/// </summary>
public sealed partial class IndustrySpotsViewModel : ViewModelBase
{
    private readonly IIndustrySpotsClient client;
    private readonly Func<ReadIndustrySpotsRequest?> scope;
    /// <summary>
    /// The last adopted snapshot; it stays in place when a later answer is refused.
    /// </summary>
    private IndustrySpotsSnapshot? catalog;
    /// <summary>
    /// Built from the adopted catalog's ids and revisions; it stays null until the first adopted
    /// answer, which keeps Save disabled.
    /// </summary>
    private ReadIndustrySpotsRequest? read;
    private bool busy;

    /// <param name="scope">The read request of the open layout; null when no layout is open.</param>
    public IndustrySpotsViewModel(IIndustrySpotsClient client, Func<ReadIndustrySpotsRequest?> scope)
    {
        this.client = client;
        this.scope = scope;
        // Refresh waits until an open edit is saved or discarded, because adopting replaces the
        // catalog the editor was built from.
        RefreshIndustrySpotsCommand = new AsyncRelayCommand(RefreshAsync, () => !busy && !HasUnsavedIndustrySpotEdits);
        NewIndustrySpotCommand = new RelayCommand(() => Open(null), () => CanChangeIndustrySpot);
        EditIndustrySpotCommand = new RelayCommand(() => Open(SelectedIndustrySpot), () => CanChangeIndustrySpot && SelectedIndustrySpot is not null);
        DiscardIndustrySpotEditsCommand = new RelayCommand(() => IndustrySpotEditor = null, () => IndustrySpotEditor is not null && !busy);
        // Save needs an adopted read plus an editor that is valid and has changes.
        SaveIndustrySpotCommand = new AsyncRelayCommand(SaveAsync,
            () => !busy && read is not null && IndustrySpotEditor is { IsValid: true, HasChanges: true });
    }

    public IAsyncRelayCommand RefreshIndustrySpotsCommand { get; }
    public IRelayCommand NewIndustrySpotCommand { get; }
    public IRelayCommand EditIndustrySpotCommand { get; }
    public IRelayCommand DiscardIndustrySpotEditsCommand { get; }
    public IAsyncRelayCommand SaveIndustrySpotCommand { get; }

    [ObservableProperty] private bool isIndustrySpotsExpanded;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditIndustrySpotCommand))]
    private IndustrySpotDefinition? selectedIndustrySpot;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIndustrySpotsMessage))]
    private string industrySpotsMessage = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditingIndustrySpot))]
    private IndustrySpotEditorViewModel? industrySpotEditor;

    /// <summary>Shown while a layout is open or spots have been read.</summary>
    public bool IsIndustrySpotsVisible => catalog is not null || scope() is not null;

    public string IndustrySpotsTitle => catalog is { } shown ? "Industry spots of " + shown.LayoutName : "Industry spots";

    /// <summary>
    /// Example: 3 spots at 2 industries with editing refused for "organization_session_active"
    /// gives "3 saved spots at 2 industries. Spots cannot be changed while an operating session
    /// runs."
    /// </summary>
    public string IndustrySpotsSummary => catalog is not { } shown
        ? "Read the layout's industry spots to review or change them."
        : shown.Spots.Length + " saved spots at " + shown.Sites.Length + " industries."
          + (shown.EditingAvailable ? "" : " " + EditingWords(shown.EditingReason));

    public bool IsLoadingIndustrySpots => busy;

    public ObservableCollection<IndustrySpotDefinition> IndustrySpots { get; } = new();

    public bool HasIndustrySpots => IndustrySpots.Count > 0;

    /// <summary>Another spot may be chosen or opened only with editing open and no unsaved edit.</summary>
    public bool CanChangeIndustrySpot => !busy && catalog is { EditingAvailable: true } && !HasUnsavedIndustrySpotEdits;

    public bool IsEditingIndustrySpot => IndustrySpotEditor is not null;

    public bool HasUnsavedIndustrySpotEdits => IndustrySpotEditor?.HasChanges == true;

    public bool HasIndustrySpotsMessage => IndustrySpotsMessage.Length > 0;

    private async Task RefreshAsync()
    {
        // The scope is read again on each refresh. A missing or invalid request only sets the
        // message; no call is made and busy is untouched.
        if (scope() is not { } request || !IndustrySpotsValidation.ValidRequest(request))
        {
            IndustrySpotsMessage = "Open a layout to read its industry spots.";
            return;
        }
        SetBusy(true);
        IndustrySpotsResult result;
        try
        {
            result = await client.ReadIndustrySpotsAsync(request);
        }
        catch (Exception)
        {
            // Any exception becomes a failed result, so Adopt shows the "No answer arrived"
            // sentence and keeps the previous catalog.
            result = new IndustrySpotsResult(false, null, null, null, "account_outcome_uncertain");
        }
        // Busy is cleared before adopting, so the notifications Adopt raises already see the
        // commands re-enabled.
        SetBusy(false);
        Adopt(result, request, null);
    }

    private async Task SaveAsync()
    {
        // The save is built on the last adopted read, not on the current scope, so it carries that
        // catalog's revisions. If the editor yields no request, or an invalid one, the method
        // returns without a message.
        if (read is not { } request || IndustrySpotEditor?.Request(request) is not { } save || !IndustrySpotsValidation.ValidRequest(save))
        {
            return;
        }
        SetBusy(true);
        IndustrySpotsResult result;
        try
        {
            result = await client.SaveIndustrySpotAsync(save);
        }
        catch (Exception)
        {
            result = new IndustrySpotsResult(false, null, null, null, "account_outcome_uncertain");
        }
        SetBusy(false);
        if (Adopt(result, request, save))
        {
            // Closing the editor raises OnIndustrySpotEditorChanged, which refreshes the
            // unsaved-edit flag and the commands.
            IndustrySpotEditor = null;
            IndustrySpotsMessage = save.Spot is null ? "The spot was removed." : "The spot was saved.";
        }
    }

    /// <summary>Takes the catalog of an answer that matches its request; otherwise only says why.</summary>
    private bool Adopt(IndustrySpotsResult result, ReadIndustrySpotsRequest request, SaveIndustrySpotRequest? save)
    {
        if (!IndustrySpotsValidation.Matches(result, request, save) || result.Catalog is not { } shown)
        {
            // A successful answer that fails the match, or carries no catalog, is reported as a
            // payload mismatch rather than with its own error text.
            IndustrySpotsMessage = ReasonWords(result.Success ? "account_payload_invalid" : result.ErrorMessage);
            NotifyState();
            return false;
        }
        catalog = shown;
        // The next save is built from the revisions this answer reports.
        read = new ReadIndustrySpotsRequest(shown.MountId, shown.LayoutId, shown.CatalogRevision, shown.DefinitionRevision);
        // The selection is kept by SpotId across the reload; if that spot is gone, the selection
        // becomes null.
        Guid? selected = SelectedIndustrySpot?.SpotId;
        IndustrySpots.Clear();
        foreach (IndustrySpotDefinition spot in shown.Spots)
        {
            IndustrySpots.Add(spot);
        }
        SelectedIndustrySpot = IndustrySpots.FirstOrDefault(spot => spot.SpotId == selected);
        IndustrySpotsMessage = "";
        NotifyState();
        return true;
    }

    private void Open(IndustrySpotDefinition? spot)
    {
        if (catalog is not { } shown)
        {
            return;
        }
        // The editor gets EditorChanged as a callback, so each edit re-evaluates
        // HasUnsavedIndustrySpotEdits and the command states.
        IndustrySpotEditor = new IndustrySpotEditorViewModel(shown, EditorChanged, spot) { Available = shown.EditingAvailable };
    }

    partial void OnIndustrySpotEditorChanged(IndustrySpotEditorViewModel? value) => EditorChanged();

    private void EditorChanged()
    {
        OnPropertyChanged(nameof(HasUnsavedIndustrySpotEdits));
        OnPropertyChanged(nameof(CanChangeIndustrySpot));
        NotifyCommands();
    }

    /// <summary>The open layout changed: whether the section shows reads the scope again.</summary>
    internal void NotifyScopeChanged() => OnPropertyChanged(nameof(IsIndustrySpotsVisible));

    /// <summary>
    /// Busy is a plain field, so its dependents are raised here by hand.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        OnPropertyChanged(nameof(IsLoadingIndustrySpots));
        OnPropertyChanged(nameof(CanChangeIndustrySpot));
        NotifyCommands();
    }

    private void NotifyState()
    {
        // These properties are computed from catalog, scope or the collection, so nothing raises
        // them on its own.
        foreach (string property in new[]
                 {
                     nameof(IsIndustrySpotsVisible), nameof(IndustrySpotsTitle), nameof(IndustrySpotsSummary),
                     nameof(HasIndustrySpots), nameof(CanChangeIndustrySpot),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        RefreshIndustrySpotsCommand.NotifyCanExecuteChanged();
        NewIndustrySpotCommand.NotifyCanExecuteChanged();
        EditIndustrySpotCommand.NotifyCanExecuteChanged();
        DiscardIndustrySpotEditsCommand.NotifyCanExecuteChanged();
        SaveIndustrySpotCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any reason not listed, including null, falls to the generic sentence.
    /// </summary>
    private static string EditingWords(string? reason) => reason switch
    {
        "organization_session_active" => "Spots cannot be changed while an operating session runs.",
        "package_layout_read_only" => "This layout comes from a read-only package, so its spots cannot be changed.",
        _ => "Spots cannot be changed now.",
    };

    /// <summary>
    /// Codes not handled here are worded by UserAccountViewModel.DescribeFilesReason.
    /// </summary>
    private static string ReasonWords(string? reason) => reason switch
    {
        null or "" => "The industry spots could not be read. Refresh to try again.",
        "account_outcome_uncertain" => "No answer arrived. Refresh to see whether the change was saved.",
        "account_payload_invalid" => "The answer did not match this layout. Refresh to read it again.",
        _ => UserAccountViewModel.DescribeFilesReason(reason),
    };
}
