using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.FirstRun;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The read-only first-run diagnostics panel's state, read through
/// <see cref="IFirstRunDiagnostics"/>. It presents the milestone lines with the report's
/// summary. The ViewModel auto-refreshes on creation and re-reads on demand (Refresh); a
/// read that throws surfaces as a refusal sentence rendered as one line, so the panel never
/// crashes the shell.
/// </summary>
public sealed partial class FirstRunDiagnosticsViewModel : ObservableObject
{
    private readonly IFirstRunDiagnostics _diagnostics;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isReading;

    public FirstRunDiagnosticsViewModel(IFirstRunDiagnostics diagnostics)
    {
        _diagnostics = diagnostics;
        // A null service leaves Ready already complete, so awaiting it never hangs; no read is
        // attempted and Summary stays "Reading…".
        Ready = diagnostics is null ? Task.CompletedTask : RefreshAsync();
    }

    /// <summary>Completes once the initial refresh has ended (never faults).</summary>
    public Task Ready { get; }

    public bool IsAvailable => _diagnostics is not null;

    /// <summary>The milestone lines, in the report's order.</summary>
    public ObservableCollection<FirstRunLine> Lines { get; } = new();

    /// <summary>The report's summary line, or a refusal sentence when unread.</summary>
    [ObservableProperty] private string _summary = "Reading…";

    /// <summary>The ledger note of the last read, if any.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNote))] private string? _note;

    public bool HasNote => !string.IsNullOrEmpty(Note);

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task Refresh() => RefreshAsync();

    private bool CanRefresh() => IsAvailable && !IsReading;

    private async Task RefreshAsync()
    {
        // Guards the constructor read and the command alike: a second call while one is in flight
        // returns at once instead of interleaving Clear and Add on Lines.
        if (_diagnostics is null || IsReading)
        {
            return;
        }

        IsReading = true;
        try
        {
            FirstRunDiagnosticsRead read;
            try
            {
                read = await _diagnostics.ReadAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                read = new FirstRunDiagnosticsRead(
                    null,
                    "The first-run milestones could not be read (" + ex.GetType().Name
                    + "). Refresh to retry.",
                    null);
            }

            // Lines are cleared before branching, so a failed read never leaves the previous
            // report's milestones beside a refusal.
            Lines.Clear();
            if (read.Report is { } report)
            {
                foreach (FirstRunLine line in report.Lines)
                {
                    Lines.Add(line);
                }

                Summary = report.Summary;
            }
            else
            {
                // Falls back to a fixed sentence when the read has neither a report nor a refusal.
                Summary = read.Refusal ?? "The first-run milestones could not be read.";
            }

            Note = read.LedgerNote;
        }
        finally
        {
            // Clearing the flag in finally re-enables RefreshCommand even if applying the result
            // throws.
            IsReading = false;
        }
    }
}
