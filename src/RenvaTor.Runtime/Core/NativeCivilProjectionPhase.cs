/*
 * Enumerates Candidate, Requested and Retained; a default value is Candidate.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCivilProjectionPhase
{
    Candidate,
    Requested,
    Retained,
}
