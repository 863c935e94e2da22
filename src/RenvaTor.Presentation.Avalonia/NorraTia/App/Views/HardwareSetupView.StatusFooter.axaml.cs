/*
 * Builds the footer strip of the hardware setup view in code instead of markup. It is a bordered
 * five-column grid whose text blocks bind by property name to the DataContext they inherit, and
 * whose colours come from named resources. BuildStatusFooter creates the whole tree and registers
 * one chip in the name scope it is given. BindResource ties each brush to a resource observable,
 * so colours follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorraTia.App.Views
{
    public partial class HardwareSetupView : UserControl
    {
        /// <summary>
        /// Builds the status strip shown along the bottom of the hardware setup page.
        /// </summary>
        private static Border BuildStatusFooter(INameScope nameScope)
        {
            // Only the top edge gets thickness, so the border draws a single separator line above
            // the footer, coloured by the resource bound just below.
            var footer = new Border
            {
                BorderThickness = new Thickness(0d, 1d, 0d, 0d),
                Padding = new Thickness(0d, 10d, 0d, 4d)
            };
            BindResource(footer, Border.BorderBrushProperty, "RspGlassBorder");

            // Star widths split the space in proportion 2:2:1:1:1, seven parts in total. At 700
            // pixels the first two columns get 200 each and the last three get 100 each, before
            // the 12-pixel right margins set on columns 0 through 3.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(2d, GridUnitType.Star),
                    new ColumnDefinition(2d, GridUnitType.Star),
                    new ColumnDefinition(1d, GridUnitType.Star),
                    new ColumnDefinition(1d, GridUnitType.Star),
                    new ColumnDefinition(1d, GridUnitType.Star)
                }
            };
            footer.Child = grid;

            // Column 0: summary title, address and optional note.
            var summaryPanel = new StackPanel
            {
                Spacing = 2d,
                Margin = new Thickness(0d, 0d, 12d, 0d)
            };
            grid.Children.Add(summaryPanel);
            Grid.SetColumn(summaryPanel, 0);

            var summaryTitle = new TextBlock();
            summaryPanel.Children.Add(summaryTitle);
            // These bindings give only a path and no source, so they resolve against the
            // DataContext the footer inherits once placed in the view.
            summaryTitle.Bind(TextBlock.TextProperty, new Binding("SummaryTitle"));
            summaryTitle.FontSize = 14d;
            summaryTitle.FontWeight = FontWeight.SemiBold;
            summaryTitle.TextWrapping = TextWrapping.Wrap;
            BindResource(summaryTitle, TextBlock.ForegroundProperty, "RspCream");

            var summaryAddress = new TextBlock();
            summaryPanel.Children.Add(summaryAddress);
            summaryAddress.Bind(TextBlock.TextProperty, new Binding("SummaryAddress"));
            summaryAddress.FontSize = 11d;
            // The family string lists fallbacks in order, so a later name is used when an earlier
            // font is not installed.
            summaryAddress.FontFamily = new FontFamily("Consolas, Menlo, monospace");
            BindResource(summaryAddress, TextBlock.ForegroundProperty, "RspCreamDim");

            var summaryNote = new TextBlock();
            summaryPanel.Children.Add(summaryNote);
            summaryNote.Bind(TextBlock.TextProperty, new Binding("SummaryNote"));
            // Visibility is driven by a separate boolean, so when HasSummaryNote is false the line
            // takes no space in the stack panel even if SummaryNote holds text.
            summaryNote.Bind(Visual.IsVisibleProperty, new Binding("HasSummaryNote"));
            summaryNote.FontSize = 11d;
            summaryNote.TextWrapping = TextWrapping.Wrap;
            BindResource(summaryNote, TextBlock.ForegroundProperty, "RspCreamDim");

            // Column 1.
            var scannerStatus = new TextBlock();
            grid.Children.Add(scannerStatus);
            Grid.SetColumn(scannerStatus, 1);
            scannerStatus.Bind(TextBlock.TextProperty, new Binding("ScannerStatusText"));
            scannerStatus.FontSize = 12d;
            scannerStatus.TextWrapping = TextWrapping.Wrap;
            scannerStatus.Margin = new Thickness(0d, 0d, 12d, 0d);
            BindResource(scannerStatus, TextBlock.ForegroundProperty, "RspCreamDim");

            // Column 2.
            var networkStatus = new TextBlock();
            grid.Children.Add(networkStatus);
            Grid.SetColumn(networkStatus, 2);
            networkStatus.Bind(TextBlock.TextProperty, new Binding("NetworkStatusText"));
            networkStatus.FontSize = 12d;
            networkStatus.TextWrapping = TextWrapping.Wrap;
            networkStatus.Margin = new Thickness(0d, 0d, 12d, 0d);
            BindResource(networkStatus, TextBlock.ForegroundProperty, "RspCreamDim");

            // Column 3: micro node state chip with detail and error lines.
            var microNodePanel = new StackPanel
            {
                Spacing = 3d,
                Margin = new Thickness(0d, 0d, 12d, 0d)
            };
            grid.Children.Add(microNodePanel);
            Grid.SetColumn(microNodePanel, 3);

            var microNodeStatusChip = new Border();
            microNodePanel.Children.Add(microNodeStatusChip);
            microNodeStatusChip.Name = "MicroNodeStatusChip";
            // Setting Name alone does not add a control built in code to a name scope. Registering
            // it in the caller's scope is what lets a lookup by this name find the chip.
            nameScope.Register("MicroNodeStatusChip", microNodeStatusChip);
            microNodeStatusChip.HorizontalAlignment = HorizontalAlignment.Left;
            // The fixed "state" class plus the two bound classes let styles choose the chip's
            // look. With both booleans false only "state" applies, and if both are true both
            // classes are present at once.
            microNodeStatusChip.Classes.Add("state");
            microNodeStatusChip.BindClass("live", new Binding("IsMicroNodeLive"), null);
            microNodeStatusChip.BindClass("opening", new Binding("IsMicroNodeOpening"), null);

            var microNodeStatusText = new TextBlock();
            // Unlike the other text blocks, this one gets no bound foreground here, so its colour
            // comes from styles or inheritance from the chip.
            microNodeStatusChip.Child = microNodeStatusText;
            microNodeStatusText.Bind(TextBlock.TextProperty, new Binding("MicroNodeStatusText"));
            microNodeStatusText.FontSize = 11d;
            microNodeStatusText.FontWeight = FontWeight.SemiBold;

            var microNodeDetail = new TextBlock();
            microNodePanel.Children.Add(microNodeDetail);
            microNodeDetail.Bind(TextBlock.TextProperty, new Binding("MicroNodeDetail"));
            microNodeDetail.Bind(Visual.IsVisibleProperty, new Binding("HasMicroNodeDetail"));
            microNodeDetail.FontSize = 11d;
            microNodeDetail.TextWrapping = TextWrapping.Wrap;
            BindResource(microNodeDetail, TextBlock.ForegroundProperty, "RspCreamDim");

            var microNodeError = new TextBlock();
            microNodePanel.Children.Add(microNodeError);
            microNodeError.Bind(TextBlock.TextProperty, new Binding("MicroNodeError"));
            microNodeError.Bind(Visual.IsVisibleProperty, new Binding("HasMicroNodeError"));
            microNodeError.FontSize = 11d;
            microNodeError.TextWrapping = TextWrapping.Wrap;
            BindResource(microNodeError, TextBlock.ForegroundProperty, "RspCreamDim");

            // Column 4.
            var lastProbe = new TextBlock();
            grid.Children.Add(lastProbe);
            Grid.SetColumn(lastProbe, 4);
            lastProbe.Bind(TextBlock.TextProperty, new Binding("LastProbeText"));
            lastProbe.FontSize = 12d;
            lastProbe.TextWrapping = TextWrapping.Wrap;
            BindResource(lastProbe, TextBlock.ForegroundProperty, "RspCreamDim");

            // The border is returned unattached; the caller places it in the page.
            return footer;
        }

        /// <summary>
        /// Used for every resource-driven colour in the footer.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
        {
            // GetResourceObservable looks the key up from the target's position in the tree and
            // emits a new value when resources change. Binding to it, instead of reading the
            // resource once, keeps brushes current when themes or resource dictionaries change.
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
