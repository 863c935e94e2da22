using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Fail-closed native phone turnout catalog request result.</summary>
internal sealed record NativePhoneTurnoutCatalogResult(
    bool Accepted,
    NativePhoneTurnoutCatalog? Catalog,
    string? Reason)
{
    /// <summary>Creates an opaque refused catalog result.</summary>
    internal static NativePhoneTurnoutCatalogResult Refused(string reason) => new(false, null, reason);

    /// <summary>Creates an accepted catalog result with a current bounded catalog.</summary>
    internal static NativePhoneTurnoutCatalogResult Current(NativePhoneTurnoutCatalog catalog) => new(true, catalog, null);
}
