using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.VisualTree;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// Tray of hardware objects that have no place on the plan yet. A left press on a row selects it and
/// starts a drag that carries the object's target id. The press handler sits on the ListBox in the
/// tunnel phase, so it sees the press before the row container does.
/// </summary>
public partial class UnplacedHardwareTrayView : UserControl
{
    // In-process drag format.
    public static readonly DataFormat<string> DragFormat = DataFormat.CreateInProcessFormat<string>(
        "RenvaTor.UnplacedHardware");

    public UnplacedHardwareTrayView()
    {
        InitializeComponent();
        // Registered after InitializeComponent, which is what assigns TrayRows.
        TrayRows.AddHandler(
            InputElement.PointerPressedEvent,
            OnRowPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs args)
    {
        // Only a left press selects or drags; other buttons return unhandled and reach the ListBox
        // as usual.
        if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        var row = RowUnder(args.Source);
        // Set here so the selection and the drag payload cannot disagree.
        if (row is null || DataContext is not UnplacedHardwareTrayViewModel vm) return;
        vm.SelectedRow = row;

        var transfer = CreateDragData(row.TargetId);
        _ = Drag(args, transfer);
    }

    // The drag is not awaited by the caller, so any exception it raises is swallowed here.
    private static async Task Drag(PointerPressedEventArgs args, DataTransfer transfer)
    {
        try
        {
            // Resumes on the UI thread; the drop result is discarded, so nothing here depends on
            // the effect.
            _ = await DragDrop.DoDragDropAsync(args, transfer, DragDropEffects.Move).ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
    }

    public static DataTransfer CreateDragData(Guid targetId)
    {
        // "D" gives the hyphenated 8-4-4-4-12 form without braces, which Guid.Parse reads back.
        var item = DataTransferItem.Create(DragFormat, targetId.ToString("D"));
        // Text-only readers get a fixed label, not the id.
        item.SetText("RenvaTor hardware");
        var transfer = new DataTransfer();
        transfer.Add(item);
        return transfer;
    }

    private static UnplacedHardwareRow? RowUnder(object? source)
    {
        if (source is not Visual visual) return null;
        // Nearest ListBoxItem from the pressed element upward; presses outside any row yield null.
        return visual.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()
            ?.DataContext as UnplacedHardwareRow;
    }
}
