using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The stop markers section of the setup page (BlockStopGeometryView): its view model reads and
/// saves through this page's client, for the layout the page has open.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private BlockStopGeometryViewModel? stopGeometry;

    /// <summary>Null when the client reads no stop geometry.</summary>
    public BlockStopGeometryViewModel? StopGeometry => stopGeometry ??=
        client is IBlockStopGeometryClient geometry ? new BlockStopGeometryViewModel(geometry, StopGeometryScope) : null;

    /// <summary>The read request of the open layout at its current revisions; null when none is open.</summary>
    private ReadBlockStopGeometryRequest? StopGeometryScope() =>
        !IsStopping && ShowMountedFiles && files.MountId is { } mount && files.SelectedLayoutId is { } layout
        && files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is { } row
            ? new ReadBlockStopGeometryRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision)
            : null;
}
