/*
 * Drives the stop-marker review for the open layout. It asks the client for one page of blocks, or
 * one block's details, and keeps the last accepted snapshot in a private field that most displayed
 * properties are computed from. Every read and save sets the busy flag, awaits the client, clears
 * the flag, then passes the answer to Adopt. Adopt accepts an answer only when
 * BlockStopGeometryValidation.Matches pairs it with its request, and then it reselects the block
 * and plan by id. Because the derived properties hang on private fields, NotifyState,
 * EditorChanged and SetBusy must re-raise them and refresh every command's CanExecute.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The stop markers section of the setup page: reads a page of the open layout's blocks, reviews
/// one block and its saved plans, opens one (or a new one) in a
/// <see cref="BlockStopGeometryEditorViewModel"/>, and saves it. An answer is adopted only when it
/// matches the request it answers.
/// </summary>
public sealed partial class BlockStopGeometryViewModel : ViewModelBase
{
    /// <summary>The backend answers at most this many blocks a page.</summary>
    private const int PageSize = 64;
    private readonly IBlockStopGeometryClient client;
    /// <summary>
    /// Called on every use, so each read reflects the layout open at that moment rather than one
    /// captured at construction.
    /// </summary>
    private readonly Func<ReadBlockStopGeometryRequest?> scope;
    /// <summary>
    /// Null until the first accepted answer, and again after NotifyScope drops a snapshot from
    /// another layout.
    /// </summary>
    private BlockStopGeometrySnapshot? geometry;
    /// <summary>
    /// True while a read or save is awaited; every command's CanExecute checks it, directly or
    /// through CanChangeBlock, so requests never overlap.
    /// </summary>
    private bool busy;

    /// <param name="scope">The read request of the open layout; null when no layout is open.</param>
    public BlockStopGeometryViewModel(IBlockStopGeometryClient client, Func<ReadBlockStopGeometryRequest?> scope)
    {
        this.client = client;
        this.scope = scope;
        // Rereads the first page but keeps the current block id, so an open block stays open.
        RefreshCommand = new AsyncRelayCommand(() => ReadAsync(0, Detail?.Block.BlockId), () => CanChangeBlock);
        // Clamps at zero: from offset 32 it reads 0, not -32. The null-forgiving access holds
        // because CanExecute demands a snapshot with a positive offset.
        PreviousBlockPageCommand = new AsyncRelayCommand(() => ReadAsync(Math.Max(0, geometry!.Offset - PageSize), Detail?.Block.BlockId),
            () => CanChangeBlock && geometry is { Offset: > 0 });
        // Enabled while rows remain past this page: offset 64 with 64 rows of 130 matching gives
        // 128 < 130, so it reads offset 128.
        NextBlockPageCommand = new AsyncRelayCommand(() => ReadAsync(geometry!.Offset + PageSize, Detail?.Block.BlockId),
            () => CanChangeBlock && geometry is { } page && page.Offset + page.Blocks.Length < page.MatchingBlocks);
        // Stays on the current page while asking for the chosen block's detail.
        OpenSelectedBlockCommand = new AsyncRelayCommand(() => ReadAsync(geometry?.Offset ?? 0, SelectedBlock!.BlockId),
            () => CanChangeBlock && SelectedBlock is not null);
        // A null binding opens the editor on a new plan.
        NewPlanCommand = new RelayCommand(() => Open(null), () => CanChangePlan);
        EditSelectedPlanCommand = new RelayCommand(() => Open(SelectedExistingPlan!.Binding), () => CanChangePlan && SelectedExistingPlan is not null);
        // Clearing Editor runs OnEditorChanged, which reopens block and plan changes.
        DiscardEditCommand = new RelayCommand(() => Editor = null, () => Editor is not null && !busy);
        SaveCommand = new AsyncRelayCommand(SaveAsync,
            () => !busy && geometry is { EditingAvailable: true } && Editor is { IsValid: true, HasChanges: true });
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand PreviousBlockPageCommand { get; }
    public IAsyncRelayCommand NextBlockPageCommand { get; }
    public IAsyncRelayCommand OpenSelectedBlockCommand { get; }
    public IRelayCommand NewPlanCommand { get; }
    public IRelayCommand EditSelectedPlanCommand { get; }
    public IRelayCommand DiscardEditCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>Opening the section reads the first page when nothing has been read yet.</summary>
    [ObservableProperty] private bool isExpanded;

    /// <summary>Narrows the page's blocks to those whose name holds the text.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BlockChoices))]
    private string searchText = "";

    /// <summary>
    /// Selection changes alone re-evaluate the commands that depend on them.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenSelectedBlockCommand))]
    private BlockStopGeometryBlockSummary? selectedBlock;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditSelectedPlanCommand))]
    private BlockStopPlanChoiceViewModel? selectedExistingPlan;

    [ObservableProperty] private ImmutableArray<BlockStopPlanChoiceViewModel> existingPlanChoices = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string statusMessage = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEditor))]
    private BlockStopGeometryEditorViewModel? editor;

    /// <summary>Shown while a layout is open or blocks have been read.</summary>
    public bool IsVisible => geometry is not null || scope() is not null;

    /// <summary>The block under review, with its tracks, references, originals and saved plans.</summary>
    private BlockStopGeometryDetail? Detail => geometry?.SelectedBlock;

    /// <summary>
    /// Prefers the reviewed block's name, then the layout's name once anything has been read.
    /// </summary>
    public string BlockTitle => Detail?.Block.Name ?? (geometry is { } shown ? "Stop markers of " + shown.LayoutName : "Stop markers");

    /// <summary>
    /// With a block under review and editing blocked by an operating session, this reads "3 saved
    /// plans. Stop markers cannot be changed while an operating session runs."
    /// </summary>
    public string BlockSummary => geometry is not { } shown
        ? "Find a block to review where trains stop in it."
        : (Detail is { } detail ? $"{detail.Block.BindingCount} saved plans. " : $"{shown.TotalBlocks} blocks. Choose one to review. ")
          + (shown.EditingAvailable ? "" : EditingWords(shown.EditingReason));

    public bool IsLoadingBlocks => busy;

    /// <summary>
    /// Filters only the blocks already on this page; an empty or blank search keeps them all, since
    /// every name contains the empty string.
    /// </summary>
    public ImmutableArray<BlockStopGeometryBlockSummary> BlockChoices => geometry is not { } shown
        ? []
        : [.. shown.Blocks.Where(row => row.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// One-based: offset 64 with 10 rows shows "Blocks 65–74 of" the matching count.
    /// </summary>
    public string BlockPaginationText => geometry is not { } shown ? ""
        : shown.Blocks.IsEmpty ? "No blocks on this page."
        : $"Blocks {shown.Offset + 1}–{shown.Offset + shown.Blocks.Length} of {shown.MatchingBlocks}";

    /// <summary>Another block may be read only with no unsaved edit.</summary>
    public bool CanChangeBlock => !busy && !HasUnresolvedEdit;

    public bool HasSelectedBlock => Detail is not null;

    public bool CanChangePlan => CanChangeBlock && Detail is not null;

    public bool HasEditor => Editor is not null;

    /// <summary>
    /// An editor with no changes does not block reading another block.
    /// </summary>
    public bool HasUnresolvedEdit => Editor?.HasChanges == true;

    public bool HasStatusMessage => StatusMessage.Length > 0;

    /// <summary>
    /// The open files changed: blocks read from another layout are dropped, and the section shows
    /// or hides with the layout.
    /// </summary>
    internal void NotifyScope()
    {
        // Drops the snapshot when no layout is open or the mount or layout id differs; a snapshot
        // of the same layout is kept.
        if (geometry is { } shown && (scope() is not { } now || now.MountId != shown.MountId || now.LayoutId != shown.LayoutId))
        {
            geometry = null;
            Editor = null;
            ExistingPlanChoices = [];
            SelectedExistingPlan = null;
            SelectedBlock = null;
        }
        NotifyState();
    }

    partial void OnIsExpandedChanged(bool value)
    {
        // Reads automatically only on the first expansion; later expansions keep what was read.
        if (value && geometry is null && RefreshCommand.CanExecute(null))
        {
            RefreshCommand.Execute(null);
        }
    }

    private async Task ReadAsync(int offset, Guid? block)
    {
        // Without a layout nothing is sent and the busy flag is never set.
        if (scope() is not { } layout)
        {
            StatusMessage = "Open a layout to review its stop markers.";
            return;
        }
        // Copies the layout's request, changing only the block and offset.
        ReadBlockStopGeometryRequest request = layout with { BlockId = block, Offset = offset };
        SetBusy(true);
        BlockStopGeometryResult result;
        try
        {
            result = await client.ReadBlockStopGeometryAsync(request);
        }
        catch (Exception)
        {
            // Any client exception becomes an uncertain outcome. For a save, the change may still
            // have been stored.
            result = UserAccountHttpTransport.StopGeometryFailure("account_outcome_uncertain");
        }
        // Cleared before Adopt, so the CanExecute values it raises already see the section idle.
        SetBusy(false);
        Adopt(result, request, null);
    }

    private async Task SaveAsync()
    {
        // An editor whose text does not read as a complete edit sends nothing.
        if (scope() is not { } layout || geometry is not { } shown || Editor?.TryEdit(out var edit) != true)
        {
            return;
        }
        // Carries the expected revisions of the layout, plus the shown page's offset and filter,
        // so the answer can return the same page.
        var save = new SaveBlockStopGeometryRequest(layout.MountId, layout.LayoutId, layout.ExpectedCatalogRevision,
            layout.ExpectedDefinitionRevision, edit!, shown.Offset, shown.Filter);
        SetBusy(true);
        BlockStopGeometryResult result;
        try
        {
            result = await client.SaveBlockStopGeometryAsync(save);
        }
        catch (Exception)
        {
            result = UserAccountHttpTransport.StopGeometryFailure("account_outcome_uncertain");
        }
        SetBusy(false);
        // The save's answer is checked against the read request derived from the save itself.
        if (Adopt(result, BlockStopGeometryValidation.ReadRequest(save), save))
        {
            StatusMessage = "Stopping positions saved.";
        }
    }

    /// <summary>Takes the geometry of an answer that matches its request; otherwise only says why.</summary>
    private bool Adopt(BlockStopGeometryResult result, ReadBlockStopGeometryRequest request, SaveBlockStopGeometryRequest? save)
    {
        // A rejected answer leaves the previous snapshot and editor in place. A successful answer
        // that fails the match is reported as a mismatched payload.
        if (!BlockStopGeometryValidation.Matches(result, request, save) || result.Geometry is not { } shown)
        {
            StatusMessage = ReasonWords(result.Success ? "account_payload_invalid" : result.ErrorMessage);
            NotifyState();
            return false;
        }
        geometry = shown;
        // Captured before the choices are rebuilt. The id of a just-saved plan wins, so it stays
        // selected after saving.
        Guid? plan = save?.Edit.BindingId ?? SelectedExistingPlan?.Binding.Edit.BindingId;
        // Falls back to the earlier selection when the answer has no block detail.
        Guid? block = shown.SelectedBlock?.Block.BlockId ?? SelectedBlock?.BlockId;
        // Every accepted answer closes the editor, saves included.
        Editor = null;
        ExistingPlanChoices = shown.SelectedBlock is { } detail
            ? [.. detail.Bindings.Select(row => new BlockStopPlanChoiceViewModel(row, detail))]
            : [];
        // Matched by id because the choices are new objects; null when the plan is gone.
        SelectedExistingPlan = ExistingPlanChoices.FirstOrDefault(row => row.Binding.Edit.BindingId == plan);
        SelectedBlock = shown.Blocks.FirstOrDefault(row => row.BlockId == block);
        StatusMessage = "";
        NotifyState();
        return true;
    }

    private void Open(BlockStopGeometryBinding? binding)
    {
        // A plan can be opened only while a block's detail is shown.
        if (Detail is not { } detail || geometry is not { } shown)
        {
            return;
        }
        // The callback lets edits inside the editor update HasUnresolvedEdit and the command
        // gating here.
        Editor = new BlockStopGeometryEditorViewModel(detail, EditorChanged, binding) { Available = shown.EditingAvailable };
    }

    /// <summary>
    /// Replacing or clearing the editor needs the same re-evaluation as an edit within it.
    /// </summary>
    partial void OnEditorChanged(BlockStopGeometryEditorViewModel? value) => EditorChanged();

    private void EditorChanged()
    {
        OnPropertyChanged(nameof(HasUnresolvedEdit));
        OnPropertyChanged(nameof(CanChangeBlock));
        OnPropertyChanged(nameof(CanChangePlan));
        NotifyCommands();
    }

    private void SetBusy(bool value)
    {
        busy = value;
        OnPropertyChanged(nameof(IsLoadingBlocks));
        OnPropertyChanged(nameof(CanChangeBlock));
        OnPropertyChanged(nameof(CanChangePlan));
        NotifyCommands();
    }

    private void NotifyState()
    {
        // These are computed from private state, so nothing else raises them when the snapshot or
        // busy flag changes.
        foreach (string property in new[]
                 {
                     nameof(IsVisible), nameof(BlockTitle), nameof(BlockSummary), nameof(BlockChoices),
                     nameof(BlockPaginationText), nameof(HasSelectedBlock), nameof(CanChangeBlock), nameof(CanChangePlan),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        PreviousBlockPageCommand.NotifyCanExecuteChanged();
        NextBlockPageCommand.NotifyCanExecuteChanged();
        OpenSelectedBlockCommand.NotifyCanExecuteChanged();
        NewPlanCommand.NotifyCanExecuteChanged();
        EditSelectedPlanCommand.NotifyCanExecuteChanged();
        DiscardEditCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any reason other than a running session gets the general wording.
    /// </summary>
    private static string EditingWords(string? reason) => reason switch
    {
        "organization_session_active" => "Stop markers cannot be changed while an operating session runs.",
        _ => "Stop markers cannot be changed now.",
    };

    /// <summary>
    /// Codes not listed here are worded by the account view model's files description.
    /// </summary>
    private static string ReasonWords(string? reason) => reason switch
    {
        null or "" => "The stop markers could not be read. Refresh to try again.",
        "account_outcome_uncertain" => "No answer arrived. Refresh to see whether the change was saved.",
        "account_payload_invalid" => "The answer did not match this layout. Refresh to read it again.",
        _ => UserAccountViewModel.DescribeFilesReason(reason),
    };
}
