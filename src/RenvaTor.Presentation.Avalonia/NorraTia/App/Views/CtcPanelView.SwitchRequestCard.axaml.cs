/*
 * Builds one bordered card as a control tree and returns it. The card is a rounded Border holding
 * a vertical StackPanel with four rows. The first row is a header grid with a bound title and two
 * chips, MANUAL and EXPIRED, whose visibility is bound. The second is a wrapped line that mixes
 * fixed and bound text runs. The third is a grid with a chip, a conditional "holds a route" note
 * and a bound value on the right. The last is a left-aligned "Attest as dispatcher" button. Every
 * control shares one XamlIlContext: its parent stack is pushed before a control's properties are
 * set and popped afterwards, and each binding or dynamic resource is made by setting
 * ProvideTargetProperty, calling ProvideValue, clearing it, then calling Bind. Each BeginInit is
 * matched by an EndInit, and children end before their parents.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CompiledAvaloniaXaml;
using System.Collections;

namespace NorraTia.App.Views
{
    public partial class CtcPanelView : UserControl
    {
        private partial class XamlClosure_8
        {
            /// <summary>
            /// Each call builds a new, independent card from scratch and returns its root Border
            /// typed as object, so two calls never share controls. The compiled bindings here name
            /// no source except the command binding, so they read from whatever DataContext the
            /// returned Border ends up with.
            /// </summary>
            public static object Build_6(global::System.IServiceProvider serviceProvider)
            {
                // The context comes from CreateContext for this serviceProvider. It carries the
                // parent stack, the name scope used for the Root lookup further down, and the
                // single ProvideTargetProperty slot that every ProvideValue call in this method
                // shares.
                XamlIlContext.Context<CtcPanelView> xamlIlContext = CreateContext(serviceProvider);
                // The root Border is recorded as IntermediateRoot before anything else, so it can
                // be reached through the context while it is still being filled in.
                xamlIlContext.IntermediateRoot = new global::Avalonia.Controls.Border();
                // obj and border name the same Border. obj is the one initialised, ended and
                // returned; border is the one configured.
                object obj = xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
                // The outer card has 8-unit corners, 10 units of padding on every side and an
                // 8-unit bottom margin that spaces it from whatever follows. Its background is a
                // fixed brush built from a uint colour, and it has a 1-unit border whose brush is
                // bound as a dynamic resource just below.
                global::Avalonia.Controls.Border border = (global::Avalonia.Controls.Border)obj;
                // This push is matched only by the last PopParent, after the whole subtree has
                // been built, so every nested extension sees the Border as an ancestor.
                xamlIlContext.PushParent(border);
                ((global::Avalonia.Controls.Border)border).CornerRadius = new global::Avalonia.CornerRadius(8.0, 8.0, 8.0, 8.0);
                ((global::Avalonia.Controls.Decorator)border).Padding = new global::Avalonia.Thickness(10.0, 10.0, 10.0, 10.0);
                ((global::Avalonia.Layout.Layoutable)border).Margin = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 8.0);
                ((global::Avalonia.Controls.Border)border).Background = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(234879211u);
                ((global::Avalonia.Controls.Border)border).BorderThickness = new global::Avalonia.Thickness(1.0, 1.0, 1.0, 1.0);
                object obj2 = obj;
                // obj3 and obj4 are both border. obj4 receives the border-brush binding, and obj3
                // (through obj5) later gets the StackPanel as its Child.
                global::Avalonia.Controls.Border obj3 = border;
                global::Avalonia.Controls.Border obj4 = border;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> borderBrushProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
                // A DynamicResource keeps tracking the RspGlassBorder key, so if that resource is
                // replaced (for example by a theme switch), the border brush updates without the
                // card being rebuilt.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspGlassBorder");
                XamlIlContext.Context<CtcPanelView> parentContext = xamlIlContext;
                // The target property is set only for the duration of ProvideValue and cleared
                // right after, so no later extension sees BorderBrushProperty as its target.
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
                // ProvideValue returns a binding, not a brush. The brush value only arrives once
                // Bind attaches it to the property.
                global::Avalonia.Data.BindingBase value = dynamicResourceExtension.ProvideValue(parentContext);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj4).Bind(borderBrushProperty, value);
                // The StackPanel is made the Border's only Child before its own setup, so it is
                // already in the tree when its rows and properties are applied.
                global::Avalonia.Controls.Border obj5 = obj3;
                global::Avalonia.Controls.StackPanel stackPanel = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel obj6 = stackPanel;
                ((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
                ((global::Avalonia.Controls.Decorator)obj5).Child = (global::Avalonia.Controls.Control)stackPanel;
                global::Avalonia.Controls.StackPanel stackPanel2 = obj6;
                global::Avalonia.Controls.StackPanel stackPanel3 = stackPanel2;
                // Spacing 6 puts 6 units between each of the four rows. None of the rows has a
                // visibility binding, so the stack is always 3 × 6 = 18 units taller than the sum
                // of the row heights.
                xamlIlContext.PushParent(stackPanel3);
                ((global::Avalonia.Controls.StackPanel)stackPanel3).Spacing = 6.0;
                global::Avalonia.Controls.StackPanel obj7 = stackPanel3;
                // obj7 and obj8 both alias stackPanel3. The first row goes into
                // stackPanel3.Children directly, and the second, third and fourth rows are added
                // through obj8.Children.
                global::Avalonia.Controls.StackPanel obj8 = stackPanel3;
                global::Avalonia.Controls.Controls children = ((global::Avalonia.Controls.Panel)stackPanel3).Children;
                // First row: the header grid. It is added to the stack before it is configured,
                // like every other child in this method.
                global::Avalonia.Controls.Grid grid = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid item = grid;
                ((global::System.ComponentModel.ISupportInitialize)grid).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children).Add((global::Avalonia.Controls.Control)grid);
                global::Avalonia.Controls.Grid grid2 = item;
                global::Avalonia.Controls.Grid grid3 = grid2;
                xamlIlContext.PushParent(grid3);
                // obj9 and obj10 are both grid3. The column definitions are set through obj10, and
                // the three header children are added through obj9.Children.
                global::Avalonia.Controls.Grid obj9 = grid3;
                global::Avalonia.Controls.Grid obj10 = grid3;
                // Header columns are star, auto, auto, so the title gets whatever width the two
                // chips leave. Example: a 320-wide card minus 10 padding on each side leaves 300.
                // If MANUAL measures 54 plus its 6 right margin and EXPIRED measures 56, the title
                // column gets 300 − 60 − 56 = 184. A hidden chip measures zero, so its column
                // collapses and the title gains that width.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Controls.Grid)obj10).ColumnDefinitions = columnDefinitions;
                global::Avalonia.Controls.Controls children2 = ((global::Avalonia.Controls.Panel)obj9).Children;
                // Title TextBlock. It is added to the grid before its column is set;
                // Grid.SetColumn is an attached value, so setting it afterwards still places it in
                // column 0.
                global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj11 = textBlock;
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children2).Add((global::Avalonia.Controls.Control)textBlock);
                global::Avalonia.Controls.TextBlock textBlock2 = obj11;
                global::Avalonia.Controls.TextBlock textBlock3 = textBlock2;
                xamlIlContext.PushParent(textBlock3);
                // Column 0 is the star column. No TextWrapping is set on this title, so a title
                // wider than its column is not wrapped onto a second line.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)textBlock3, 0);
                global::Avalonia.Controls.TextBlock obj12 = textBlock3;
                global::Avalonia.Controls.TextBlock obj13 = textBlock3;
                global::Avalonia.StyledProperty<string> textProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                // The title text comes from a compiled binding whose single path step is the
                // property info returned by XamlIlHelpers.aaus(), read through an
                // INotifyPropertyChanged accessor. The title therefore refreshes whenever the data
                // context raises PropertyChanged for that property.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aaus(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext2 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding value2 = compiledBindingExtension.ProvideValue(parentContext2);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj13).Bind(textProperty, (global::Avalonia.Data.BindingBase)value2);
                ((global::Avalonia.Controls.TextBlock)obj12).FontSize = 13.0;
                ((global::Avalonia.Controls.TextBlock)obj12).FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                // The title is 13-point SemiBold in the RspCream brush and is centred vertically,
                // so it lines up with the shorter 10-point chips beside it.
                global::Avalonia.Controls.TextBlock obj14 = obj12;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCream");
                XamlIlContext.Context<CtcPanelView> parentContext3 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value3 = dynamicResourceExtension2.ProvideValue(parentContext3);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj14).Bind(foregroundProperty, value3);
                ((global::Avalonia.Layout.Layoutable)obj12).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                // The pop comes before EndInit, reversing the push-then-BeginInit order used when
                // the title was opened.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock2).EndInit();
                global::Avalonia.Controls.Controls children3 = ((global::Avalonia.Controls.Panel)obj9).Children;
                // MANUAL chip: a Border carrying the classes chip and manual, so its padding and
                // colours come from styles matched on those classes rather than from values set
                // here.
                global::Avalonia.Controls.Border border2 = new global::Avalonia.Controls.Border();
                global::Avalonia.Controls.Border obj15 = border2;
                ((global::System.ComponentModel.ISupportInitialize)border2).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children3).Add((global::Avalonia.Controls.Control)border2);
                global::Avalonia.Controls.Border border3 = obj15;
                global::Avalonia.Controls.Border border4 = border3;
                xamlIlContext.PushParent(border4);
                // Column 1 is an auto column, sized to this chip plus its 6-unit right margin
                // while the chip is visible, and to zero while it is hidden.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)border4, 1);
                global::Avalonia.Controls.Border obj16 = border4;
                // obj16 and obj17 are the same chip Border. The classes are added through obj17,
                // and the margin is set through obj16; the visibility binding goes through obj19
                // and the label through obj20, which alias it too.
                global::Avalonia.Controls.Border obj17 = border4;
                ((global::Avalonia.StyledElement)obj17).Classes.Add("chip");
                ((global::Avalonia.StyledElement)obj17).Classes.Add("manual");
                ((global::Avalonia.Layout.Layoutable)obj16).Margin = new global::Avalonia.Thickness(0.0, 0.0, 6.0, 0.0);
                global::Avalonia.Controls.Border obj18 = obj16;
                global::Avalonia.Controls.Border obj19 = obj16;
                // Visibility is bound, not fixed. The property returned by XamlIlHelpers.aauv()
                // decides whether the MANUAL chip and its label are shown; when it reads false,
                // the chip takes no space in the header.
                global::Avalonia.StyledProperty<bool> isVisibleProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aauv(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext4 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding value4 = compiledBindingExtension2.ProvideValue(parentContext4);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj19).Bind(isVisibleProperty, (global::Avalonia.Data.BindingBase)value4);
                global::Avalonia.Controls.Border obj20 = obj18;
                // The label becomes the chip's Child. Its text is the fixed string MANUAL at 10
                // points Bold; only its foreground brush is looked up dynamically.
                global::Avalonia.Controls.TextBlock textBlock4 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj21 = textBlock4;
                ((global::System.ComponentModel.ISupportInitialize)textBlock4).BeginInit();
                ((global::Avalonia.Controls.Decorator)obj20).Child = (global::Avalonia.Controls.Control)textBlock4;
                global::Avalonia.Controls.TextBlock textBlock5 = obj21;
                global::Avalonia.Controls.TextBlock textBlock6 = textBlock5;
                xamlIlContext.PushParent(textBlock6);
                ((global::Avalonia.Controls.TextBlock)textBlock6).Text = "MANUAL";
                ((global::Avalonia.Controls.TextBlock)textBlock6).FontSize = 10.0;
                ((global::Avalonia.Controls.TextBlock)textBlock6).FontWeight = global::Avalonia.Media.FontWeight.Bold;
                global::Avalonia.Controls.TextBlock obj22 = textBlock6;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty2 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                // RspCream is the same key the title uses, so the title and this label follow the
                // same resource when it changes.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCream");
                XamlIlContext.Context<CtcPanelView> parentContext5 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value5 = dynamicResourceExtension3.ProvideValue(parentContext5);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj22).Bind(foregroundProperty2, value5);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock5).EndInit();
                // The chip is closed after its label, whose EndInit has already run.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)border3).EndInit();
                global::Avalonia.Controls.Controls children4 = ((global::Avalonia.Controls.Panel)obj9).Children;
                // EXPIRED chip in column 2. It has the same structure as MANUAL but carries the
                // class expired, has no margin, and takes its visibility from its own binding.
                global::Avalonia.Controls.Border border5 = new global::Avalonia.Controls.Border();
                global::Avalonia.Controls.Border obj23 = border5;
                ((global::System.ComponentModel.ISupportInitialize)border5).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children4).Add((global::Avalonia.Controls.Control)border5);
                global::Avalonia.Controls.Border border6 = obj23;
                global::Avalonia.Controls.Border border7 = border6;
                xamlIlContext.PushParent(border7);
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)border7, 2);
                global::Avalonia.Controls.Border obj24 = border7;
                global::Avalonia.Controls.Border obj25 = border7;
                ((global::Avalonia.StyledElement)obj25).Classes.Add("chip");
                ((global::Avalonia.StyledElement)obj25).Classes.Add("expired");
                global::Avalonia.Controls.Border obj26 = obj24;
                global::Avalonia.Controls.Border obj27 = obj24;
                global::Avalonia.StyledProperty<bool> isVisibleProperty2 = global::Avalonia.Visual.IsVisibleProperty;
                // Visibility here comes from XamlIlHelpers.aauy(), independent of the MANUAL
                // binding, so the header can show neither chip, either one, or both at once.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aauy(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext6 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding value6 = compiledBindingExtension3.ProvideValue(parentContext6);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj27).Bind(isVisibleProperty2, (global::Avalonia.Data.BindingBase)value6);
                global::Avalonia.Controls.Border obj28 = obj26;
                global::Avalonia.Controls.TextBlock textBlock7 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj29 = textBlock7;
                ((global::System.ComponentModel.ISupportInitialize)textBlock7).BeginInit();
                ((global::Avalonia.Controls.Decorator)obj28).Child = (global::Avalonia.Controls.Control)textBlock7;
                global::Avalonia.Controls.TextBlock textBlock8 = obj29;
                global::Avalonia.Controls.TextBlock textBlock9 = textBlock8;
                // The fixed text EXPIRED is set at 10 points Bold in RspCream, matching the MANUAL
                // label, so the two chips differ only by class and text.
                xamlIlContext.PushParent(textBlock9);
                ((global::Avalonia.Controls.TextBlock)textBlock9).Text = "EXPIRED";
                ((global::Avalonia.Controls.TextBlock)textBlock9).FontSize = 10.0;
                ((global::Avalonia.Controls.TextBlock)textBlock9).FontWeight = global::Avalonia.Media.FontWeight.Bold;
                global::Avalonia.Controls.TextBlock obj30 = textBlock9;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty3 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCream");
                XamlIlContext.Context<CtcPanelView> parentContext7 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value7 = dynamicResourceExtension4.ProvideValue(parentContext7);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj30).Bind(foregroundProperty3, value7);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock8).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)border6).EndInit();
                // The header grid is closed; all three of its children are in place before its
                // EndInit.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)grid3).EndInit();
                global::Avalonia.Controls.Controls children5 = ((global::Avalonia.Controls.Panel)obj8).Children;
                // Second row: a TextBlock whose content is built from inlines instead of Text, so
                // fixed and bound pieces can share one line and one wrapping flow.
                global::Avalonia.Controls.TextBlock textBlock10 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj31 = textBlock10;
                ((global::System.ComponentModel.ISupportInitialize)textBlock10).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children5).Add((global::Avalonia.Controls.Control)textBlock10);
                global::Avalonia.Controls.TextBlock textBlock11 = obj31;
                global::Avalonia.Controls.TextBlock textBlock12 = textBlock11;
                // The text is 11-point in RspCreamDim with Wrap, so a long line breaks within the
                // width the stack panel gives it instead of being cut off.
                xamlIlContext.PushParent(textBlock12);
                ((global::Avalonia.Controls.TextBlock)textBlock12).FontSize = 11.0;
                global::Avalonia.Controls.TextBlock obj32 = textBlock12;
                global::Avalonia.Controls.TextBlock obj33 = textBlock12;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty4 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCreamDim");
                XamlIlContext.Context<CtcPanelView> parentContext8 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value8 = dynamicResourceExtension5.ProvideValue(parentContext8);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj33).Bind(foregroundProperty4, value8);
                ((global::Avalonia.Controls.TextBlock)obj32).TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                // The inline order builds the line: fixed arrow, space, bound run, space, fixed
                // separator, space, bound run. With bound values X and Y the line reads "→ X    ·
                // by  Y". The added space plus the separator's three leading spaces give four
                // spaces before the dot, and its trailing space plus the added one give two before
                // Y.
                global::Avalonia.Controls.Documents.InlineCollection inlines = ((global::Avalonia.Controls.TextBlock)obj32).Inlines;
                // Constant runs are initialised and added without being pushed as parents, since
                // nothing on them needs the context.
                global::Avalonia.Controls.Documents.Run run = new global::Avalonia.Controls.Documents.Run();
                ((global::System.ComponentModel.ISupportInitialize)run).BeginInit();
                ((global::Avalonia.Controls.Documents.Run)run).Text = "→";
                ((global::System.ComponentModel.ISupportInitialize)run).EndInit();
                ((global::System.Collections.Generic.ICollection<global::Avalonia.Controls.Documents.Inline>)(object)inlines).Add((global::Avalonia.Controls.Documents.Inline)(object)run);
                ((global::Avalonia.Controls.TextBlock)obj32).Inlines.Add(" ");
                // Each bare string added between runs is a single space, added to the same
                // InlineCollection as its own inline between the neighbouring runs.
                global::Avalonia.Controls.Documents.InlineCollection inlines2 = ((global::Avalonia.Controls.TextBlock)obj32).Inlines;
                global::Avalonia.Controls.Documents.Run run2 = new global::Avalonia.Controls.Documents.Run();
                ((global::System.ComponentModel.ISupportInitialize)run2).BeginInit();
                // A bound run, unlike the constant ones, is pushed as parent while its binding is
                // created.
                global::Avalonia.Controls.Documents.Run run3 = run2;
                xamlIlContext.PushParent(run3);
                global::Avalonia.Controls.Documents.Run obj34 = run3;
                global::Avalonia.Controls.Documents.Run obj35 = run3;
                global::Avalonia.StyledProperty<string> textProperty2 = global::Avalonia.Controls.Documents.Run.TextProperty;
                // The run's text is bound through XamlIlHelpers.aavb(). The run is added to the
                // inlines only after its EndInit, so it enters the collection already set up.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aavb(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext9 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Documents.Run.TextProperty;
                global::Avalonia.Data.CompiledBinding value9 = compiledBindingExtension4.ProvideValue(parentContext9);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj35).Bind(textProperty2, (global::Avalonia.Data.BindingBase)value9);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)run2).EndInit();
                ((global::System.Collections.Generic.ICollection<global::Avalonia.Controls.Documents.Inline>)(object)inlines2).Add((global::Avalonia.Controls.Documents.Inline)(object)run2);
                ((global::Avalonia.Controls.TextBlock)obj32).Inlines.Add(" ");
                global::Avalonia.Controls.Documents.InlineCollection inlines3 = ((global::Avalonia.Controls.TextBlock)obj32).Inlines;
                // Fixed separator run. Its literal carries its own spaces, so editing it changes
                // the spacing around the dot and before "by".
                global::Avalonia.Controls.Documents.Run run4 = new global::Avalonia.Controls.Documents.Run();
                ((global::System.ComponentModel.ISupportInitialize)run4).BeginInit();
                ((global::Avalonia.Controls.Documents.Run)run4).Text = "   ·   by ";
                ((global::System.ComponentModel.ISupportInitialize)run4).EndInit();
                ((global::System.Collections.Generic.ICollection<global::Avalonia.Controls.Documents.Inline>)(object)inlines3).Add((global::Avalonia.Controls.Documents.Inline)(object)run4);
                ((global::Avalonia.Controls.TextBlock)obj32).Inlines.Add(" ");
                global::Avalonia.Controls.Documents.InlineCollection inlines4 = ((global::Avalonia.Controls.TextBlock)obj32).Inlines;
                global::Avalonia.Controls.Documents.Run run5 = new global::Avalonia.Controls.Documents.Run();
                ((global::System.ComponentModel.ISupportInitialize)run5).BeginInit();
                // run3 is reused here: from this point it refers to run5, not to the earlier bound
                // run.
                run3 = run5;
                xamlIlContext.PushParent(run3);
                global::Avalonia.Controls.Documents.Run obj36 = run3;
                global::Avalonia.Controls.Documents.Run obj37 = run3;
                global::Avalonia.StyledProperty<string> textProperty3 = global::Avalonia.Controls.Documents.Run.TextProperty;
                // The second bound value comes from XamlIlHelpers.aave() and sits after the "by"
                // separator, ending the line.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aave(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext10 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Documents.Run.TextProperty;
                global::Avalonia.Data.CompiledBinding value10 = compiledBindingExtension5.ProvideValue(parentContext10);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj37).Bind(textProperty3, (global::Avalonia.Data.BindingBase)value10);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)run5).EndInit();
                ((global::System.Collections.Generic.ICollection<global::Avalonia.Controls.Documents.Inline>)(object)inlines4).Add((global::Avalonia.Controls.Documents.Inline)(object)run5);
                // The wrapped row is closed with its four runs and three spaces in place.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock11).EndInit();
                global::Avalonia.Controls.Controls children6 = ((global::Avalonia.Controls.Panel)obj8).Children;
                // Third row: a grid with columns auto, star, auto — a chip on the left sized to
                // its text, a note filling the middle, and a bound value on the right.
                global::Avalonia.Controls.Grid grid4 = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid item2 = grid4;
                ((global::System.ComponentModel.ISupportInitialize)grid4).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children6).Add((global::Avalonia.Controls.Control)grid4);
                global::Avalonia.Controls.Grid grid5 = item2;
                global::Avalonia.Controls.Grid grid6 = grid5;
                xamlIlContext.PushParent(grid6);
                global::Avalonia.Controls.Grid obj38 = grid6;
                // obj38 and obj39 alias grid6. The chip is added through obj38.Children, and the
                // note and right-hand value through obj39.Children.
                global::Avalonia.Controls.Grid obj39 = grid6;
                // Example: with 300 units across, a chip 40 wide plus its 8 margin and a
                // right-hand value 70 wide leave the middle column 300 − 48 − 70 = 182.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions2 = new global::Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions2).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions2).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions2).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(object)columnDefinitions2).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Controls.Grid)obj39).ColumnDefinitions = columnDefinitions2;
                global::Avalonia.Controls.Controls children7 = ((global::Avalonia.Controls.Panel)obj38).Children;
                global::Avalonia.Controls.Border border8 = new global::Avalonia.Controls.Border();
                global::Avalonia.Controls.Border obj40 = border8;
                ((global::System.ComponentModel.ISupportInitialize)border8).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children7).Add((global::Avalonia.Controls.Control)border8);
                global::Avalonia.Controls.Border border9 = obj40;
                global::Avalonia.Controls.Border border10 = border9;
                xamlIlContext.PushParent(border10);
                // The chip in column 0 has only the chip class and an 8-unit right margin. It has
                // no visibility binding, so it stays in the layout even when its bound text is
                // empty.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)border10, 0);
                global::Avalonia.Controls.Border obj41 = border10;
                global::Avalonia.Controls.Border obj42 = border10;
                ((global::Avalonia.StyledElement)obj42).Classes.Add("chip");
                ((global::Avalonia.Layout.Layoutable)obj42).Margin = new global::Avalonia.Thickness(0.0, 0.0, 8.0, 0.0);
                // obj43 is the chip Border; its Child is the text created next.
                global::Avalonia.Controls.Border obj43 = obj41;
                global::Avalonia.Controls.TextBlock textBlock13 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj44 = textBlock13;
                ((global::System.ComponentModel.ISupportInitialize)textBlock13).BeginInit();
                ((global::Avalonia.Controls.Decorator)obj43).Child = (global::Avalonia.Controls.Control)textBlock13;
                global::Avalonia.Controls.TextBlock textBlock14 = obj44;
                global::Avalonia.Controls.TextBlock textBlock15 = textBlock14;
                xamlIlContext.PushParent(textBlock15);
                global::Avalonia.Controls.TextBlock obj45 = textBlock15;
                global::Avalonia.Controls.TextBlock obj46 = textBlock15;
                global::Avalonia.StyledProperty<string> textProperty4 = global::Avalonia.Controls.TextBlock.TextProperty;
                // The chip text is bound through XamlIlHelpers.aavh() and shown at 10 points.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aavh(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext11 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding value11 = compiledBindingExtension6.ProvideValue(parentContext11);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj46).Bind(textProperty4, (global::Avalonia.Data.BindingBase)value11);
                ((global::Avalonia.Controls.TextBlock)obj45).FontSize = 10.0;
                // This chip's text uses RspCreamDim, whereas the MANUAL and EXPIRED labels use
                // RspCream.
                global::Avalonia.Controls.TextBlock obj47 = obj45;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty5 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCreamDim");
                XamlIlContext.Context<CtcPanelView> parentContext12 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value12 = dynamicResourceExtension6.ProvideValue(parentContext12);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj47).Bind(foregroundProperty5, value12);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock14).EndInit();
                // The chip is closed after its text, in the same pop-then-EndInit order as
                // elsewhere.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)border9).EndInit();
                global::Avalonia.Controls.Controls children8 = ((global::Avalonia.Controls.Panel)obj39).Children;
                global::Avalonia.Controls.TextBlock textBlock16 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj48 = textBlock16;
                ((global::System.ComponentModel.ISupportInitialize)textBlock16).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children8).Add((global::Avalonia.Controls.Control)textBlock16);
                global::Avalonia.Controls.TextBlock textBlock17 = obj48;
                global::Avalonia.Controls.TextBlock textBlock18 = textBlock17;
                xamlIlContext.PushParent(textBlock18);
                // The note sits in the star column, at 11 points and centred vertically.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)textBlock18, 1);
                ((global::Avalonia.Controls.TextBlock)textBlock18).FontSize = 11.0;
                ((global::Avalonia.Layout.Layoutable)textBlock18).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.TextBlock obj49 = textBlock18;
                global::Avalonia.Controls.TextBlock obj50 = textBlock18;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty6 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCreamDim");
                XamlIlContext.Context<CtcPanelView> parentContext13 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value13 = dynamicResourceExtension7.ProvideValue(parentContext13);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj50).Bind(foregroundProperty6, value13);
                // obj51 is the note TextBlock, which carries both the dynamic brush and the
                // visibility binding.
                global::Avalonia.Controls.TextBlock obj51 = obj49;
                global::Avalonia.StyledProperty<bool> isVisibleProperty3 = global::Avalonia.Visual.IsVisibleProperty;
                // Visibility comes from XamlIlHelpers.aavk(). When it reads false the note
                // disappears, but its star column still takes the leftover width, so the
                // right-hand value stays at the far right.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aavk(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext14 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Data.CompiledBinding value14 = compiledBindingExtension7.ProvideValue(parentContext14);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj51).Bind(isVisibleProperty3, (global::Avalonia.Data.BindingBase)value14);
                ((global::Avalonia.Controls.TextBlock)textBlock17).Text = "holds a route";
                // The fixed text "holds a route" is assigned after the visibility binding. The two
                // are independent properties, so their order does not change the result.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock16).EndInit();
                global::Avalonia.Controls.Controls children9 = ((global::Avalonia.Controls.Panel)obj39).Children;
                global::Avalonia.Controls.TextBlock textBlock19 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj52 = textBlock19;
                ((global::System.ComponentModel.ISupportInitialize)textBlock19).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children9).Add((global::Avalonia.Controls.Control)textBlock19);
                global::Avalonia.Controls.TextBlock textBlock20 = obj52;
                global::Avalonia.Controls.TextBlock textBlock21 = textBlock20;
                xamlIlContext.PushParent(textBlock21);
                // Right-hand value in column 2: bound through XamlIlHelpers.aavn(), 11-point
                // SemiBold and centred vertically. Because its column is auto, a long value takes
                // width from the note column rather than wrapping.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)textBlock21, 2);
                global::Avalonia.Controls.TextBlock obj53 = textBlock21;
                global::Avalonia.Controls.TextBlock obj54 = textBlock21;
                global::Avalonia.StyledProperty<string> textProperty5 = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(XamlIlHelpers.aavn(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext15 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Data.CompiledBinding value15 = compiledBindingExtension8.ProvideValue(parentContext15);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj54).Bind(textProperty5, (global::Avalonia.Data.BindingBase)value15);
                ((global::Avalonia.Controls.TextBlock)obj53).FontSize = 11.0;
                ((global::Avalonia.Controls.TextBlock)obj53).FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                ((global::Avalonia.Layout.Layoutable)obj53).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                global::Avalonia.Controls.TextBlock obj55 = obj53;
                global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> foregroundProperty7 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension dynamicResourceExtension8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RspCreamDim");
                XamlIlContext.Context<CtcPanelView> parentContext16 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                global::Avalonia.Data.BindingBase value16 = dynamicResourceExtension8.ProvideValue(parentContext16);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj55).Bind(foregroundProperty7, value16);
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlock20).EndInit();
                // The third row's grid is closed after all three of its children.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)grid5).EndInit();
                global::Avalonia.Controls.Controls children10 = ((global::Avalonia.Controls.Panel)obj8).Children;
                // Last row: a button added to the stack panel after the third grid, making it the
                // fourth and final row.
                global::Avalonia.Controls.Button button = new global::Avalonia.Controls.Button();
                global::Avalonia.Controls.Button obj56 = button;
                ((global::System.ComponentModel.ISupportInitialize)button).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(object)children10).Add((global::Avalonia.Controls.Control)button);
                global::Avalonia.Controls.Button button2 = obj56;
                global::Avalonia.Controls.Button button3 = button2;
                xamlIlContext.PushParent(button3);
                // obj57 and obj58 are both button3. The class ghost, the content, the left
                // alignment and the 11-point font are set through obj58. Left alignment keeps the
                // button at its content width instead of stretching it across the stack panel.
                global::Avalonia.Controls.Button obj57 = button3;
                global::Avalonia.Controls.Button obj58 = button3;
                ((global::Avalonia.StyledElement)obj58).Classes.Add("ghost");
                ((global::Avalonia.Controls.ContentControl)obj58).Content = "Attest as dispatcher";
                ((global::Avalonia.Layout.Layoutable)obj58).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                ((global::Avalonia.Controls.Primitives.TemplatedControl)obj58).FontSize = 11.0;
                global::Avalonia.Controls.Button obj59 = obj57;
                global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> commandProperty = global::Avalonia.Controls.Button.CommandProperty;
                // The command path starts at the element named Root in the context's name scope,
                // reads its DataContext through an Avalonia property accessor, then reads the
                // property returned by XamlIlHelpers.aavp() through an INotifyPropertyChanged
                // accessor. The command therefore comes from Root's data context, not the card's,
                // and is re-read when either link in that chain changes.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension9 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().ElementName(xamlIlContext.AvaloniaNameScope, "Root").Property((global::Avalonia.Data.Core.IPropertyInfo)(object)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).Property(XamlIlHelpers.aavp(), new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                XamlIlContext.Context<CtcPanelView> parentContext17 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                global::Avalonia.Data.CompiledBinding value17 = compiledBindingExtension9.ProvideValue(parentContext17);
                xamlIlContext.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)obj59).Bind(commandProperty, (global::Avalonia.Data.BindingBase)value17);
                // A CompiledBindingExtension with no path binds to the data context itself. Its
                // ProvideValue runs with CommandParameterProperty recorded as the target.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension value18 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                XamlIlContext.Context<CtcPanelView> parentContext18 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                global::Avalonia.Data.CompiledBinding value19 = value18.ProvideValue(parentContext18);
                xamlIlContext.ProvideTargetProperty = null;
                // The resulting binding is handed, together with the button, to
                // XamlDynamicSetters.anrv instead of a direct Bind call.
                XamlDynamicSetters.anrv(obj58, value19);
                // The button is closed, then the stack panel, then the root Border, reversing the
                // order in which they were opened.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)button2).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanel2).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
                // The object returned is the Border created first, now holding the finished tree.
                return obj;
            }
        }
    }
}
