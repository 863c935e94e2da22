using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The layout editor's element palette: the catalog's element types grouped by band, the band the
/// active editor places first, and the one element armed for placing.
/// </summary>
public sealed partial class PaletteViewModel : ViewModelBase
{
    private readonly List<ElementTypeView> _types = [];
    private SwitchboardBand? _preferred;

    /// <summary>An empty palette: no catalog, nothing to place.</summary>
    public PaletteViewModel()
    {
    }

    /// <summary>Loads the catalog's element types; <see cref="Ready"/> completes when they are in.</summary>
    public PaletteViewModel(IElementPaletteCatalog catalog)
    {
        Ready = LoadAsync(catalog);
    }

    /// <summary>The catalog load, or null for a palette without a catalog.</summary>
    public Task? Ready { get; }

    /// <summary>The element types grouped by band, the preferred band first.</summary>
    public ObservableCollection<PaletteBand> Bands { get; } = [];

    /// <summary>Every element type, in band order.</summary>
    public ObservableCollection<ElementTypeView> Elements { get; } = [];

    /// <summary>The element a click on the canvas places; null when nothing is armed.</summary>
    [ObservableProperty] private ElementTypeView? _selectedElement;

    /// <summary>A sentence when the catalog could not be read.</summary>
    [ObservableProperty] private string _loadError = string.Empty;

    private async Task LoadAsync(IElementPaletteCatalog catalog)
    {
        try
        {
            _types.AddRange(await catalog.GetElementTypesAsync().ConfigureAwait(true));
            LoadError = string.Empty;
        }
        catch (Exception ex)
        {
            LoadError = "The element palette couldn't be read: " + ex.Message;
            throw;
        }
        finally
        {
            Rebuild();
        }
    }

    /// <summary>Puts the given band first; the armed element stays armed.</summary>
    public void PreferBand(SwitchboardBand band)
    {
        _preferred = band;
        Rebuild();
    }

    /// <summary>The config form of an element type, by the cell's code; null when it has none.</summary>
    public ConfigSchemaSpec? SchemaFor(EditorCell cell)
    {
        var type = _types.FirstOrDefault(t => t.Id == cell.ElementTypeId && cell.ElementTypeId != 0)
            ?? _types.FirstOrDefault(t => string.Equals(t.Code, cell.Code, StringComparison.OrdinalIgnoreCase));
        return ConfigSchemaParser.Parse(type?.ConfigSchema);
    }

    private void Rebuild()
    {
        var selected = SelectedElement;
        Bands.Clear();
        Elements.Clear();
        var groups = _types
            .GroupBy(t => t.Band)
            .OrderBy(g => _preferred == g.Key ? 0 : 1)
            .ThenBy(g => g.Key);
        foreach (var group in groups)
        {
            var elements = group.OrderBy(t => t.DisplayName, StringComparer.CurrentCulture).ToList();
            Bands.Add(new PaletteBand(group.Key, group.Key.ToString(), elements));
            foreach (var element in elements)
            {
                Elements.Add(element);
            }
        }
        SelectedElement = selected is not null && Elements.Contains(selected) ? selected : null;
    }
}
