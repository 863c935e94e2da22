/*
 * Starts the view model's discovery when the control enters the visual tree and stops it when the
 * control leaves.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PairingView : UserControl
{
    public PairingView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // A DataContext set after attaching does not start discovery here.
        if (DataContext is PairingViewModel vm) vm.StartDiscoveryCommand.Execute(null);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // DataContext is read again here, so a view model swapped in after attaching is the one
        // that gets stopped.
        if (DataContext is PairingViewModel vm) vm.StopDiscoveryCommand.Execute(null);
    }
}
