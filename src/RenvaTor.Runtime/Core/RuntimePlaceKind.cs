/*
 * Five place kinds numbered 0 to 4 alphabetically, so Industry is the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimePlaceKind
{
    Industry,
    OffLayout,
    Shop,
    Staging,
    YardTrack,
}
