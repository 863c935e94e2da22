/*
 * Connects the main view's code-built controls and canvas events to a MainViewModel taken from the
 * data context. The constructor builds the settings row template, caption and validation summary
 * from bindings, hooks up the zoom buttons, and routes canvas clicks and keys into handlers.
 * Attach moves the event subscriptions whenever the data context changes, and ShowScene keeps the
 * canvas pointed at the model's editor scene. Clicks on drawn and empty cells both end up in
 * ClickAt, which paints, places or selects depending on what the model has armed.
 */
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
using global::System.Linq;

#nullable disable
namespace NorraTia.App.Views
{
	public partial class MainView : global::Avalonia.Controls.UserControl
	{
		public MainView()
		{
			// This must run first, because it sets up the named controls (SettingsList, Canvas,
			// the hosts and buttons) that the following lines use.
			InitializeComponent();
			// The cell's settings, its caption and its validation summary are built here, each row
			// against its own field.
			SettingsList.ItemTemplate = new FuncDataTemplate<global::NorraTia.App.ViewModels.CellPropertyField>((field, scope) => BuildSettingEditor());
			CaptionHost.Content = BuildCaption();
			SummaryHost.Content = BuildSummaryText();
			ZoomInButton.Click += (_, _) => Canvas.ZoomIn();
			ZoomOutButton.Click += (_, _) => Canvas.ZoomOut();
			ZoomFitButton.Click += (_, _) => Canvas.ZoomToFit();
			Canvas.CellInteraction += OnCellInteraction;
			// A click on an empty cell is left unhandled by the canvas, so it arrives here.
			Canvas.PointerReleased += OnCanvasReleased;
			Canvas.KeyDown += OnCanvasKeyDown;
			// Any context that is not a MainViewModel becomes null through the as cast, which
			// detaches the old model and clears the canvas.
			DataContextChanged += (_, _) => Attach(DataContext as global::NorraTia.App.ViewModels.MainViewModel);
		}

		private global::NorraTia.App.ViewModels.MainViewModel model;

		private void Attach(global::NorraTia.App.ViewModels.MainViewModel next)
		{
			// Returning early for the same instance stops the handlers from being subscribed
			// twice.
			if (ReferenceEquals(model, next)) return;
			if (model is not null)
			{
				model.SceneRefreshRequested -= OnSceneRefreshRequested;
				model.PropertyChanged -= OnModelPropertyChanged;
			}
			model = next;
			if (model is not null)
			{
				model.SceneRefreshRequested += OnSceneRefreshRequested;
				model.PropertyChanged += OnModelPropertyChanged;
			}
			// This runs even when next is null, which sets the canvas scene to null.
			ShowScene();
		}

		private void OnModelPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only a change of Editor swaps the scene, and every other property is ignored here.
			if (e.PropertyName == nameof(global::NorraTia.App.ViewModels.MainViewModel.Editor)) ShowScene();
		}

		/// <summary>
		/// Posting queues ShowScene on the UI thread, so the canvas is only touched there,
		/// whichever thread raises the event.
		/// </summary>
		private void OnSceneRefreshRequested(object sender, global::System.EventArgs e) =>
			global::Avalonia.Threading.Dispatcher.UIThread.Post(ShowScene);

		/// <summary>Puts the model's scene on the canvas (a new scene is fitted) and redraws it.</summary>
		private void ShowScene()
		{
			var scene = model?.Editor;
			// The check compares references, so the same editor instance is redrawn in place
			// rather than reassigned.
			if (!ReferenceEquals(Canvas.Scene, scene)) Canvas.Scene = scene;
			else Canvas.Refresh();
		}

		/// <summary>
		/// A click on a drawn cell: Live operates it; in Edit a brush paints its block, an armed
		/// element is placed over it, and otherwise the cell is selected and shown in the properties.
		/// </summary>
		private void OnCellInteraction(object sender, global::NorraTia.Application.RenvaTor.CellRendering.CellInteractionRequest request)
		{
			if (model is null) return;
			if (model.Editor.Mode == global::NorraTia.Application.RenvaTor.CellRendering.SwitchboardDisplayMode.Live)
			{
				model.HandleCellInteraction(request);
				return;
			}
			// A cell id with no coordinate is ignored. If the lookup finds no cell, ClickAt treats
			// the click as one on an empty cell.
			if (model.Editor.CoordinateOf(request.CellId) is not { } at) return;
			ClickAt(at.Row, at.Col, model.Editor.AllCells().FirstOrDefault(c => c.CellId == request.CellId));
		}

		private void OnCanvasReleased(object sender, global::Avalonia.Input.PointerReleasedEventArgs e)
		{
			// Events that are already handled came from drawn cells, and only releases of the left
			// button count.
			if (model is null || e.Handled || e.InitialPressMouseButton != global::Avalonia.Input.MouseButton.Left) return;
			if (Canvas.CellCoordinateAt(e.GetPosition(Canvas)) is not { } at) return;
			// In Live mode, clicks on empty cells do nothing.
			if (model.Editor.Mode == global::NorraTia.Application.RenvaTor.CellRendering.SwitchboardDisplayMode.Live) return;
			ClickAt(at.Row, at.Col, null);
			e.Handled = true;
		}

