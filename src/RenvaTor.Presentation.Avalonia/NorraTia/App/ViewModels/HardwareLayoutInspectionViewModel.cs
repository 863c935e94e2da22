using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The layout-feedback panel of the account page (HardwareLayoutFeedbackView): one page of the
/// detector observations the hardware runtime received for the open layout, and the block filter.
/// The read itself belongs to the account view model, which hands each answer to Apply.
/// </summary>
public sealed class HardwareLayoutInspectionViewModel : ViewModelBase
{
    /// <summary>The backend's page size (NativeHardwareLayoutFeedback.PageSize).</summary>
    private const int PageSize = 100;

    private readonly Func<int, Task> readPage;
    private HardwareLayoutFeedbackSnapshot? snapshot;
    private bool available;
    private bool detailsVisible;
    private bool isReceiving;
    private string blockFilter = "";
    private string? errorMessage;
    private ImmutableArray<HardwareBlockFeedbackRow> blocks = ImmutableArray<HardwareBlockFeedbackRow>.Empty;

    internal HardwareLayoutInspectionViewModel(Func<int, Task> readPage)
    {
        this.readPage = readPage;
        PreviousPageCommand = new AsyncRelayCommand(
            () => this.readPage(Math.Max(0, (snapshot?.Offset ?? 0) - PageSize)),
            () => !IsReceiving && snapshot is { Offset: > 0 });
        NextPageCommand = new AsyncRelayCommand(
            () => this.readPage((snapshot?.Offset ?? 0) + PageSize),
            () => !IsReceiving && snapshot is { } page && page.Offset + page.Blocks.Length < page.MatchingBlocks);
    }

    /// <summary>Shown while the open layout has a hardware runtime, or a page has been received.</summary>
    public bool HasData => available || snapshot is not null;

    public bool DetailsVisible
    {
        get => detailsVisible;
        set => SetProperty(ref detailsVisible, value);
    }

    public bool IsReceiving
    {
        get => isReceiving;
        private set
        {
            if (SetProperty(ref isReceiving, value))
            {
                PreviousPageCommand.NotifyCanExecuteChanged();
                NextPageCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string BlockFilter
    {
        get => blockFilter;
        set
        {
            if (SetProperty(ref blockFilter, value ?? ""))
                OnPropertyChanged(nameof(BlockFilterPending));
        }
    }

    /// <summary>The typed filter differs from the one the shown page was read with.</summary>
    public bool BlockFilterPending =>
        snapshot is { } page && !string.Equals(AppliedFilter, page.Filter ?? "", StringComparison.Ordinal);

    /// <summary>The filter as it is sent: trimmed, empty for none.</summary>
    internal string AppliedFilter => blockFilter.Trim();

    public ImmutableArray<HardwareBlockFeedbackRow> Blocks
    {
        get => blocks;
        private set => SetProperty(ref blocks, value);
    }

    public string ObservationSummary => snapshot is not { } page
        ? "No detector observations received yet."
        : string.Format(CultureInfo.CurrentCulture,
            "{0} of {1} blocks bound to a detector, {2} known, {3} occupied. Observed {4:u}.",
            page.BoundBlocks, page.TotalBlocks, page.KnownBlocks, page.OccupiedBlocks, page.ObservedAtUtc);

    public string PageSummary => snapshot is not { } page || page.Blocks.IsDefaultOrEmpty
        ? "No blocks on this page."
        : string.Format(CultureInfo.CurrentCulture, "Blocks {0} to {1} of {2}", page.Offset + 1, page.Offset + page.Blocks.Length, page.MatchingBlocks);

    public string StatusMessage =>
        IsReceiving ? "Receiving detector observations..."
        : snapshot is null ? "Refresh to read the detector observations."
        : string.IsNullOrEmpty(snapshot.Filter) ? "All blocks." : "Blocks matching \"" + snapshot.Filter + "\".";

    public string ErrorMessage => errorMessage ?? "";

    public bool HasError => !string.IsNullOrEmpty(errorMessage);

    public IAsyncRelayCommand PreviousPageCommand { get; }

    public IAsyncRelayCommand NextPageCommand { get; }

    /// <summary>Whether the open layout has a hardware runtime to inspect.</summary>
    internal void SetAvailable(bool value)
    {
        if (available == value)
            return;
        available = value;
        OnPropertyChanged(nameof(HasData));
    }

    internal void BeginReceiving()
    {
        IsReceiving = true;
        Notify();
    }

    /// <summary>
    /// Adopts one answered page, or keeps the shown page with the reason when the read failed.
    /// Connection names are looked up in the runtime rows the account last read.
    /// </summary>
    internal void Apply(HardwareLayoutFeedbackSnapshot? page, string? error, ImmutableArray<HardwareRuntimeConnectionChoice> connections)
    {
        IsReceiving = false;
        errorMessage = error;
        if (page is not null)
        {
            snapshot = page;
            Blocks = page.Blocks.IsDefault
                ? ImmutableArray<HardwareBlockFeedbackRow>.Empty
                : page.Blocks.Select(block => new HardwareBlockFeedbackRow(block,
                        connections.FirstOrDefault(row => row.ConnectionId == block.ConnectionId)?.Source.DisplayName ?? "Connection"))
                    .ToImmutableArray();
        }
        Notify();
    }

    /// <summary>Forgets the shown page (another layout, account or runtime).</summary>
    internal void Clear()
    {
        snapshot = null;
        errorMessage = null;
        IsReceiving = false;
        Blocks = ImmutableArray<HardwareBlockFeedbackRow>.Empty;
        Notify();
    }

    private void Notify()
    {
        foreach (string property in new[]
                 {
                     nameof(HasData), nameof(BlockFilterPending), nameof(ObservationSummary), nameof(PageSummary),
                     nameof(StatusMessage), nameof(ErrorMessage), nameof(HasError),
                 })
        {
            OnPropertyChanged(property);
        }
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }
}
