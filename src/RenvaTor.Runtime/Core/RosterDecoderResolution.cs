/*
 * Three resolutions, numbered 0 to 2 in declaration order, so AmbiguousLearned is the default
 * value.
 */
namespace RenvaTor.Runtime.Core;

public enum RosterDecoderResolution
{
    AmbiguousLearned,
    Learned,
    Package,
}
