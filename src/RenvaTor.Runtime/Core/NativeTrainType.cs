/*
 * Enumerates train types; Unknown comes first, so default(NativeTrainType) is Unknown.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTrainType
{
    Unknown,
    Freight,
    Passenger,
}
