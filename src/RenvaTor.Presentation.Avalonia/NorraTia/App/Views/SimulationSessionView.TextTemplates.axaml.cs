/*
 * Builds a fresh TextBlock for each item template in the session view. Each one binds its Text
 * either to the item itself or to the item's Label, Detail or Caption property. Every factory
 * returns a new control on each call, because a control can have only one parent, so each
 * templated item needs its own instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    private static class TextTemplates
    {
        /// <summary>
        /// These property names are looked up on the data context when the binding is resolved, so
        /// a mismatch is not caught at compile time.
        /// </summary>
        private const string LabelPath = "Label";
        private const string DetailPath = "Detail";
        private const string CaptionPath = "Caption";

        /// <summary>
        /// The ! indexer applies the Binding to TextProperty, with the control's DataContext as its
        /// source.
        /// </summary>
        public static TextBlock LabelText() => new() { [!TextBlock.TextProperty] = new Binding(LabelPath) };

        /// <summary>
        /// An empty Binding has no path, so the text is the data context itself, converted to a
        /// string. Thickness(0, 3) adds 3 above and below, with no side margin.
        /// </summary>
        public static TextBlock SpacedItemText() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3) };
        /// <summary>
        /// Builds the same control as SpacedItemText; the numbered variants in this class differ
        /// only in name.
        /// </summary>
        public static TextBlock SpacedItemTextSecond() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3) };

        public static TextBlock WrappedItemText() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };

        public static TextBlock WrappedLabelText() => new() { [!TextBlock.TextProperty] = new Binding(LabelPath), TextWrapping = TextWrapping.Wrap };
        public static TextBlock WrappedLabelTextSecond() => new() { [!TextBlock.TextProperty] = new Binding(LabelPath), TextWrapping = TextWrapping.Wrap };

        public static TextBlock WrappedDetailText() => new() { [!TextBlock.TextProperty] = new Binding(DetailPath), TextWrapping = TextWrapping.Wrap };

        public static TextBlock WrappedItemTextSecond() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };
        public static TextBlock WrappedItemTextThird() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };
        public static TextBlock WrappedItemTextFourth() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };
        public static TextBlock WrappedItemTextFifth() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };
        public static TextBlock WrappedItemTextSixth() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };

        public static TextBlock SpacedItemTextThird() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3) };

        /// <summary>
        /// Unlike WrappedCaptionText, this leaves TextWrapping at its default.
        /// </summary>
        public static TextBlock CaptionText() => new() { [!TextBlock.TextProperty] = new Binding(CaptionPath) };
        public static TextBlock CaptionTextSecond() => new() { [!TextBlock.TextProperty] = new Binding(CaptionPath) };

        public static TextBlock WrappedCaptionText() => new() { [!TextBlock.TextProperty] = new Binding(CaptionPath), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Thickness(0, 4) gives 4 above and below, one more than the spaced variants.
        /// </summary>
        public static TextBlock WideSpacedItemText() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4) };

        public static TextBlock WrappedItemTextSeventh() => new() { [!TextBlock.TextProperty] = new Binding(), TextWrapping = TextWrapping.Wrap };
    }
}
