/*
 * Builds the view's item templates in code. Two factory methods each return a FuncDataTemplate
 * that makes a fresh TextBlock per item, with its Text bound to a property path on that item. A
 * static array lists these templates in layout order. The constructor makes sure the view has a
 * PhysicalPassengerViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using NorraTia.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalPassengerView : UserControl
{
    public PhysicalPassengerView()
    {
        InitializeComponent();
        // A PhysicalPassengerViewModel already set by the markup loaded in InitializeComponent is
        // kept; any other DataContext, including null, is replaced by a new one.
        if (DataContext is not PhysicalPassengerViewModel vm)
        {
            DataContext = vm = new PhysicalPassengerViewModel();
        }
    }

    internal static class ItemTemplates
    {
        /// <summary>
        /// The templates bind against each item's own data, so these paths name properties on the
        /// item objects.
        /// </summary>
        private const string MessagePath = "Message";
        private const string DetailPath = "Detail";

        // Item templates of the view, in the order they appear in the layout.
        internal static readonly IDataTemplate[] All =
        {
            WrappedText(MessagePath),
            HintRow(MessagePath),
            WrappedText(DetailPath),
            WrappedText(DetailPath),
            HintRow(MessagePath),
            HintRow(null),
            HintRow(null),
            HintRow(null),
            HintRow(null),
            WrappedText(MessagePath),
            WrappedText(MessagePath),
            HintRow(MessagePath),
            HintRow(null),
        };

        /// <summary>
        /// A Binding with no path binds to the data context itself, so a null path shows the whole
        /// item, for example through its ToString text.
        /// </summary>
        private static Binding Bind(string? path) => path is null ? new Binding() : new Binding(path);

        // A plain text line that wraps.
        private static IDataTemplate WrappedText(string? path) =>
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = Bind(path),
                TextWrapping = TextWrapping.Wrap,
            });

        // A row with a hint text and some space below it; a null path shows the item itself.
        private static IDataTemplate HintRow(string? path) =>
            new FuncDataTemplate<object>((_, _) => new Border
            {
                Classes = { "row" },
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = Bind(path),
                    Classes = { "hint" },
                },
            });
    }
}
