/*
 * Builds the panel's tile grid in code rather than markup, along with a few stateless helpers.
 * BuildTileGrid binds an ItemsControl to the data context's Tiles and lays the items out in a
 * UniformGrid whose column count comes from Columns. Each item is produced by BuildTile, whose
 * bindings resolve against the PanelTile it displays. Colours come from resource observables, so
 * tiles follow later resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NorraTia.App.Services;

namespace NorraTia.App.Views;

public partial class RolePanelView : UserControl
{
   private static readonly FuncTemplate<Panel?> SingleRowPanelTemplate = new(() =>
   {
      var panel = new UniformGrid();
      // Template priority lets a local value set on the panel still override this single-row
      // layout.
      panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
      return panel;
   });

   /// <summary>
   /// A button counts only when it has the "decision" class, is visible and is enabled, including
   /// through its ancestors.
   /// </summary>
   private static bool IsActiveDecisionButton(Button button) =>
      button.Classes.Contains("decision") && button.IsVisible && button.IsEffectivelyEnabled;

   private static bool IsDefaultButton(Button button) => button.IsDefault;

   private static Control BuildTileGrid()
   {
      var tiles = new ItemsControl();
      tiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tiles"));
      // The panel's Columns binding resolves against the ItemsControl's data context, not against
      // any single tile.
      tiles.ItemsPanel = new FuncTemplate<Panel?>(() =>
      {
         var panel = new UniformGrid();
         panel.Bind(UniformGrid.ColumnsProperty, new Binding("Columns"));
         return panel;
      });
      // The factory ignores both arguments because the tile gets its data through the DataContext
      // it inherits from the item container.
      tiles.ItemTemplate = new FuncDataTemplate<PanelTile>((_, _) => BuildTile());
      return tiles;
   }

   private static Control BuildTile()
   {
      var tile = new Border
      {
         CornerRadius = new CornerRadius(6),
         Margin = new Thickness(4),
         Padding = new Thickness(10),
      };
      tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("Rsp.Surface"));

      var content = new StackPanel();
      tile.Child = content;

      var header = new DockPanel();
      content.Children.Add(header);

      var estimateBadge = new Border();
      header.Children.Add(estimateBadge);
      // The badge is added before the caption, so it docks right and the last child, the caption,
      // fills the remaining width.
      DockPanel.SetDock(estimateBadge, Dock.Right);
      estimateBadge.Classes.Add("approx");
      estimateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsEstimate"));
      estimateBadge.Child = new TextBlock { Text = "≈ est." };

      var caption = new TextBlock();
      header.Children.Add(caption);
      caption.Bind(TextBlock.TextProperty, new Binding("Label"));
      caption.FontSize = 11;
      caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Rsp.TextLo"));

      var value = new TextBlock();
      content.Children.Add(value);
      value.Bind(TextBlock.TextProperty, new Binding("Value"));
      value.FontSize = 20;
      value.FontWeight = FontWeight.SemiBold;
      value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("Rsp.TextHi"));

      var detail = new TextBlock();
      content.Children.Add(detail);
      detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
      detail.FontSize = 10;
      detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Rsp.TextLo"));
      // When Detail is null, the line is hidden and takes no layout space, so the tile shrinks.
      detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });

      return tile;
   }
}
