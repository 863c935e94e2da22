using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Core;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using global::Avalonia.Media;
using global::CompiledAvaloniaXaml;
using global::NorraTia.App.TrackEditor.Model;

#nullable disable
namespace NorraTia.App.Views
{
	public partial class MainView : global::Avalonia.Controls.UserControl
	{
		/// <summary>
		/// Builds a compiled binding to one property of a change-notifying object. With negate set,
		/// the binding yields the inverse of that value, so one boolean flag can drive opposite
		/// visibility on two controls.
		/// </summary>
		private static CompiledBindingExtension BindPath(IPropertyInfo property, BindingMode mode = BindingMode.Default, bool negate = false)
		{
			var builder = new CompiledBindingPathBuilder();
			if (negate)
			{
				builder = builder.Not();
			}
			return new CompiledBindingExtension(builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
			{
				Mode = mode
			};
		}

		private static Control BuildCaption()
		{
			var caption = new TextBlock();
			caption.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.aecb()));
			return caption;
		}

		private static Control BuildSettingEditor()
		{
			var panel = new StackPanel
			{
				Spacing = 2,
				Margin = new Thickness(0, 0, 0, 4)
			};

			var label = new TextBlock();
			panel.Children.Add(label);
			label.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.aeet()));
			// Following the resource, rather than reading it once, keeps the brush current if the
			// resource is replaced.
			label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("RspCreamMuted"));
			label.FontSize = 11;
			// Shown only when the check box below is hidden. Both bind the same flag, this one
			// negated, and the check box already shows this label text as its content.
			label.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.aeev(), negate: true));

			var textBox = new TextBox();
			panel.Children.Add(textBox);
			// TwoWay so that edits are written back to the view model.
			textBox.Bind(TextBox.TextProperty, BindPath(XamlIlHelpers.aeey(), BindingMode.TwoWay));
			textBox.FontSize = 12;
			textBox.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.aefa()));

			var checkBox = new CheckBox();
			panel.Children.Add(checkBox);
			checkBox.Bind(ContentControl.ContentProperty, BindPath(XamlIlHelpers.aeet()));
			checkBox.Bind(ToggleButton.IsCheckedProperty, BindPath(XamlIlHelpers.aefd(), BindingMode.TwoWay));
			checkBox.FontSize = 12;
			checkBox.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.aeev()));
			checkBox.Bind(TemplatedControl.ForegroundProperty, checkBox.GetResourceObservable("RspCreamMuted"));

			var comboBox = new ComboBox();
			panel.Children.Add(comboBox);
			comboBox.Bind(ItemsControl.ItemsSourceProperty, BindPath(XamlIlHelpers.aeff()));
			comboBox.Bind(SelectingItemsControl.SelectedItemProperty, BindPath(XamlIlHelpers.aefi(), BindingMode.TwoWay));
			comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
			comboBox.FontSize = 12;
			comboBox.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.aefk()));
			// Builds a new text block for each option, which binds against that option as its data
			// context.
			comboBox.ItemTemplate = new FuncDataTemplate<ConfigEnumOption>((option, scope) => BuildEnumOptionText());

			var hint = new TextBlock();
			panel.Children.Add(hint);
			hint.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.aefq()));
			hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("RspFix"));
			hint.FontSize = 10;
			// Wrapping keeps long hints within the panel's width instead of widening it.
			hint.TextWrapping = TextWrapping.Wrap;
			hint.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.aefs()));

			return panel;
		}

		private static Control BuildEnumOptionText()
		{
			var optionText = new TextBlock();
			optionText.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.aefn()));
			return optionText;
		}

		private static Control BuildSummaryText()
		{
			var summary = new TextBlock();
			summary.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.aehx()));
			return summary;
		}
	}
}
