/*
 * Names three track protocols; a default-initialised value is the first member listed.
 */
namespace RenvaTor.Runtime.Core;

public enum MarklinTrackProtocol
{
    Motorola,
    Dcc,
    Mfx,
}
