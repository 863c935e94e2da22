/*
 * Avalonia user control whose only logic closes its view model when the control leaves the visual
 * tree.
 */
using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class TrainMovementDiagnosisView : UserControl
{
    public TrainMovementDiagnosisView()
    {
        InitializeComponent();
        DetachedFromVisualTree += OnDetached;
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Data contexts of any other type are left open.
        if (DataContext is ViewModels.TrainMovementDiagnosisViewModel viewModel)
            viewModel.Close();
    }
}
