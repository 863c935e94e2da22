using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The track-measurement surface of the account page (TrackMeasurementsView): one page of the open
/// layout's blocks with their lengths, where each length came from and what still waits to upload,
/// and the read and save requests through the account client. The industry spots section of the
/// same page (IndustrySpotsView) is built here too, scoped to the open layout. Answers are adopted
/// only while the same account, files and layout stand.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private TrackMeasurementsSnapshot? trackMeasurements;
    private bool trackMeasurementsBusy;
    private string? trackMeasurementsMessage;
    private string trackMeasurementsFilter = "";
    private ImmutableArray<TrackMeasurementRowViewModel> trackMeasurementRows = ImmutableArray<TrackMeasurementRowViewModel>.Empty;
    private IndustrySpotsViewModel? industrySpots;

    /// <summary>The industry spots of the open layout; null when the client cannot read them.</summary>
    public IndustrySpotsViewModel? IndustrySpots => industrySpots ??=
        client is IIndustrySpotsClient spots ? new IndustrySpotsViewModel(spots, IndustrySpotsScope) : null;

    /// <summary>The open layout as an industry spots read; null while no layout is open.</summary>
    private ReadIndustrySpotsRequest? IndustrySpotsScope() =>
        OpenLayoutRevision() is { } open ? new ReadIndustrySpotsRequest(open.Mount, open.Layout, files.CatalogRevision, open.Definition) : null;

    /// <summary>The mount, layout and definition revision of the open layout.</summary>
    private (Guid Mount, Guid Layout, long Definition)? OpenLayoutRevision() =>
        HasOpenLayout && files.MountId is { } mount && files.SelectedLayoutId is { } layout
        && files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is { } row
            ? (mount, layout, row.DefinitionRevision)
            : null;

    /// <summary>The page last read, while it still belongs to the open layout and catalog.</summary>
    private TrackMeasurementsSnapshot? ShownTrackMeasurements =>
        OpenLayoutRevision() is { } open && trackMeasurements is { } shown
        && shown.MountId == open.Mount && shown.LayoutId == open.Layout && shown.DefinitionRevision == open.Definition
        && shown.CatalogRevision == files.CatalogRevision
            ? shown
            : null;

    public ImmutableArray<TrackMeasurementRowViewModel> TrackMeasurementRows =>
        ShownTrackMeasurements is null ? ImmutableArray<TrackMeasurementRowViewModel>.Empty : trackMeasurementRows;

    /// <summary>Part of a block name or id; applied by the next read.</summary>
    public string TrackMeasurementsFilter
    {
        get => trackMeasurementsFilter;
        set => SetProperty(ref trackMeasurementsFilter, value ?? "");
    }

    public string TrackMeasurementsMessage => trackMeasurementsMessage ?? "";

    public string TrackMeasurementsStatus =>
        !HasOpenLayout ? "Open a layout to see its track measurements."
        : trackMeasurementsBusy ? "Reading track measurements..."
        : ShownTrackMeasurements is not { } shown ? "Track measurements have not been read yet."
        : shown.TotalBlocks == 0 ? shown.LayoutName + " has no blocks to measure."
        : shown.TotalBlocks + " blocks in " + shown.LayoutName + ", " + shown.MissingLengths + " without a length. "
          + (shown.Blocks.IsEmpty
              ? "No block matches" + (string.IsNullOrEmpty(shown.Filter) ? "." : " \"" + shown.Filter + "\".")
              : "Showing " + (shown.Offset + 1) + " to " + (shown.Offset + shown.Blocks.Length) + " of " + shown.MatchingBlocks
                + (string.IsNullOrEmpty(shown.Filter) ? "." : " matching \"" + shown.Filter + "\"."));

    /// <summary>What the last drain of saved lengths left: uploads still waiting and why.</summary>
    public string TrackMeasurementsUploadStatus =>
        ShownTrackMeasurements is not { } shown ? ""
        : shown.PendingUploads > 0
            ? shown.PendingUploads + " saved lengths wait to upload to the website."
              + (shown.UploadMessage is { Length: > 0 } message ? " " + message
                  : shown.UploadReason is { Length: > 0 } reason ? " " + TrackMeasurementsReason(reason) : "")
        : shown.Uploaded > 0 ? shown.Uploaded + " saved lengths were uploaded to the website."
        : "";

    public bool CanReadTrackMeasurements =>
        !IsStopping && HasOpenLayout && CanContactBackend && client is ITrackMeasurementsClient && !trackMeasurementsBusy;

    /// <summary>Shows the setup page with its track measurements section open, for the control train's unmeasured block.</summary>
    public IRelayCommand OpenControlMeasurementsCommand => openControlMeasurementsCommand ??= new RelayCommand(() =>
    {
        ShowPage(AccountPage.Setup, true);
        ControlMeasurementsOpened?.Invoke();
    });

    private IRelayCommand? openControlMeasurementsCommand;

    public IAsyncRelayCommand ReadTrackMeasurementsCommand => readTrackMeasurementsCommand ??=
        new AsyncRelayCommand(() => RunTrackMeasurementsAsync(0, TrackMeasurementsFilter.Trim(), false), () => CanReadTrackMeasurements);

    public IAsyncRelayCommand PreviousTrackMeasurementsCommand => previousTrackMeasurementsCommand ??=
        new AsyncRelayCommand(() => ShownTrackMeasurements is { } shown
                ? RunTrackMeasurementsAsync(Math.Max(0, shown.Offset - 128), shown.Filter, false)
                : Task.CompletedTask,
            () => CanReadTrackMeasurements && ShownTrackMeasurements is { Offset: > 0 } && !HasTrackMeasurementEdits);

    public IAsyncRelayCommand NextTrackMeasurementsCommand => nextTrackMeasurementsCommand ??=
        new AsyncRelayCommand(() => ShownTrackMeasurements is { } shown
                ? RunTrackMeasurementsAsync(shown.Offset + shown.Blocks.Length, shown.Filter, false)
                : Task.CompletedTask,
            () => CanReadTrackMeasurements && !HasTrackMeasurementEdits
                && ShownTrackMeasurements is { } shown && shown.Offset + shown.Blocks.Length < shown.MatchingBlocks);

    public IAsyncRelayCommand SaveTrackMeasurementsCommand => saveTrackMeasurementsCommand ??=
        new AsyncRelayCommand(() => ShownTrackMeasurements is { } shown
                ? RunTrackMeasurementsAsync(shown.Offset, shown.Filter, true)
                : Task.CompletedTask,
            () => CanReadTrackMeasurements && HasTrackMeasurementEdits);

    private IAsyncRelayCommand? readTrackMeasurementsCommand, previousTrackMeasurementsCommand, nextTrackMeasurementsCommand,
        saveTrackMeasurementsCommand;

    /// <summary>A shown row holds a length other than the one read.</summary>
    public bool HasTrackMeasurementEdits => TrackMeasurementRows.Any(row => row.HasChanges);

    /// <summary>
    /// Reads one page of the open layout's measurements, or saves the changed lengths of the shown
    /// page and reads it again, then adopts the answer while the same account, files and layout
    /// stand.
    /// </summary>
    private async Task RunTrackMeasurementsAsync(int offset, string? filter, bool save)
    {
        if (!CanReadTrackMeasurements || client is not ITrackMeasurementsClient measurements
            || OpenLayoutRevision() is not { } open)
        {
            return;
        }
        filter = string.IsNullOrEmpty(filter) ? null : filter;
        Task<TrackMeasurementsResult> request;
        if (save)
        {
            var edits = ImmutableArray.CreateBuilder<TrackMeasurementEdit>();
            foreach (TrackMeasurementRowViewModel row in TrackMeasurementRows.Where(row => row.HasChanges))
            {
                if (!row.TryEdit(out TrackMeasurementEdit? edit))
                {
                    trackMeasurementsMessage = "Enter each changed length in millimetres, above 0 and at most 1,000,000.";
                    AnnounceTrackMeasurements();
                    return;
                }
                edits.Add(edit!);
            }
            request = measurements.SaveTrackMeasurementsAsync(new SaveTrackMeasurementsRequest(open.Mount, open.Layout,
                files.CatalogRevision, open.Definition, edits.ToImmutable(), offset, filter), stop.Token);
        }
        else
        {
            request = measurements.ReadTrackMeasurementsAsync(new ReadTrackMeasurementsRequest(open.Mount, open.Layout,
                files.CatalogRevision, open.Definition, offset, filter), stop.Token);
        }
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        trackMeasurementsBusy = true;
        trackMeasurementsMessage = null;
        AnnounceTrackMeasurements();
        TrackMeasurementsResult? result;
        try { result = await request; }
        catch (OperationCanceledException) { result = null; }
        catch (Exception) { result = new TrackMeasurementsResult(false, null, null, null, "account_outcome_uncertain"); }
        trackMeasurementsBusy = false;
        if (IsStopping) return;
        if (result is null || requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != open.Mount || files.SelectedLayoutId != open.Layout)
        {
            trackMeasurementsMessage = null;
        }
        else if (result.Success && result.Measurements is { } adopted && adopted.MountId == open.Mount && adopted.LayoutId == open.Layout)
        {
            trackMeasurements = adopted;
            trackMeasurementRows = adopted.Blocks.IsDefault
                ? ImmutableArray<TrackMeasurementRowViewModel>.Empty
                : [.. adopted.Blocks.Select(row => new TrackMeasurementRowViewModel(row, AnnounceTrackMeasurementEdits))];
            trackMeasurementsMessage = save ? "Lengths saved." : null;
        }
        else
        {
            trackMeasurementsMessage = TrackMeasurementsReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        // Saved lengths reach the control train's blocks through the backend, so the measurement
        // state of physical control is raised with this surface.
        NotifyMeasurementsState();
    }

    /// <summary>Measurement failures in the operator's words; every other code as the files read it.</summary>
    private static string TrackMeasurementsReason(string reason) => reason switch
    {
        "organization_measurement_block_unknown" => "A block is no longer in this layout. Read the measurements again.",
        "organization_measurement_batch_limit" or "organization_measurement_queue_limit" =>
            "Too many lengths wait to upload. Let the saved ones upload, then save the rest.",
        "organization_measurements_request_invalid" => "Enter each changed length in millimetres, above 0 and at most 1,000,000.",
        "organization_layout_selection_changed" or "organization_definition_revision_conflict" =>
            "The open layout changed. Read the measurements again.",
        _ => DescribeFilesReason(reason),
    };

    private void AnnounceTrackMeasurementEdits()
    {
        OnPropertyChanged(nameof(HasTrackMeasurementEdits));
        previousTrackMeasurementsCommand?.NotifyCanExecuteChanged();
        nextTrackMeasurementsCommand?.NotifyCanExecuteChanged();
        saveTrackMeasurementsCommand?.NotifyCanExecuteChanged();
    }

    private void AnnounceTrackMeasurements()
    {
        foreach (string property in new[]
                 {
                     nameof(TrackMeasurementRows), nameof(TrackMeasurementsMessage), nameof(TrackMeasurementsStatus),
                     nameof(TrackMeasurementsUploadStatus), nameof(CanReadTrackMeasurements),
                 })
        {
            OnPropertyChanged(property);
        }
        readTrackMeasurementsCommand?.NotifyCanExecuteChanged();
        AnnounceTrackMeasurementEdits();
    }
}

