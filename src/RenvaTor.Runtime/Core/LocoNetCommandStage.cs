/*
 * Nine command stages, numbered 0 through 8 in the order they are declared.
 */
namespace RenvaTor.Runtime.Core;

public enum LocoNetCommandStage
{
    Address,
    Baseline,
    Confirmation,
    IdentityReadback,
    IdentityWrite,
    ImmediateAck,
    NullMove,
    Unlink,
    UnlinkTopReadback,
}
