/*
 * Lists the locomotives of the speed-profile snapshot, but only while that snapshot belongs to the
 * mounted files. The user may pick a locomotive, preview one of its variants and type forward and
 * reverse timing rows. Read, save and select all go through RunSpeedProfileAsync. It builds one
 * request from the mount, the catalog and library revisions and the chosen locomotive, then marks
 * the surface busy and awaits the answer. It adopts the answered snapshot only if the files
 * identity version, the signed-in user and the mount have not changed meanwhile. After each state
 * change, AnnounceSpeedProfiles re-raises every derived property and the three command gates.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The speed-profile surface of the account page (LocomotiveSpeedProfilesView): the locomotives of
/// the mounted files, the recorded variants of the chosen one, the timing rows of a new recording,
/// and the read, save and select requests through the account client. Answers are adopted only
/// while the same account and files stand.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private SpeedProfileSelection? speedProfileSelection;
    private bool speedProfileBusy;
    private string? speedProfileMessage;
    private string speedProfileName = "";
    private ImmutableArray<LocomotiveSpeedVariantViewModel> speedProfileVariants = ImmutableArray<LocomotiveSpeedVariantViewModel>.Empty;
    private ImmutableArray<LocomotiveSpeedTimingRowViewModel> speedProfileForwardTimings;
    private ImmutableArray<LocomotiveSpeedTimingRowViewModel> speedProfileReverseTimings;

    /// <summary>
    /// Created on first use with a back-reference to this view. It holds the locomotive picked but
    /// not yet answered (pending), the id of the previewed variant (preview), and the last
    /// locomotive an answer confirmed (acknowledged).
    /// </summary>
    private SpeedProfileSelection SpeedProfileChoice => speedProfileSelection ??= new SpeedProfileSelection { owner = this };

    /// <summary>
    /// The list is empty unless files are shown and the snapshot's mount equals the current mount.
    /// This keeps a snapshot from an earlier mount from listing its locomotives. A default
    /// (uninitialised) array also yields empty.
    /// </summary>
    public ImmutableArray<LocomotiveSpeedProfileChoice> SpeedProfileLocomotives =>
        ShowMountedFiles && speedProfiles.MountId == files.MountId && !speedProfiles.Locomotives.IsDefault
            ? speedProfiles.Locomotives
            : ImmutableArray<LocomotiveSpeedProfileChoice>.Empty;

    /// <summary>Choosing a locomotive reads its variants.</summary>
    public LocomotiveSpeedProfileChoice? SelectedSpeedProfileLocomotive
    {
        // A pending pick wins over the snapshot's selection, so the list shows the user's choice
        // while its read is in flight. The result is null when that locomotive is not in the
        // current list.
        get => SpeedProfileLocomotives.FirstOrDefault(row => row.LocomotiveId == (SpeedProfileChoice.pending ?? speedProfiles.SelectedLocomotive)?.LocomotiveId);
        set
        {
            // Neither a null value nor the locomotive that is already current sends a request.
            if (value is null || value.LocomotiveId == (SpeedProfileChoice.pending ?? speedProfiles.SelectedLocomotive)?.LocomotiveId) return;
            SpeedProfileChoice.pending = value;
            OnPropertyChanged();
            // The read runs without being awaited. It uses pending as its locomotive and clears
            // pending once its answer arrives.
            _ = RunSpeedProfileAsync(SpeedProfileAction.Read);
        }
    }

    public ImmutableArray<LocomotiveSpeedVariantViewModel> SpeedProfileVariants => speedProfileVariants;

    public LocomotiveSpeedVariantViewModel? SelectedSpeedProfileVariant
    {
        // The selected variant is the first one SpeedProfileChoice.IsPreview accepts. Setting null
        // clears the preview id.
        get => speedProfileVariants.FirstOrDefault(SpeedProfileChoice.IsPreview);
        set
        {
            // Only the id is kept, so the choice can still match after the variant list is rebuilt
            // from a new answer.
            SpeedProfileChoice.preview = value?.VariantId;
            OnPropertyChanged();
            SelectSpeedProfileCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Three timings a direction, as a save takes them.</summary>
    public ImmutableArray<LocomotiveSpeedTimingRowViewModel> SpeedProfileForwardTimings =>
        speedProfileForwardTimings.IsDefault ? speedProfileForwardTimings = NewSpeedTimingRows() : speedProfileForwardTimings;

    public ImmutableArray<LocomotiveSpeedTimingRowViewModel> SpeedProfileReverseTimings =>
        speedProfileReverseTimings.IsDefault ? speedProfileReverseTimings = NewSpeedTimingRows() : speedProfileReverseTimings;

    public string SpeedProfileName
    {
        get => speedProfileName;
        set { if (SetProperty(ref speedProfileName, value ?? "")) SaveSpeedProfileCommand.NotifyCanExecuteChanged(); }
    }

    public string SpeedProfileMessage => speedProfileMessage ?? "";

    /// <summary>
    /// The cases are tested in order and the first match wins. For example: files shown, not busy,
    /// mount matching, a locomotive chosen and three variants gives "3 speed profiles recorded for"
    /// followed by its name.
    /// </summary>
    public string SpeedProfileStatus =>
        !ShowMountedFiles ? "Open the organization's files to see speed profiles."
        : speedProfileBusy ? "Reading speed profiles..."
        : speedProfiles.MountId != files.MountId ? "Speed profiles have not been read yet."
        : SpeedProfileLocomotives.IsEmpty ? "No locomotive has a speed profile to record."
        : speedProfiles.SelectedLocomotive is null ? "Choose a locomotive."
        : speedProfileVariants.IsEmpty ? "No speed profile is recorded for " + speedProfiles.SelectedLocomotive.Name + "."
        : speedProfileVariants.Length + " speed profiles recorded for " + speedProfiles.SelectedLocomotive.Name + ".";

    /// <summary>A new recording may be saved for the chosen locomotive.</summary>
    public bool IsSpeedProfileEditable =>
        ShowMountedFiles && speedProfiles.EditingAvailable && speedProfiles.SelectedLocomotive is { RecordingAvailable: true };

    /// <summary>
    /// Read, save and select all share this gate, so the busy flag allows only one speed-profile
    /// request at a time.
    /// </summary>
    public bool CanReadSpeedProfiles =>
        !IsStopping && ShowMountedFiles && CanContactBackend && client is ILocomotiveSpeedProfilesClient && !speedProfileBusy;

    public IAsyncRelayCommand ReadSpeedProfilesCommand => readSpeedProfilesCommand ??=
        new AsyncRelayCommand(() => RunSpeedProfileAsync(SpeedProfileAction.Read), () => CanReadSpeedProfiles);

    public IAsyncRelayCommand SaveSpeedProfileCommand => saveSpeedProfileCommand ??=
        new AsyncRelayCommand(() => RunSpeedProfileAsync(SpeedProfileAction.Save),
            () => CanReadSpeedProfiles && IsSpeedProfileEditable && SpeedProfileName.Trim().Length > 0);

    public IAsyncRelayCommand SelectSpeedProfileCommand => selectSpeedProfileCommand ??=
        new AsyncRelayCommand(() => RunSpeedProfileAsync(SpeedProfileAction.Select),
            () => CanReadSpeedProfiles && SelectedSpeedProfileVariant is { IsSelected: false, Applicable: true });

    /// <summary>
    /// The commands are built on first access. AnnounceSpeedProfiles reaches them through these
    /// fields with null checks, so announcing never creates them.
    /// </summary>
    private IAsyncRelayCommand? readSpeedProfilesCommand, saveSpeedProfileCommand, selectSpeedProfileCommand;

    private ImmutableArray<LocomotiveSpeedTimingRowViewModel> NewSpeedTimingRows() =>
        [new(20, AnnounceSpeedProfiles), new(60, AnnounceSpeedProfiles), new(100, AnnounceSpeedProfiles)];

    /// <summary>The filled rows of one direction: none, or all three when each reads as a timing.</summary>
    private static ImmutableArray<LocomotiveSpeedTiming>? SpeedTimings(ImmutableArray<LocomotiveSpeedTimingRowViewModel> rows)
    {
        // A direction with every row blank returns empty rather than null, meaning that direction
        // is left out. One typed character in any row requires every row to yield a timing.
        if (!rows.Any(row => row.DistanceText.Length > 0 || row.ElapsedSecondsText.Length > 0)) return ImmutableArray<LocomotiveSpeedTiming>.Empty;
        var timings = ImmutableArray.CreateBuilder<LocomotiveSpeedTiming>();
        foreach (var row in rows)
        {
            // A single row that TryTiming rejects makes the whole direction null, so a partly
            // filled direction is never sent.
            if (!row.TryTiming(out var timing)) return null;
            timings.Add(timing);
        }
        return timings.ToImmutable();
    }

    /// <summary>
    /// Runs one speed-profile request for the mounted files and the chosen locomotive, then adopts
    /// the answer while the same account and files stand.
    /// </summary>
    private async Task RunSpeedProfileAsync(SpeedProfileAction action)
    {
        // When the gate fails, the client lacks the speed-profile interface or no files are
        // mounted, the method returns without setting busy or a message.
        if (!CanReadSpeedProfiles || client is not ILocomotiveSpeedProfilesClient profiles || files.MountId is not { } mount) return;
        LocomotiveSpeedProfileChoice? locomotive = SpeedProfileChoice.pending ?? speedProfiles.SelectedLocomotive;
        // This tells whether the held snapshot belongs to this mount. Save and select require it
        // because they send that snapshot's LibraryRevision.
        bool current = speedProfiles.MountId == mount;
        Task<LocomotiveSpeedProfilesResult> request;
        switch (action)
        {
            case SpeedProfileAction.Save:
                if (locomotive is null || !current) return;
                var forward = SpeedTimings(SpeedProfileForwardTimings);
                var reverse = SpeedTimings(SpeedProfileReverseTimings);
                // The save is refused locally when either direction has a row that does not read
                // as a timing, or both directions are blank. For example, forward filled and
                // reverse blank passes, with an empty reverse list.
                if (forward is null || reverse is null || (forward.Value.IsEmpty && reverse.Value.IsEmpty))
                {
                    speedProfileMessage = "Enter three timings for at least one direction: a step from 2 to 128, rising, with a distance and a time above zero.";
                    AnnounceSpeedProfiles();
                    return;
                }
                request = profiles.SaveLocomotiveSpeedProfileAsync(new SaveLocomotiveSpeedProfileRequest(mount, locomotive.LocomotiveId,
                    files.CatalogRevision, speedProfiles.LibraryRevision, SpeedProfileName.Trim(), forward.Value, reverse.Value), stop.Token);
                break;
            case SpeedProfileAction.Select:
                if (locomotive is null || !current || SelectedSpeedProfileVariant is not { } variant) return;
                request = profiles.SelectLocomotiveSpeedProfileAsync(new SelectLocomotiveSpeedProfileRequest(mount, locomotive.LocomotiveId,
                    variant.VariantId, files.CatalogRevision, speedProfiles.LibraryRevision), stop.Token);
                break;
            default:
                request = profiles.ReadLocomotiveSpeedProfilesAsync(new ReadLocomotiveSpeedProfilesRequest(mount, files.CatalogRevision,
                    current ? locomotive?.LocomotiveId : null), stop.Token);
                break;
        }
        // These are captured before the await so the answer can be checked against the account and
        // files identity afterwards.
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        speedProfileBusy = true;
        AnnounceSpeedProfiles();
        LocomotiveSpeedProfilesResult? result;
        // Cancellation leaves the result null, which the stale check below treats as no answer and
        // shows no message. Other exceptions become an uncertain outcome.
        try { result = await request; }
        catch (OperationCanceledException) { result = null; }
        catch (Exception) { result = new LocomotiveSpeedProfilesResult(false, null, null, null, "account_outcome_uncertain"); }
        speedProfileBusy = false;
        if (IsStopping) return;
        // The pending pick is cleared on every outcome, so the shown locomotive falls back to the
        // adopted or held snapshot's selection.
        SpeedProfileChoice.pending = null;
        // A changed files identity version, signed-in user or mount discards the answer and clears
        // the message.
        if (result is null || requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation) || files.MountId != mount)
        {
            speedProfileMessage = null;
        }
        else if (result.Success && result.Profiles is { } adopted && adopted.MountId == mount)
        {
            speedProfiles = adopted;
            // Acknowledged is updated only when the answer names a locomotive; otherwise the
            // earlier value stays.
            if (adopted.SelectedLocomotive is { } chosen) SpeedProfileChoice.acknowledged = chosen;
            speedProfileVariants = adopted.Variants.IsDefault
                ? ImmutableArray<LocomotiveSpeedVariantViewModel>.Empty
                : [.. adopted.Variants.Select(SpeedProfileChoice.ToVariant)];
            // The preview is reset to the variant the answer marks as selected, which drops any
            // unconfirmed preview.
            SpeedProfileChoice.preview = adopted.SelectedVariantId;
            if (action == SpeedProfileAction.Save)
            {
                // Resetting the rows to default makes the timing properties build blank rows.
                // Clearing the name through its setter re-checks the save command.
                speedProfileForwardTimings = default;
                speedProfileReverseTimings = default;
                SpeedProfileName = "";
            }
            speedProfileMessage = action switch
            {
                SpeedProfileAction.Save => "Speed profile saved.",
                SpeedProfileAction.Select => "Speed profile selected for the next session.",
                _ => !adopted.EditingAvailable && adopted.EditingReason is { } reason ? DescribeFilesReason(reason) : null,
            };
        }
        else
        {
            speedProfileMessage = DescribeFilesReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        // Every path that gets past the stopping check after the await ends with this
        // announcement.
        AnnounceSpeedProfiles();
    }

    private void AnnounceSpeedProfiles()
    {
        foreach (string property in new[]
                 {
                     nameof(SpeedProfileLocomotives), nameof(SelectedSpeedProfileLocomotive), nameof(SpeedProfileVariants),
                     nameof(SelectedSpeedProfileVariant), nameof(SpeedProfileForwardTimings), nameof(SpeedProfileReverseTimings),
                     nameof(SpeedProfileMessage), nameof(SpeedProfileStatus), nameof(IsSpeedProfileEditable), nameof(CanReadSpeedProfiles),
                 })
        {
            OnPropertyChanged(property);
        }
        readSpeedProfilesCommand?.NotifyCanExecuteChanged();
        saveSpeedProfileCommand?.NotifyCanExecuteChanged();
        selectSpeedProfileCommand?.NotifyCanExecuteChanged();
    }
}