		/// <summary>
		/// The checks run in order: brush, then armed element, then selection. With both a brush
		/// and a palette element armed, a click only paints.
		/// </summary>
		private void ClickAt(int row, int col, EditorCell? cell)
		{
			if (model.ArmedBrush is { } brush)
			{
				// The stroke covers just this one cell, and its task is not awaited.
				_ = model.HandlePaintStrokeAsync(new global::NorraTia.App.TrackEditor.Editing.PaintStrokeRequest(brush, new[] { (row, col) }));
				return;
			}
			if (model.Palette.SelectedElement is { } armed)
			{
				_ = model.PlaceArmedAtAsync(row, col, armed);
				return;
			}
			// Clearing first means a click selects exactly one cell, and a click on an empty cell
			// leaves nothing selected.
			model.Editor.ClearSelection();
			if (cell is { } picked)
			{
				model.Editor.Selected.Add((picked.Row, picked.Col));
				model.Properties.Load(picked);
			}
			else
			{
				model.Properties.Clear();
			}
			// The selection has changed, so the Delete command's availability is checked again.
			model.DeleteSelectionCommand.NotifyCanExecuteChanged();
			Canvas.Refresh();
		}

		private void OnCanvasKeyDown(object sender, global::Avalonia.Input.KeyEventArgs e)
		{
			if (model is null) return;
			// When deletion isn't possible, Delete stays unhandled and passes on.
			if (e.Key == global::Avalonia.Input.Key.Delete && model.DeleteSelectionCommand.CanExecute(null))
			{
				model.DeleteSelectionCommand.Execute(null);
				e.Handled = true;
			}
			else if (e.Key == global::Avalonia.Input.Key.Escape)
			{
				// Escape disarms both the palette element and the brush, so the next click selects
				// again.
				model.Palette.SelectedElement = null;
				model.DisarmBlockBrush();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Builds a binding to one property of the data context. With negate set, the binding
		/// yields the inverse of that value, so one boolean flag can drive opposite visibility on
		/// two controls.
		/// </summary>
		private static Binding BindPath(string path, BindingMode mode = BindingMode.Default, bool negate = false)
		{
			// A "!" prefix makes Avalonia negate the bound value. For example, with IsBool true
			// the path "!IsBool" gives false.
			return new Binding(negate ? "!" + path : path)
			{
				Mode = mode
			};
		}

		private static Control BuildCaption()
		{
			var caption = new TextBlock();
			caption.Bind(TextBlock.TextProperty, BindPath("Caption"));
			return caption;
		}

		/// <summary>
		/// Every row gets all three editors, and the IsText, IsBool and IsEnum flags decide which
		/// one is visible. The label is hidden for booleans because the checkbox shows Label as its
		/// content.
		/// </summary>
		private static Control BuildSettingEditor()
		{
			var panel = new StackPanel
			{
				Spacing = 2,
				Margin = new Thickness(0, 0, 0, 4)
			};

			var label = new TextBlock();
			panel.Children.Add(label);
			label.Bind(TextBlock.TextProperty, BindPath("Label"));
			// A resource observable lets the colour follow later changes to the RspCreamMuted
			// resource.
			label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("RspCreamMuted"));
			label.FontSize = 11;
			label.Bind(Visual.IsVisibleProperty, BindPath("IsBool", negate: true));

			var textBox = new TextBox();
			panel.Children.Add(textBox);
			textBox.Bind(TextBox.TextProperty, BindPath("Text", BindingMode.TwoWay));
			textBox.FontSize = 12;
			textBox.Bind(Visual.IsVisibleProperty, BindPath("IsText"));

			var checkBox = new CheckBox();
			panel.Children.Add(checkBox);
			checkBox.Bind(ContentControl.ContentProperty, BindPath("Label"));
			checkBox.Bind(ToggleButton.IsCheckedProperty, BindPath("IsChecked", BindingMode.TwoWay));
			checkBox.FontSize = 12;
			checkBox.Bind(Visual.IsVisibleProperty, BindPath("IsBool"));
			checkBox.Bind(TemplatedControl.ForegroundProperty, checkBox.GetResourceObservable("RspCreamMuted"));

			var comboBox = new ComboBox();
			panel.Children.Add(comboBox);
			comboBox.Bind(ItemsControl.ItemsSourceProperty, BindPath("Options"));
			comboBox.Bind(SelectingItemsControl.SelectedItemProperty, BindPath("SelectedOption", BindingMode.TwoWay));
			comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
			comboBox.FontSize = 12;
			comboBox.Bind(Visual.IsVisibleProperty, BindPath("IsEnum"));
			// Each option in the dropdown is shown by its Label.
			comboBox.ItemTemplate = new FuncDataTemplate<ConfigEnumOption>((option, scope) => BuildEnumOptionText());

			var hint = new TextBlock();
			panel.Children.Add(hint);
			hint.Bind(TextBlock.TextProperty, BindPath("Hint"));
			hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("RspFix"));
			hint.FontSize = 10;
			hint.TextWrapping = TextWrapping.Wrap;
			hint.Bind(Visual.IsVisibleProperty, BindPath("HasHint"));

			return panel;
		}

		private static Control BuildEnumOptionText()
		{
			var optionText = new TextBlock();
			optionText.Bind(TextBlock.TextProperty, BindPath("Label"));
			return optionText;
		}

		private static Control BuildSummaryText()
		{
			var summary = new TextBlock();
			// The text follows the model's ValidationSummary through the binding.
			summary.Bind(TextBlock.TextProperty, BindPath("ValidationSummary"));
			return summary;
		}
	}
}
