/*
 * Exposes a text reason saying why a hardware transport ended.
 */
namespace RenvaTor.Runtime.Core;

internal interface IHardwareTransportEnding
{
    string EndedReason { get; }
}
