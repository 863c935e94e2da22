/*
 * Eleven labels for a panel document's source. None is first, so it is the default zero value.
 */
namespace RenvaTor.Runtime.Core;

internal enum PanelDocumentSource
{
    None,
    Absent,
    BareDesign,
    DraftSnapshot,
    EmptyDesign,
    ExportSeed,
    LegacyCellOverlay,
    Postgres,
    SqliteLegacy,
    TrustedCatalog,
    WorkingDocument,
}
