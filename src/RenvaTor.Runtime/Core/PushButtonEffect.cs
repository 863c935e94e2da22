/*
 * Immutable record holding the settings that define one push button's effect.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record PushButtonEffect(
    PushButtonOperation Operation,
    int? TcCode,
    bool On,
    bool EveryTime,
    PushButtonRelease Release);
