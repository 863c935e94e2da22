/*
 * Window code-behind that resets the field scroll when the section changes, falls back to the
 * first section when none is selected, and refuses to close while saving.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using NorraTia.App.ViewModels;
using System.ComponentModel;

namespace NorraTia.App.Views;

public partial class BlockPropertiesWindow : Window
{
    public BlockPropertiesWindow()
    {
        InitializeComponent();
        BlockSections.SelectionChanged += (_, _) =>
        {
            BlockFieldsScroll.Offset = default;
            if (BlockSections.SelectedItem is null)
            {
                // Posted rather than run inline, so the null check repeats after the current
                // selection change has finished.
                Dispatcher.UIThread.Post(() =>
                {
                    if (BlockSections.SelectedItem is null
                        && DataContext is BlockPropertiesDialogViewModel model
                        && model.Editor.Sections.Count > 0)
                    {
                        model.SelectedSection = model.Editor.Sections[0];
                    }
                });
            }
        };
        Closing += (_, e) =>
        {
            // Closing is cancelled while a save is running.
            if (DataContext is BlockPropertiesDialogViewModel { IsSaving: true })
                e.Cancel = true;
        };
    }
}
