/*
 * Three code-built item templates for the cargo view, each creating a fresh control tree per item
 * and ignoring the template's parameters, so the text comes only from bindings resolved against
 * the item's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;
using NorraTia.App.Services;

namespace NorraTia.App.Views;

public partial class PhysicalStationCargoView : UserControl
{
    /// <summary>
    /// The path-less Binding targets the data context itself, so each hint item's own value becomes
    /// the text.
    /// </summary>
    public static readonly FuncDataTemplate<object> HintRowTemplate = new((_, _) =>
        new Border
        {
            Classes = { "row" },
            Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock
            {
                Classes = { "hint" },
                [!TextBlock.TextProperty] = new Binding()
            }
        });

    /// <summary>
    /// Looked up by name at runtime, so any item exposing Description fits; wrapping grows long
    /// text downward.
    /// </summary>
    public static readonly FuncDataTemplate<object> WrappedDescriptionTemplate = new((_, _) =>
        new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Description")
        });

    /// <summary>
    /// Same by-name lookup, for Title, without wrapping.
    /// </summary>
    public static readonly FuncDataTemplate<object> TitleTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title")
        });
}
