/*
 * A single direction, Forward, which is therefore also the default value.
 */
namespace RenvaTor.Runtime.Core;

internal enum ScheduleStartDirection
{
    Forward,
}
