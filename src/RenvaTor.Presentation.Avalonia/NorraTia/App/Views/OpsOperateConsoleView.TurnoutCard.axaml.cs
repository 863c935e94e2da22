/*
 * Builds, in code, the card shown for each turnout item: a bordered panel with a header row and
 * two action buttons. Text in the card binds to the item the card is given as its DataContext,
 * while the buttons reach past it to the enclosing view's data through ConsoleBinding. Each button
 * hands the item itself to a command on that outer data, so one shared command serves every card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    // 运维预操作页（V245-55F 拆分） —— 全程只读预检查 + 只生成命令，绝不写硬件、绝不执行破坏命令、绝不执行 PowerShell。
    public partial class OpsOperateConsoleView : UserControl
    {
        /// <summary>
        /// Finds the nearest UserControl ancestor and prefixes the path with "DataContext.", so
        /// "CanGenerate" resolves as "DataContext.CanGenerate" on that control instead of on the
        /// card's own item.
        /// </summary>
        private static Binding ConsoleBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static Control BuildTurnoutCard()
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromUInt32(0x0DFFF8EB)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The border brush follows the resource, so it takes effect once the card can look the
            // resource up.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("RspGlassBorder"));

            var body = new StackPanel { Spacing = 6 };
            card.Child = body;

            // "*,Auto" lets the name take the spare width while the state text keeps its own width
            // at the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            body.Children.Add(header);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            header.Children.Add(title);
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));

            var state = new TextBlock { FontSize = 11 };
            header.Children.Add(state);
            Grid.SetColumn(state, 1);
            state.Bind(TextBlock.TextProperty, new Binding("StateText"));
            state.Bind(TextBlock.ForegroundProperty, state.GetResourceObservable("RspCreamDim"));

            // "*,*" gives both buttons equal halves of the row.
            var actions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 8
            };
            body.Children.Add(actions);

            var normal = new Button { Content = "Normal" };
            normal.Classes.Add("ghost");
            actions.Children.Add(normal);
            Grid.SetColumn(normal, 0);
            // Both buttons share the one CanGenerate flag, so they enable and disable together.
            normal.Bind(InputElement.IsEnabledProperty, ConsoleBinding("CanGenerate"));
            normal.Bind(Button.CommandProperty, ConsoleBinding("GenerateNormalCommand"));
            // A path-less binding yields the card's DataContext, so the command receives this
            // card's item.
            normal.Bind(Button.CommandParameterProperty, new Binding());

            var reverse = new Button { Content = "Reverse" };
            reverse.Classes.Add("ghost");
            actions.Children.Add(reverse);
            Grid.SetColumn(reverse, 1);
            reverse.Bind(InputElement.IsEnabledProperty, ConsoleBinding("CanGenerate"));
            reverse.Bind(Button.CommandProperty, ConsoleBinding("GenerateReverseCommand"));
            reverse.Bind(Button.CommandParameterProperty, new Binding());

            return card;
        }
    }
}
