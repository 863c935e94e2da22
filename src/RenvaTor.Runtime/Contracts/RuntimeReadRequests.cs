/*
 * Request records for runtime reads, each keyed by mount; the first two also carry the layout and
 * the catalog and definition revisions the caller expects.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record ReadBlockStopGeometryRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    Guid? BlockId = null,
    int Offset = 0,
    string? Filter = null);

public sealed record ReadHardwareConnectionsRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision);

public sealed record ReadBrakingCaptureRequest(Guid MountId, Guid RunId);
