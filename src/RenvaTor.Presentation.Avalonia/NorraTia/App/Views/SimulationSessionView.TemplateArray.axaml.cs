/*
 * Builds a fixed array of text templates for the session view, each making a new TextBlock per
 * item that is bound to a named property or to the item itself. Entries differ only in binding
 * path, wrapping and bottom spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    private static readonly IDataTemplate[] TextTemplates =
    {
        TextTemplate("Title"),
        TextTemplate(null),
        TextTemplate(null),
        TextTemplate(null),
        TextTemplate("Title"),
        TextTemplate("Subtitle"),
        TextTemplate("Metrics"),
        TextTemplate("Status", wrap: false),
        TextTemplate(null),
        TextTemplate("Detail"),
        TextTemplate(null, bottomMargin: 6),
        TextTemplate(null),
        TextTemplate("Title"),
        TextTemplate(null),
        TextTemplate(null),
        TextTemplate(null, bottomMargin: 6),
        TextTemplate(null, bottomMargin: 6),
        TextTemplate("Summary", wrap: false)
    };

    /// <summary>
    /// A null path yields an empty Binding, so the TextBlock shows the whole data item rather than
    /// one of its properties.
    /// </summary>
    private static IDataTemplate TextTemplate(string? path, bool wrap = true, double bottomMargin = 0) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = path is null ? new Binding() : new Binding(path)
            };
            // Wrapping is on by default; only the Status and Summary entries turn it off.
            if (wrap)
            {
                text.TextWrapping = TextWrapping.Wrap;
            }
            // A zero or negative margin leaves the TextBlock's default margin unchanged.
            if (bottomMargin > 0)
            {
                text.Margin = new Thickness(0, 0, 0, bottomMargin);
            }
            return text;
        });
}
