/*
 * Lets the user save a driver-usage package from the bound view model to a file they pick, and
 * reports each outcome back through that view model. The handler checks the data context and
 * export flag, gets the package bytes, opens the window's save picker, then writes the file. After
 * each await it checks that the same view model is still bound before it goes on.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public sealed partial class HardwareConnectionsView : UserControl
{
    public HardwareConnectionsView()
    {
        InitializeComponent();
    }

    private async void ExportDriverUsage(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (DataContext is not UserAccountViewModel model || !model.CanExportDriverUsage)
        {
            return;
        }

        try
        {
            var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storage is null || !storage.CanSave)
            {
                model.ReportDriverUsage("File saving is unavailable in this window.");
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, which DataContext and the picker
            // need; a null package ends the export without a message.
            var (package, suggestedName) = await model.PrepareDriverUsageExportAsync().ConfigureAwait(true);
            if (package is null || !ReferenceEquals(DataContext, model))
            {
                return;
            }

            using var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save hardware driver use for NorraTia",
                SuggestedFileName = suggestedName,
                DefaultExtension = "zip",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType("NorraTia usage export")
                    {
                        Patterns = ["*.rspu.zip", "*.zip"],
                    },
                ],
            }).ConfigureAwait(true);
            // The picker returns null on cancel, and the view can be rebound while the dialog is
            // open.
            if (file is null || !ReferenceEquals(DataContext, model))
            {
                model.ReportDriverUsage("Export not saved. The same records are included the next time you export.");
                return;
            }

            await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
            // Truncating matters when overwriting, so that a shorter package leaves no trailing
            // bytes from the old file.
            stream.SetLength(0);
            await stream.WriteAsync(package).ConfigureAwait(true);
            await stream.FlushAsync().ConfigureAwait(true);
            model.ReportDriverUsage("Saved. Upload the file on NorraTia from a connected computer (Admin, Telemetry, Air-gap import).");
        }
        catch
        {
            // Errors from preparing, picking or writing all land here and are only reported if the
            // same model is still bound.
            if (ReferenceEquals(DataContext, model))
            {
                model.ReportDriverUsage("The export could not be saved. Choose another place and try again.");
            }
        }
    }
}
