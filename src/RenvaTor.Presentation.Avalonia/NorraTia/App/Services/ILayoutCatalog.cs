namespace NorraTia.App.Services;

/// <summary>Layout list/workflow boundary fed by the Studio catalog reads.</summary>
public interface ILayoutCatalog
{
    /// <summary>Lists layout headers from the active Studio catalog; never fabricates rows when unavailable.</summary>
    Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default);
}
