/*
 * Builds small Avalonia controls whose content comes from bindings rather than fixed values,
 * grouped in a private static class nested in the partial view. Each method returns a new
 * TextBlock or CheckBox on every call, so no instance is shared between callers. Named paths such
 * as Name or Status resolve against the control's DataContext. The bindings without a path display
 * the DataContext object itself. Beyond the bound property, the builders differ only in text
 * wrapping and in a margin that spaces blocks vertically.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    /// <summary>
    /// Holds no state, so every builder is independent and can be called in any order.
    /// </summary>
    private static class SessionItemTemplates
    {
        public static Control BuildNameText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            };
        }

        /// <summary>
        /// Wrap lets long text break across lines within the available width instead of running
        /// past it; the Details, Message and Notes builders rely on the same setting.
        /// </summary>
        public static Control BuildDescriptionText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// An empty Binding has no path, so the text is the DataContext itself converted to a
        /// string; the 8-unit bottom margin separates it from whatever follows.
        /// </summary>
        public static Control BuildItemHeaderText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };
        }

        public static Control BuildStatusText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Status")
            };
        }

        /// <summary>
        /// Builds the same control as BuildNameText and BuildNameCaption, a non-wrapping TextBlock
        /// bound to Name.
        /// </summary>
        public static Control BuildNameLabel()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            };
        }

        public static Control BuildValueText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Value")
            };
        }

        public static Control BuildDetailsText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Details"),
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static Control BuildMessageText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Message"),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Uses the same path-less binding as the header, but the 8-unit margin sits on top instead
        /// of at the bottom.
        /// </summary>
        public static Control BuildItemFooterText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
        }

        public static Control BuildValueLabel()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Value")
            };
        }

        public static Control BuildTimestampText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Timestamp")
            };
        }

        /// <summary>
        /// TwoWay makes toggling the box write back to IsSelected on the bound item, while Label
        /// only fills the content; the 4-unit bottom margin spaces stacked options.
        /// </summary>
        public static Control BuildOptionCheckBox()
        {
            return new CheckBox
            {
                [!ContentControl.ContentProperty] = new Binding("Label"),
                [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            };
        }

        public static Control BuildNotesText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Notes"),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Path-less binding like the header and footer, with a smaller 5-unit bottom gap between
        /// consecutive entries.
        /// </summary>
        public static Control BuildItemText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
            };
        }

        public static Control BuildTitleText()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Title")
            };
        }

        public static Control BuildNameCaption()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            };
        }
    }
}
