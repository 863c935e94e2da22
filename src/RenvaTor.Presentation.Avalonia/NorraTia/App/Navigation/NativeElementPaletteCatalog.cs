using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Navigation;

/// <summary>
/// The device element-type palette over the native cloud backend. A cloud failure degrades to an empty
/// palette the editor surface already renders, so the editor still opens.
/// </summary>
public sealed class NativeElementPaletteCatalog : IElementPaletteCatalog
{
    /// <summary>
    /// Narrowed at construction, so the constructor throws when the account client lacks the
    /// palette surface.
    /// </summary>
    private readonly INativeElementTypeCatalogClient backend;

    public NativeElementPaletteCatalog(IUserAccountClient account)
    {
        backend = account as INativeElementTypeCatalogClient
            ?? throw new InvalidOperationException("This backend does not carry an element palette.");
    }

    public async Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(CancellationToken cancellationToken = default)
    {
        // Any failure, including signed-out, becomes an empty list, so the editor cannot tell an
        // outage from an empty palette.
        var result = await backend.ListElementTypesAsync(cancellationToken).ConfigureAwait(false);
        return result.Success && result.Palette is { } snapshot
            ? snapshot.ElementTypes.Select(row => new ElementTypeView(
                row.Id, row.Code, (SwitchboardBand)row.Band,
                string.IsNullOrWhiteSpace(row.DisplayName) ? row.Code : row.DisplayName,
                row.IsTrackElement, (short)row.DefaultZIndex, row.ConfigSchema)).ToList()
            : Array.Empty<ElementTypeView>();
    }
}
