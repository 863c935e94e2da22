/*
 * Builds a simulation session view model from three runtime stores and turns its property-change
 * notifications into view updates. Redundancy and alarm changes re-run the presentation mode.
 * Historian changes re-run the verification workspace mode. Trace, rate, sample and card counts
 * mark the sequence overlay stale. The stale flag is also set when the view is attached to the
 * visual tree. It is cleared in the layout-updated handler only once the overlay, scroll band and
 * event canvas all have a positive size, and then the view model syncs its overlay layout against
 * those controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using NorraTia.Presentation.Core.ViewModels;
using System;
using System.Diagnostics;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// True while a sequence overlay sync is owed; InvalidateSequenceOverlayLayout sets it and only
    /// OnLayoutUpdated clears it, after its size check passes.
    /// </summary>
    private bool _layoutRefreshPending;

    /// <summary>
    /// Delegates to the store-taking constructor, using the runtimes created by the standalone
    /// factory.
    /// </summary>
    public SimulationSessionView() : this(RenvaTorUiToolkit.Windows.App.Shell.StandaloneRuntimeFactory.CreateRuntimes())
    {
    }

    public SimulationSessionView(
        IRuntimeStore desktopStore,
        IRuntimeStore tabletStore,
        IRuntimeStore handheldStore)
    {
        Startup.AppStartup.ConfigureXamlValidation();
        Debug.WriteLine("[SimulationSessionView] InitializeComponent");
        // XAML is loaded before the layout handler is attached and the view model is created, so
        // named controls such as HistorianSequenceOverlay exist by the time OnLayoutUpdated reads
        // them.
        AvaloniaXamlLoader.Load(this);
        LayoutUpdated += OnLayoutUpdated;

        var viewModel = new SimulationSessionViewModel(desktopStore, tabletStore, handheldStore);
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SimulationSessionViewModel.IsRedundantOperator)
                or nameof(SimulationSessionViewModel.HasMinimumReadReadiness)
                or nameof(SimulationSessionViewModel.RedundancyConnectionSummary)
                or nameof(SimulationSessionViewModel.HasCompetingLineAlarms)
                or nameof(SimulationSessionViewModel.PreferredAlarmLineName)
                or nameof(SimulationSessionView))
            {
                UpdatePresentationMode(viewModel);
            }

            if (args.PropertyName is nameof(SimulationSessionViewModel.ComputedAnalysisTraces)
                or nameof(SimulationSessionViewModel.ComputedAnalysisEventsPerSecond)
                or nameof(SimulationSessionViewModel.ComputedAnalysisBytesPerSecond)
                or nameof(SimulationSessionViewModel.DesktopRawFrameSampleCount)
                or nameof(SimulationSessionViewModel.TabletRawFrameSampleCount)
                or nameof(SimulationSessionViewModel.HandheldRawFrameSampleCount)
                or nameof(SimulationSessionViewModel.DesktopSignalCardCount)
                or nameof(SimulationSessionViewModel.TabletSignalCardCount)
                or nameof(SimulationSessionViewModel.HandheldSignalCardCount))
            {
                RequestSequenceDependentLayout();
            }

            if (args.PropertyName is nameof(SimulationSessionViewModel.HistorianState)
                or nameof(SimulationSessionViewModel.SelectedHistorianDataset)
                or nameof(SimulationSessionViewModel.HistorianCaptureCount)
                or nameof(SimulationSessionViewModel.UsingSampleHistorianBundle))
            {
                // Historian changes affect both the workspace mode and the overlay contents, so
                // both updates run.
                UpdateVerificationWorkspaceMode(viewModel);
                RequestSequenceDependentLayout();
            }
        };

        // The handler above only reacts to later changes, so both modes are computed once here;
        // activation runs last so its notifications reach a subscribed handler with DataContext
        // already set.
        DataContext = viewModel;
        UpdatePresentationMode(viewModel);
        UpdateVerificationWorkspaceMode(viewModel);
        viewModel.ActivateCommand.Execute(null);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Attachment only marks the overlay stale; the sync waits for a layout pass in which all
        // three controls have been measured.
        InvalidateSequenceOverlayLayout();
        RequestSequenceDependentLayout();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        // Returning early keeps the flag set, so a pass where any control is still 0 wide or 0
        // high, such as a collapsed canvas, just defers the sync to a later pass.
        if (!_layoutRefreshPending
            || DataContext is not SimulationSessionViewModel vm
            || HistorianSequenceOverlay.Bounds.Width <= 0
            || HistorianSequenceOverlay.Bounds.Height <= 0
            || SequenceBandScroll.Bounds.Width <= 0
            || SequenceBandScroll.Bounds.Height <= 0
            || SequenceEventCanvas.Bounds.Width <= 0
            || SequenceEventCanvas.Bounds.Height <= 0)
        {
            return;
        }

        // The flag is cleared before the sync, so layout passes caused by the sync itself do not
        // run it again unless a new request arrives.
        _layoutRefreshPending = false;
        vm.SyncSequenceOverlayLayout(HistorianSequenceOverlay, SequenceEventCanvas);
    }

    private void InvalidateSequenceOverlayLayout()
    {
        _layoutRefreshPending = true;
        // Posts an empty action to the UI dispatcher and discards the returned task; the sync
        // itself still happens only in OnLayoutUpdated.
        _ = Dispatcher.UIThread.InvokeAsync(() => { });
    }

    private void RequestSequenceDependentLayout()
    {
        InvalidateSequenceOverlayLayout();
    }

    /// <summary>
    /// Factories for TextBlocks whose Text is bound either to the data context item itself or to a
    /// named property path.
    /// </summary>
    private static class TemplateTextBlocks
    {
        private static readonly Thickness RowMargin = new(0, 3, 0, 3);

        public static TextBlock WrappedItem()
        {
            return BindText(new TextBlock { TextWrapping = TextWrapping.Wrap }, null);
        }

        public static TextBlock WrappedItemWithMargin()
        {
            return BindText(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = RowMargin }, null);
        }

        public static TextBlock WrappedProperty(string path)
        {
            return BindText(new TextBlock { TextWrapping = TextWrapping.Wrap }, path);
        }

        public static TextBlock PlainProperty(string path)
        {
            return BindText(new TextBlock(), path);
        }

        private static TextBlock BindText(TextBlock textBlock, string? path)
        {
            // A path-less Binding binds Text to the DataContext object itself; with a path such as
            // "Name", it binds to that property of the DataContext.
            textBlock.Bind(TextBlock.TextProperty, path is null ? new Binding() : new Binding(path));
            return textBlock;
        }
    }
}
