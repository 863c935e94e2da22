/*
 * Immutable record of a train's identifier, name and DCC address.
 */
namespace RenvaTor.Runtime.Core;
internal sealed record KnownRestoreTrain(Guid TrainId, string Name, int DccAddress);
