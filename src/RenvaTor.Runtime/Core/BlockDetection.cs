/*
 * Three detection states for a block: sensed, dark or undetected.
 */
namespace RenvaTor.Runtime.Core;

internal enum BlockDetection
{
    Sensed = 0,
    Dark = 1,
    Undetected = 2,
}
