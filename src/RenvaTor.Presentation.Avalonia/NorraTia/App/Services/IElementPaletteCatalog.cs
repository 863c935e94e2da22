/*
 * Lists the track editor's element types asynchronously for the palette.
 */
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

public interface IElementPaletteCatalog
{
    Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(CancellationToken cancellationToken = default);
}
