/*
 * Wraps a block properties editor in a dialog and runs a save callback supplied by the caller. The
 * callback returns an error message or null. Null closes the dialog through CloseRequested, while
 * a message stays on screen as Error. While a save runs, IsSaving turns off CanInteract, which
 * disables both Apply and Cancel. The selected section follows changes to the editor's Sections
 * collection.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Linq;

namespace NorraTia.App.ViewModels;

/// <summary>One open properties editor for a track block.</summary>
public sealed partial class BlockPropertiesDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Returns null on success, otherwise the message to show as Error.
    /// </summary>
    private readonly Func<Task<string?>> save;

    public BlockPropertiesDialogViewModel(
        string name,
        string classification,
        BlockPropertiesViewModel editor,
        Func<Task<string?>> save)
    {
        Title = name;
        Classification = classification;
        Editor = editor;
        this.save = save;

        // A freshly opened properties window shows the first section, never the one the
        // operator left selected last time.
        SelectedSection = editor.Sections.FirstOrDefault();

        editor.Sections.CollectionChanged += (_, change) =>
        {
            // A section just added becomes the selected one.
            if (change.NewItems is { Count: > 0 })
            {
                // When several sections arrive in one change, the last of them becomes selected.
                SelectedSection = change.NewItems[change.NewItems.Count - 1] as BlockPropertiesSection;
            }
            else
            {
                // When the selected section is gone, fall back to the first one.
                var selected = SelectedSection;
                // Covers removals and resets. If no sections remain, the selection becomes null.
                if (selected is not null && !editor.Sections.Contains(selected))
                {
                    SelectedSection = editor.Sections.FirstOrDefault();
                }
            }
        };
    }

    public string Title { get; }

    /// <summary>What kind of thing the properties belong to.</summary>
    public string Classification { get; }

    public BlockPropertiesViewModel Editor { get; }
    public event EventHandler? CloseRequested;

    [ObservableProperty]
    private BlockPropertiesSection? _selectedSection;
    /// <summary>
    /// Each change of IsSaving re-checks CanExecute for both commands, so they grey out during a
    /// save.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand), nameof(CancelCommand))]
    private bool _isSaving;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public bool CanInteract => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ApplyAsync()
    {
        IsSaving = true;
        Error = null;
        try
        {
            // Resumes on the captured context, so the property updates that follow happen where
            // the save was started.
            Error = await save().ConfigureAwait(true);
            if (Error is null)
            {
                // Cleared before CloseRequested so handlers see an idle dialog. The finally block
                // sets it again.
                IsSaving = false;
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception)
        {
            // A thrown save keeps the dialog open with the draft intact. The exception itself is
            // not shown.
            Error = "The changes could not be confirmed. Your draft is still here. " +
                "Check the connection before trying again.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// While a save runs, this command is disabled, so it cannot close the dialog mid-save.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInteract))]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
