/*
 * Reset policies for rules; reset binding collects keys only for PerSession and PerEpisode.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAutomationResetPolicy
{
    Never,
    PerEpisode,
    PerSession,
    ScheduledTimer,
}
