/*
 * Runs the setup checklist: four probe rows for network, backend, localization and DCC are created
 * up front, and each is filled in one at a time through the injected check service. The
 * constructor starts the first pass, and Retry starts later passes. Each pass resets all rows to
 * Pending, awaits every probe in order, then folds the row statuses into WorstStatus. IsComplete
 * and WorstStatus drive StatusText and CanContinue. Continue raises Completed only when
 * ChecklistGate allows it. Probe exceptions and a missing service become Warning rows, so a pass
 * always reaches the end.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
namespace NorraTia.App.ViewModels;

/// <summary>
/// One checklist row.
/// </summary>
public sealed partial class PreflightCheckRow : ObservableObject
{
    public PreflightCheckRow(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }

    /// <summary>
    /// Changing Status also raises change events for StatusIcon and StatusColorKey, so the bound
    /// glyph and brush refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIcon))]
    [NotifyPropertyChangedFor(nameof(StatusColorKey))]
    private PreflightStatus _status;

    [ObservableProperty]
    private string _detail = string.Empty;

    /// <summary>
    /// Pending, and any status not listed, falls through to the hollow circle.
    /// </summary>
    public string StatusIcon => Status switch
    {
        PreflightStatus.Passed => "✓",
        PreflightStatus.Warning => "⚠",
        PreflightStatus.Failed => "✗",
        PreflightStatus.Running => "⟳",
        _ => "○",
    };

    /// <summary>Theme-dictionary brush key for the row's status.</summary>
    public string StatusColorKey => Status switch
    {
        PreflightStatus.Passed => "RspOk",
        PreflightStatus.Warning => "RspFix",
        PreflightStatus.Failed => "RspError",
        PreflightStatus.Running => "RspAccent",
        _ => "RspCreamMuted",
    };
}

/// <summary>
/// Runs the four ordered checks sequentially through <see cref="IPreflightCheckService"/>.
/// A failed probe is a row outcome ("Check failed"), never a crash.
/// </summary>
public sealed partial class HardwareChecklistViewModel : ViewModelBase
{
    private readonly IPreflightCheckService? _checks;

    /// <summary>
    /// Wires a service built with all-null arguments rather than passing null, so probes are still
    /// called instead of every row showing "Not configured".
    /// </summary>
    public HardwareChecklistViewModel() : this(new PreflightCheckService(null, null, null, null)) { }

    public ObservableCollection<PreflightCheckRow> Checks { get; } = new();

    public HardwareChecklistViewModel(IPreflightCheckService? checks)
    {
        _checks = checks;
        Checks.Add(new PreflightCheckRow("Network", "Internet connectivity"));
        Checks.Add(new PreflightCheckRow("Backend", "RenvaTor backend reachable"));
        Checks.Add(new PreflightCheckRow("Localization", "UI strings loaded"));
        Checks.Add(new PreflightCheckRow("DCC System", "Digital command control"));
        // The constructor does not block; the first pass runs asynchronously and its task is kept
        // for callers to await.
        Ready = RunChecksAsync();
    }

    /// <summary>Completes when the initial check pass ends; tests await this instead of polling.</summary>
    public Task Ready { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool _isComplete;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue))]
    [NotifyPropertyChangedFor(nameof(HasHardFailure))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private PreflightStatus _worstStatus;

    public bool HasHardFailure => WorstStatus == PreflightStatus.Failed;

    public bool CanContinue => ChecklistGate.CanProceed(WorstStatus, IsComplete);

    public string StatusText => !IsComplete
        ? "Verifying your setup…"
        : HasHardFailure
            ? "A check failed — resolve it, then re-check."
            : "Checks complete.";

    /// <summary>"Re-check": re-runs all four probes from pending.</summary>
    [RelayCommand]
    private Task Retry() => RunChecksAsync();

    [RelayCommand]
    private void Continue()
    {
        if (CanContinue)
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised when the user continues (non-fail only).</summary>
    public event EventHandler? Completed;

    private async Task RunChecksAsync()
    {
        // A Retry issued mid-pass returns at once, so two passes never interleave updates on the
        // same rows.
        if (IsRunning)
        {
            return;
        }
        IsRunning = true;
        IsComplete = false;
        WorstStatus = PreflightStatus.Running;
        // Raised explicitly because the generated setters skip notification when a value does not
        // change, for example when IsComplete is already false on the first pass.
        OnPropertyChanged(nameof(CanContinue));

        foreach (var row in Checks)
        {
            row.Status = PreflightStatus.Pending;
            row.Detail = string.Empty;
        }

        // Each probe is awaited before the next starts, so rows turn Running strictly top to
        // bottom; ConfigureAwait(true) resumes on the captured context that bound row properties
        // were set on.
        await RunOneAsync(Checks[0], () => _checks?.CheckNetworkAsync()).ConfigureAwait(true);
        await RunOneAsync(Checks[1], () => _checks?.CheckEngineSidecarAsync()).ConfigureAwait(true);
        await RunOneAsync(Checks[2], () => _checks?.CheckLocalizationAsync()).ConfigureAwait(true);
        await RunOneAsync(Checks[3], () => _checks?.CheckDccAsync()).ConfigureAwait(true);

        // Computed only after all four rows finish, so the gate sees the final outcomes rather
        // than intermediate Running states.
        WorstStatus = ChecklistGate.WorstOf(Checks.Select(c => c.Status));
        IsRunning = false;
        IsComplete = true;
        OnPropertyChanged(nameof(CanContinue));
    }

    private static async Task RunOneAsync(PreflightCheckRow row, Func<Task<PreflightResult>?> probe)
    {
        row.Status = PreflightStatus.Running;
        try
        {
            var task = probe();
            // A null task only arises when the service is null, because the lambdas use the
            // null-conditional call.
            if (task is null)
            {
                row.Status = PreflightStatus.Warning;
                row.Detail = "Not configured";
                return;
            }
            var result = await task.ConfigureAwait(true);
            row.Status = result.Status;
            row.Detail = result.Detail;
        }
        catch
        {
            // An unexpected probe throw becomes a Warning row.
            row.Status = PreflightStatus.Warning;
            row.Detail = "Check failed";
        }
    }
}
