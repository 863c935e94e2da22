/*
 * Shows the local node's capability. RefreshCoreAsync fetches it from an optional service and
 * turns it into a status line. The benchmark command asks the service to start a measurement,
 * shows the service's reply, then refreshes. With no service, refresh reports that it is not
 * configured and the command stays disabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class NodeCapabilityViewModel : PollingViewModelBase
{
    private readonly INodeCapabilityService? _nodes;

    public NodeCapabilityViewModel(INodeCapabilityService? nodes = null) : base()
    {
        _nodes = nodes;
        // Starts the first load as soon as the view model is built; the constructor does not await
        // it.
        RefreshNow();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalibrated))]
    [NotifyPropertyChangedFor(nameof(HasDetails))]
    private NodeCapabilityView? _capability;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalibrated))]
    private bool _isLoading = true;

    [ObservableProperty] private string _statusText = "Loading node capability…";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunBenchmarkCommand))]
    private bool _isRunRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRunStatus))]
    private string _runStatusText = "";

    /// <summary>
    /// Comparing with true makes a null capability count as not calibrated.
    /// </summary>
    public bool IsCalibrated => Capability?.IsCalibrated == true;
    public bool HasDetails => Capability?.Details is { Count: > 0 };
    public bool HasRunStatus => RunStatusText.Length > 0;

    protected override async Task RefreshCoreAsync()
    {
        IsLoading = true;
        try
        {
            if (_nodes == null)
            {
                Capability = null;
                StatusText = "Node capability service is not configured.";
                return;
            }

            Capability = await _nodes.GetLocalNodeCapabilityAsync();
            // Checked in order: running first, then calibrated, otherwise not yet calibrated; a
            // null capability falls through to the last message.
            StatusText = Capability?.IsRunning == true
                ? "Measuring this computer now. The values below are from the previous run until it finishes."
                : Capability?.IsCalibrated == true
                    ? $"{Capability.NodeName} · {Capability.ConfigTier} · {Capability.AssignedWorkloads.Count} workload(s)"
                    : "Not calibrated yet: this computer measures itself shortly after RenvaTor starts.";
        }
        catch (Exception ex)
        {
            // On failure, stale data is cleared and the exception message becomes the status.
            Capability = null;
            StatusText = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Disables the command while a request is in flight; NotifyCanExecuteChangedFor re-evaluates
    /// it whenever IsRunRequested changes.
    /// </summary>
    private bool CanRunBenchmark() => _nodes is not null && !IsRunRequested;

    [RelayCommand(CanExecute = nameof(CanRunBenchmark))]
    private async Task RunBenchmark()
    {
        if (_nodes is null) return;
        IsRunRequested = true;
        try
        {
            var request = await _nodes.RunBenchmarkAsync();
            RunStatusText = request.Message;
        }
        catch (Exception ex)
        {
            RunStatusText = ex.Message;
        }
        finally
        {
            // Reset even when the request fails, so the command becomes available again.
            IsRunRequested = false;
        }

        // Reloads the capability so the status reflects the request just made.
        await RefreshNow();
    }
}
