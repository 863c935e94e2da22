namespace RenvaTor.Runtime.Contracts;

/// <summary>Owner-authorized save of one block-stop geometry edit.</summary>
public sealed record SaveBlockStopGeometryRequest(
    Guid MountId,
    Guid LayoutId,
    long ExpectedCatalogRevision,
    long ExpectedDefinitionRevision,
    BlockStopGeometryEdit Edit,
    int Offset = 0,
    string? Filter = null);
