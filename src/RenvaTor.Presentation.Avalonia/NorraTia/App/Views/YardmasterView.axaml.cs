/*
 * Keeps the YardScene control showing the current view model's scene in live mode. Wire is called
 * on both data-context change and visual-tree attachment, removes handlers from the previous view
 * model, then subscribes to the new one. Scene replacements rebind the control and repaint, while
 * refresh requests only repaint.
 */
using System.ComponentModel;
using Avalonia.Controls;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.Views;

/// <summary>Yardmaster view. Wires the editor to the live scene and repaints on change.</summary>
public partial class YardmasterView : UserControl
{
    private YardmasterViewModel? _vm;

    public YardmasterView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Wire(DataContext as YardmasterViewModel);
        AttachedToVisualTree += (_, _) => Wire(DataContext as YardmasterViewModel);
    }

    private void Wire(YardmasterViewModel? vm)
    {
        // Both events usually deliver the same instance, so this early return stops handlers being
        // subscribed twice.
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm is not null)
        {
            _vm.SceneRefreshRequested -= OnSceneRefreshRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }
        _vm = vm;
        if (_vm is null) return;
        YardScene.Scene = _vm.Scene;
        YardScene.SetMode(SwitchboardDisplayMode.Live);
        _vm.SceneRefreshRequested += OnSceneRefreshRequested;
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a Scene replacement rebinds; live mode is set again for the new scene before
        // repainting.
        if (e.PropertyName == nameof(YardmasterViewModel.Scene) && _vm is not null)
        {
            YardScene.Scene = _vm.Scene;
            YardScene.SetMode(SwitchboardDisplayMode.Live);
            YardScene.Refresh();
        }
    }

    private void OnSceneRefreshRequested(object? sender, System.EventArgs e) => YardScene.Refresh();
}
