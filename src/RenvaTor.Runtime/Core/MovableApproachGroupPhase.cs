/*
 * The phase of an approach group: held, released, or transferred to a successor.
 */
namespace RenvaTor.Runtime.Core;

public enum MovableApproachGroupPhase
{
    Held,
    Released,
    Transferred,
}
