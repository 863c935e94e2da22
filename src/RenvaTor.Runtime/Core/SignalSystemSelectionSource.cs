/*
 * Where a signal system choice came from; Unspecified is the default zero value.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalSystemSelectionSource
{
    Unspecified,
    AuthoredDivision,
    AuthoredLayout,
    AuthoredSignal,
    AuthoredSubdivision,
    RegionDefault,
    SingleCatalog,
}