/// <summary>
/// One block of the measurements page: its length, where that length came from, a length still
/// waiting to upload, and the length the operator enters in millimetres.
/// </summary>
public sealed class TrackMeasurementRowViewModel : ViewModelBase
{
    private readonly Action changed;
    private readonly string initialLength;
    private string lengthText;

    public TrackMeasurementRowViewModel(TrackMeasurement row, Action changed)
    {
        Row = row;
        this.changed = changed;
        initialLength = row.LengthMm > 0 ? row.LengthMm.ToString(CultureInfo.CurrentCulture) : "";
        lengthText = initialLength;
    }

    public TrackMeasurement Row { get; }

    public string BlockName => Row.BlockName.Length > 0 ? Row.BlockName : "Unnamed block";

    public string OriginText => Row.Origin switch
    {
        "measured" => "Measured " + MeasurementText.Millimetres(Row.LengthMm)
            + (Row.MeasuredAtUtc is { } at ? " on " + at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) : "")
            + (Row.MeasuredBy is { Length: > 0 } by ? " by " + by : "")
            + (Row.MeasuredDevice is { Length: > 0 } device ? " (" + device + ")" : "")
            + (Row.AuthoredLengthMm > 0 ? ". Drawn " + MeasurementText.Millimetres(Row.AuthoredLengthMm) + "." : "."),
        "authored" => "Drawn " + MeasurementText.Millimetres(Row.LengthMm) + " in the layout; not measured yet.",
        _ => "No length yet.",
    };

    public string PendingText => Row.PendingLengthMm > 0
        ? "Saved " + MeasurementText.Millimetres(Row.PendingLengthMm) + ", waiting to upload"
          + (Row.PendingReason is { Length: > 0 } reason ? " (" + reason + ")." : ".")
        : "";

    public bool HasPending => Row.PendingLengthMm > 0;

    public string LengthText
    {
        get => lengthText;
        set
        {
            if (!SetProperty(ref lengthText, value ?? "")) return;
            OnPropertyChanged(nameof(HasChanges));
            changed();
        }
    }

    /// <summary>The text differs from the length read.</summary>
    public bool HasChanges => LengthText.Trim() != initialLength;

    /// <summary>A length in millimetres above 0 and at most 1,000,000, parsed in the current culture.</summary>
    public bool TryEdit(out TrackMeasurementEdit? edit)
    {
        if (double.TryParse(LengthText, NumberStyles.Float, CultureInfo.CurrentCulture, out double length)
            && double.IsFinite(length) && length is > 0 and <= 1_000_000)
        {
            edit = new TrackMeasurementEdit(Row.BlockId, length);
            return true;
        }
        edit = null;
        return false;
    }
}
