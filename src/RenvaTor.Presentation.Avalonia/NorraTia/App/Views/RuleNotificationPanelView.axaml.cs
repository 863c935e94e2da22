/*
 * Code-behind for a panel that exports the view model's shown message history to the clipboard or
 * to a text file the user picks, and reports the outcome back through ReportExport. Each handler
 * snapshots the text before its first await. After each await it reports only if DataContext is
 * still the same model. Saving also compares ExportGeneration, so a history that changed during
 * the save leads to no write and no report.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using NorraTia.App.ViewModels;
using System.IO;
using System.Text;

namespace NorraTia.App.Views;

public partial class RuleNotificationPanelView : UserControl
{
    public RuleNotificationPanelView()
    {
        InitializeComponent();
    }

    private async void CopyHistory(object sender, RoutedEventArgs args)
    {
        // Returns silently when DataContext is another type or HasMessages is false.
        if (DataContext is not RuleNotificationPanelViewModel { HasMessages: true } model)
        {
            return;
        }

        // The text is taken now, so what gets copied is what was shown at the click.
        string text = model.ExportDisplayedHistory();

        try
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

            if (clipboard is null)
            {
                model.ReportExport("The clipboard is unavailable.");
                return;
            }

            await clipboard.SetTextAsync(text);

            // DataContext may have been replaced during the await; a stale model gets no report.
            if (ReferenceEquals(DataContext, model))
            {
                model.ReportExport("Shown message history copied.");
            }
        }
        catch
        {
            if (ReferenceEquals(DataContext, model))
            {
                model.ReportExport("Message history could not be copied. Try again.");
            }
        }
    }

    private async void SaveHistory(object sender, RoutedEventArgs args)
    {
        if (DataContext is not RuleNotificationPanelViewModel { HasMessages: true } model)
        {
            return;
        }

        string text = model.ExportDisplayedHistory();

        // If the generation was 3 here and is 4 after the picker closes, the save stops before
        // writing anything.
        long generation = model.ExportGeneration;

        try
        {
            IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;

            if (provider is null || !provider.CanSave)
            {
                model.ReportExport("File saving is unavailable in this window.");
                return;
            }

            FilePickerSaveOptions options = new FilePickerSaveOptions
            {
                Title = "Save shown rule message history",
                SuggestedFileName = "RenvaTor-rule-messages.txt",
                DefaultExtension = "txt",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType("Text document")
                    {
                        Patterns = ["*.txt"]
                    }
                ]
            };

            using IStorageFile? file =
                await provider.SaveFilePickerAsync(options);

            // A null file means the picker was cancelled, which ends the save without a message.
            if (file is null
                || !ReferenceEquals(DataContext, model)
                || model.ExportGeneration != generation)
            {
                return;
            }

            await using Stream stream = await file.OpenWriteAsync();
            // Truncating stops a longer existing file from keeping its old trailing bytes.
            stream.SetLength(0);

            // UTF8Encoding(false) writes no byte order mark.
            await using StreamWriter writer =
                new StreamWriter(stream, new UTF8Encoding(false));

            await writer.WriteAsync(text);
            // Flushing before the success report lets write errors reach the catch first.
            await writer.FlushAsync();

            if (ReferenceEquals(DataContext, model)
                && model.ExportGeneration == generation)
            {
                model.ReportExport("Shown message history saved to the selected file.");
            }
        }
        catch
        {
            // Any failure is reported only while the model and generation still match.
            if (ReferenceEquals(DataContext, model)
                && model.ExportGeneration == generation)
            {
                model.ReportExport("Message history could not be saved. Try again.");
            }
        }
    }
}
