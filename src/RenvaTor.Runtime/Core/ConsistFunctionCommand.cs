/*
 * Holds a request to switch one decoder function on or off for a real DCC address, along with a
 * connection id.
 */
namespace RenvaTor.Runtime.Core;

sealed record ConsistFunctionCommand(
    Guid ConnectionId,
    int RealDccAddress,
    int FunctionNumber,
    bool On);
