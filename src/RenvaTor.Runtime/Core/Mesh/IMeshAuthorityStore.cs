using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The server's own durable copy of its planning authority certificate plus its own private zero-layout
/// key - the only way this node can ever recover the same layout across a cold restart with no live
/// witness. Atomic replace plus a short previous chain recovers the previous verified record if the
/// newest file is lost or corrupt at the crash boundary; corruption with nothing readable recovers
/// nothing (a fresh document is created, "unclaimed" is never assumed). Appended from a fenced
/// offline commit. Reasons: FULFILLMENT-ZERO-AUTHORITY-CERTIFICATES-DESIGN.md.
/// </summary>
internal interface IMeshAuthorityStore
{
    /// <summary>
    /// Returns null when nothing readable is left, and the caller then creates a fresh document
    /// instead of assuming the layout is unclaimed.
    /// </summary>
    MeshAuthorityRecord? Load();

    /// <summary>Atomically replaces the current record only after its full zero-read and witness-class checks; reasons: FULFILLMENT-ZERO-COLD-RESTART-DESIGN.md.</summary>
    void Save(MeshAuthorityRecord record);

    /// <summary>Reasons: FULFILLMENT-MESH-LAYOUT-IDENTITY-DESIGN.md.</summary>
    void AppendTakeoverAudit(MeshTakeoverRecord record);

    /// <summary>Reasons: FULFILLMENT-MESH-LAYOUT-IDENTITY-DESIGN.md.</summary>
    IReadOnlyList<MeshTakeoverRecord> ReadTakeoverAudit();
}
