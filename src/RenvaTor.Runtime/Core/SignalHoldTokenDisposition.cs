/*
 * The fate a token's lifecycle records: held, released or transferred.
 */
namespace RenvaTor.Runtime.Core;

internal enum SignalHoldTokenDisposition
{
    Held,
    Released,
    Transferred,
}
