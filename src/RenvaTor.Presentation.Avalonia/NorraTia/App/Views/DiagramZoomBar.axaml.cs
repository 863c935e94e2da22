using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using NorraTia.App.TrackEditor;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Zoom controls for the track diagram: zoom in/out, zoom to fit,
    /// plus a keyboard hint (+ / - / F).
    /// </summary>
    public partial class DiagramZoomBar : UserControl
    {
        /// <summary>
        /// Styled property so the host view can bind the bar to its diagram; while it is null every
        /// button click does nothing.
        /// </summary>
        public static readonly StyledProperty<TrackEditorControl?> TargetProperty =
            AvaloniaProperty.Register<DiagramZoomBar, TrackEditorControl?>(nameof(Target));

        public DiagramZoomBar()
        {
            InitializeComponent();
        }

        public TrackEditorControl? Target
        {
            get => GetValue(TargetProperty);
            set => SetValue(TargetProperty, value);
        }

        private void OnZoomIn(object? sender, RoutedEventArgs e) =>
            Drive(target => target.ZoomIn());

        private void OnZoomOut(object? sender, RoutedEventArgs e) =>
            Drive(target => target.ZoomOut());

        private void OnZoomToFit(object? sender, RoutedEventArgs e) =>
            Drive(target => target.ZoomToFit());

        /// <summary>
        /// The bar lives outside the diagram, so focus the diagram afterwards —
        /// otherwise the +/-/F keyboard shortcuts silently stop working.
        /// </summary>
        private void Drive(Action<TrackEditorControl> command)
        {
            // Read once so the command and the focus call act on the same control even if Target
            // changes meanwhile.
            var target = Target;
            if (target == null)
            {
                // No diagram attached: skip both the command and the focus change.
                return;
            }
            command(target);
            // Focus only after the command has run.
            target.Focus();
        }
    }
}
