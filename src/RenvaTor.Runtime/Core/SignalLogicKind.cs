/*
 * Whether a signal's logic is the RenvaTor kind or imported.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalLogicKind
{
    RenvaTor,
    Imported,
}
