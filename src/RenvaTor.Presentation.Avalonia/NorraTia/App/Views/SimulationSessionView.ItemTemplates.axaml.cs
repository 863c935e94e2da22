/*
 * Builds the TextBlock controls that serve as item templates for the session view, each bound to a
 * property of the current item or to the item itself. Every public builder passes through
 * CreateText and varies only the binding path, the wrapping and the margin. BuildDetail also
 * switches style classes according to the item's availability.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    private static class ItemTemplates
    {
        /// <summary>
        /// An empty-path Binding binds to the data context itself, so the item is shown as a whole,
        /// with 6 units of space above and below.
        /// </summary>
        public static Control BuildNote() =>
            CreateText(new Binding(), true, new Thickness(0, 6, 0, 6));

        public static Control BuildTitle() =>
            CreateText(new Binding("Title"));

        public static Control BuildSummary() =>
            CreateText(new Binding("Summary"));

        public static Control BuildDetail()
        {
            var text = CreateText(new Binding("Detail"), true, new Thickness(0, 0, 0, 4));
            // The two opposite bindings give an unavailable item the "hint" class and an available
            // one the "body" class.
            text.BindClass("hint", new Binding("!IsAvailable"), null);
            text.BindClass("body", new Binding("IsAvailable"), null);
            return text;
        }

        public static Control BuildStatus() =>
            CreateText(new Binding("Status"));

        public static Control BuildDisplayName() =>
            CreateText(new Binding("DisplayName"));

        public static Control BuildMessage() =>
            CreateText(new Binding("Message"), true);

        public static Control BuildSpacedNote() =>
            CreateText(new Binding(), true, new Thickness(0, 3, 0, 3));

        public static Control BuildWrappedMessage() =>
            CreateText(new Binding("Message"), true);

        public static Control BuildSpacedEntry() =>
            CreateText(new Binding(), true, new Thickness(0, 3, 0, 3));

        public static Control BuildWrappedNote() =>
            CreateText(new Binding(), true);

        public static Control BuildSecondDisplayName() =>
            CreateText(new Binding("DisplayName"));

        public static Control BuildThirdDisplayName() =>
            CreateText(new Binding("DisplayName"));

        public static Control BuildFourthDisplayName() =>
            CreateText(new Binding("DisplayName"));

        public static Control BuildFifthDisplayName() =>
            CreateText(new Binding("DisplayName"));

        /// <summary>
        /// The default margin is a zero Thickness, so builders that pass no margin get no extra
        /// spacing.
        /// </summary>
        private static TextBlock CreateText(Binding binding, bool wrap = false, Thickness margin = default)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, binding);
            if (wrap)
            {
                text.TextWrapping = TextWrapping.Wrap;
            }
            text.Margin = margin;
            return text;
        }
    }
}
